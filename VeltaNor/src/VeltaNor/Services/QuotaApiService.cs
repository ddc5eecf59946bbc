/*
 * Fetches storage quota figures from the backup server's /api/quota endpoint with Basic
 * authentication and condenses them into a QuotaInfo. The URL is built from the config's host,
 * port and HTTPS flag. The JSON body is read leniently through SafeLong, which accepts several key
 * names and numbers written as strings. No exception escapes: failures become Ok false with a
 * short Error text.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VeltaNor.Models;

namespace VeltaNor.Services
{
    /// <summary>
    /// Calls backup server API (/api/quota) to get real total/used/avail bytes.
    /// </summary>
    public sealed class QuotaApiService
    {
        /// <summary>
        /// Ok is false on any failure, with the byte fields at zero and Error set; on success Error
        /// is empty.
        /// </summary>
        public readonly record struct QuotaInfo(
            bool Ok,
            long TotalBytes,
            long UsedBytes,
            long AvailBytes,
            string Error
        );

        public async Task<QuotaInfo> TryGetQuotaAsync(AppConfig cfg, string remoteAuthPassword, CancellationToken ct)
        {
            try
            {
                var scheme = cfg.UseHttps ? "https" : "http";
                var host = (cfg.Host ?? "").Trim();
                if (string.IsNullOrWhiteSpace(host))
                    return new QuotaInfo(false, 0, 0, 0, "Host not configured");

                var port = cfg.Port <= 0 ? (cfg.UseHttps ? 443 : 80) : cfg.Port;
                var serverRoot = (port == 443 && cfg.UseHttps) || (port == 80 && !cfg.UseHttps)
                    ? $"{scheme}://{host}"
                    : $"{scheme}://{host}:{port}";

                var url = serverRoot + "/api/quota";

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

                // Basic auth with username + remote auth password (htpasswd)
                var user = (cfg.User ?? "").Trim();
                // The credential is user:password in UTF-8, base64-encoded as HTTP Basic requires.
                var raw = Encoding.UTF8.GetBytes($"{user}:{remoteAuthPassword}");
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw));

                using var resp = await http.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode)
                    return new QuotaInfo(false, 0, 0, 0, $"HTTP {(int)resp.StatusCode}");

                var body = await resp.Content.ReadAsStringAsync(ct);
                if (string.IsNullOrWhiteSpace(body))
                    return new QuotaInfo(false, 0, 0, 0, "Empty response");

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // number format: attempt common keys
                var total = SafeLong(root, "total_bytes", "hard_bytes", "quota_bytes", "limit_bytes");
                var used  = SafeLong(root, "used_bytes", "used", "usage_bytes");
                var avail = SafeLong(root, "avail_bytes", "available_bytes", "free_bytes", "remaining_bytes");

                // When the server gives no positive available figure, it is derived as total minus
                // used, floored at zero; total 100 and used 30 give 70.
                if (avail <= 0 && total > 0) avail = Math.Max(0, total - used);

                // Ok is true even when no known key was found and every figure is zero.
                return new QuotaInfo(true, total, used, avail, "");
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation and the 10-second client timeout both arrive as
                // OperationCanceledException and read Canceled.
                return new QuotaInfo(false, 0, 0, 0, "Canceled");
            }
            catch (Exception ex)
            {
                return new QuotaInfo(false, 0, 0, 0, ex.Message);
            }
        }

        /// <summary>
        /// Returns the value of the first key present whose value is an integer number or a string
        /// that parses as a long. A present key with any other value is skipped and the next key is
        /// tried, and 0 means none matched.
        /// </summary>
        internal static long SafeLong(JsonElement el, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (!el.TryGetProperty(k, out var p)) continue;

                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v))
                    return v;

                if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out var s))
                    return s;
            }
            return 0;
        }
    }
}
