/*
 * Backs the server setup screen: it loads the saved config, exposes host, port, user, repository
 * path and HTTPS as bindable properties, and offers commands to save, test the server and
 * initialize the repository. Each command copies the properties into the shared AppConfig and
 * saves it before its main work, because the test and init code read that config rather than the
 * properties. Results go to a timestamped running log in StatusText, and the test result also goes
 * to StatusMessage. Passwords are loaded from the secrets service at the moment a command runs.
 */
using VeltaNor.Core;
using VeltaNor.Models;
using VeltaNor.Services;
using System;
using System.Threading.Tasks;

namespace VeltaNor.ViewModels;

public sealed class SetupViewModel : NotifyBase
{
    private readonly ConfigService _cfgSvc = new();
    private readonly SecretsService _secSvc = new();
    private readonly ResticService _restic = new();

    /// <summary>
    /// The single config instance that the commands edit, save and pass to the services.
    /// </summary>
    private AppConfig _cfg;

    private string _host = "";
    private int _port = 443;
    private string _user = "";
    private string _repoPath = "/{user}";

    private bool _useHttps;

    private string _statusText = "";
    private string _statusMessage = "";

    public SetupViewModel()
    {
        _cfg = _cfgSvc.Load();

        // An empty backend is treated as rest.
        if (string.IsNullOrWhiteSpace(_cfg.Backend))
            _cfg.Backend = "rest";

        SaveConfigCommand = new RelayCommand(_ =>
        {
            ApplyToConfigAndSave();
            Append("Settings saved.");
        });

        TestCommand = new RelayCommand(async _ =>
        {
            StatusMessage = "Testing server...";
            ApplyToConfigAndSave();

            var remotePass = _secSvc.LoadRemoteAuthPassword();

            // ApplyToConfigAndSave has just run, so the test sees the values currently on screen.
            var (ok, msg) = await TestServerAsync(remotePass);
            StatusMessage = ok ? "Server OK" : $"Connection failed ({msg})";
            Append(StatusMessage);
        });

        InitCommand = new RelayCommand(async _ =>
        {
            var pass = _secSvc.LoadResticPassword();
            // The encryption password is checked first; without it, init stops before anything is
            // saved or sent.
            if (string.IsNullOrWhiteSpace(pass))
            {
                Append("Missing personal encryption password. Please Sign In again.");
                return;
            }

            var remotePass = _secSvc.LoadRemoteAuthPassword();
            ApplyToConfigAndSave();

            // Only the sftp backend may go without the server password; any other backend stops
            // here when the password is blank.
            if (!string.Equals((_cfg.Backend ?? "").Trim(), "sftp", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(remotePass))
            {
                Append("Missing backup server password. Please Sign In again.");
                return;
            }

            Append("Initializing repository...");
            var (ok, msg) = await _restic.InitRepoAsync(_cfg, pass, remotePass);
            Append((ok ? "OK: " : "FAIL: ") + msg);
        });

        // Empty stored values get defaults: a placeholder host, port 443 when the stored port is
        // 0, and the /{user} repository template.
        Host = string.IsNullOrWhiteSpace(_cfg.Host) ? "backup-server.example" : _cfg.Host;
        Port = _cfg.Port == 0 ? 443 : _cfg.Port;
        User = _cfg.User;
        RepoPath = string.IsNullOrWhiteSpace(_cfg.RepoPath) ? "/{user}" : _cfg.RepoPath;
        UseHttps = _cfg.UseHttps;

        StatusText = "";
        StatusMessage = "";

        Append("Ready.");
        if (!_restic.IsResticPresent())
            Append("WARNING: restic.exe not found next to the app.");
    }

    public RelayCommand SaveConfigCommand { get; }
    public RelayCommand TestCommand { get; }
    public RelayCommand InitCommand { get; }

    public string Host { get => _host; set { _host = value; OnPropertyChanged(nameof(Host)); } }
    public int Port { get => _port; set { _port = value; OnPropertyChanged(nameof(Port)); } }
    public string User { get => _user; set { _user = value; OnPropertyChanged(nameof(User)); } }
    public string RepoPath { get => _repoPath; set { _repoPath = value; OnPropertyChanged(nameof(RepoPath)); } }

    public bool UseHttps { get => _useHttps; set { _useHttps = value; OnPropertyChanged(nameof(UseHttps)); } }

    public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(nameof(StatusText)); } }
    public string StatusMessage { get => _statusMessage; set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }

    /// <summary>
    /// Backend is written as rest on every call, whatever was loaded, and the whole config is saved
    /// to disk each time.
    /// </summary>
    private void ApplyToConfigAndSave()
    {
        _cfg.Backend = "rest";
        _cfg.UseHttps = UseHttps;
        _cfg.Host = Host;
        _cfg.Port = Port;
        _cfg.User = User;
        _cfg.RepoPath = RepoPath;
        _cfgSvc.Save(_cfg);
    }

    private void Append(string msg)
    {
        // Each message adds one line stamped with local time and ended by CRLF, so StatusText
        // grows as a running log.
        StatusText = (StatusText ?? "") + $"[{DateTime.Now:HH:mm:ss}] {msg}\r\n";
        OnPropertyChanged(nameof(StatusText));
    }

    private static bool TestTcp(string host, int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            return client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(5)) && client.Connected;
        }
        catch { return false; }
    }

    private async Task<(bool ok, string msg)> TestServerAsync(string remoteAuthPassword)
    {
        var scheme = _cfg.UseHttps ? "https" : "http";
        var host = (_cfg.Host ?? "").Trim();

        if (string.IsNullOrWhiteSpace(host))
            return (false, "E1001: Host not configured");

        // A port of 0 or less falls back to the scheme default, and a default port for the scheme
        // is dropped from the root URL.
        var port = _cfg.Port <= 0 ? (_cfg.UseHttps ? 443 : 80) : _cfg.Port;
        var serverRoot = (port == 443 && _cfg.UseHttps) || (port == 80 && !_cfg.UseHttps)
            ? $"{scheme}://{host}"
            : $"{scheme}://{host}:{port}";

        var user = (_cfg.User ?? "").Trim();
        if (string.IsNullOrWhiteSpace(user))
            return (false, "E1006: Username not configured");

        // repo path: "/{user}" -> username (supports {user} template)
        var repo = (_cfg.RepoPath ?? "").Trim();
        // The repo path is normalized to start with / and to carry the user name. For user alice,
        // empty gives /{user} and then /alice, backups gives /backups/alice, and /data/ gives
        // /data/alice. The {user} replacement ignores case.
        if (string.IsNullOrWhiteSpace(repo)) repo = "/{user}";
        if (!repo.StartsWith("/")) repo = "/" + repo;

        if (repo.Contains("{user}", StringComparison.OrdinalIgnoreCase))
            repo = repo.Replace("{user}", user, StringComparison.OrdinalIgnoreCase);
        else
            repo = repo.EndsWith("/") ? repo + user : repo + "/" + user;

        // quick reachability probe for rest (HEAD /<repo>/config) with Basic Auth
        var testUrl = $"{serverRoot}{repo}/config";

        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };

            // Basic credentials are required and attached for every backend except sftp.
            if (!string.Equals((_cfg.Backend ?? "").Trim(), "sftp", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(remoteAuthPassword))
                    return (false, "E1007: Missing server password");

                var raw = System.Text.Encoding.UTF8.GetBytes($"{user}:{remoteAuthPassword}");
                http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw));
            }

            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, testUrl);
            using var resp = await http.SendAsync(req);

            // 404 counts as success alongside 200, so a reachable server whose repository has no
            // config file yet passes the test.
            if (resp.StatusCode == System.Net.HttpStatusCode.OK ||
                resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (true, "OK");


            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (false, "E2001: Unauthorized (wrong username/password)");

            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return (false, "E2002: Forbidden (access blocked)");

            return (false, $"E2003: HTTP {(int)resp.StatusCode}");
        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            // Network failures are classified by matching words in the lowercased exception
            // message, tried in this order: resolve, refused, then ssl or tls. Anything else is
            // reported as a generic network error.
            var msg = (ex.Message ?? "").ToLowerInvariant();
            if (msg.Contains("resolve")) return (false, "E1001: DNS/Host resolve failed");
            if (msg.Contains("refused")) return (false, "E1002: Connection refused");
            if (msg.Contains("ssl") || msg.Contains("tls")) return (false, "E1004: TLS/SSL error");
            return (false, "E1005: Network error");
        }
        catch (TaskCanceledException)
        {
            // The 10-second HttpClient timeout surfaces as TaskCanceledException and maps to
            // E1003.
            return (false, "E1003: Timeout");
        }
        catch
        {
            return (false, "E3001: Unexpected error");
        }
    }
}
