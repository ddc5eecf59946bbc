// Stand-in for the DORLEDEX backup server, for tests and local tries: a small restic REST server
// (the REST backend protocol, v1 and v2 listings) keeping repositories as plain files under --path,
// with HTTP basic auth for one --user/--password, plus GET /api/quota (--quota-bytes).
// Start: dotnet run --project stubs/BackupServer -- --urls http://127.0.0.1:8000 --path DIR --user U --password P --quota-bytes N
using System.Text;
using System.Text.Json;

namespace BackupServer
{
    public static class BackupServerStub
    {
        private static readonly string[] Types = { "data", "keys", "locks", "snapshots", "index" };
        private const string V2 = "application/vnd.x.restic.rest.v2";

        public static Task Main(string[] args) => Build(args).RunAsync();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
            var app = builder.Build();

            var root = Path.GetFullPath(app.Configuration["path"] ?? "repos");
            var user = app.Configuration["user"] ?? "";
            var password = app.Configuration["password"] ?? "";
            var quota = long.Parse(app.Configuration["quota-bytes"] ?? "0");
            Directory.CreateDirectory(root);

            app.Run(ctx => Handle(ctx, root, user, password, quota));
            return app;
        }

        private static async Task Handle(HttpContext ctx, string root, string user, string password, long quota)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            if (req.Headers.Authorization.ToString() != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)))
            {
                res.StatusCode = StatusCodes.Status401Unauthorized;
                res.Headers.WWWAuthenticate = "Basic realm=\"restic\"";
                return;
            }

            if (HttpMethods.IsGet(req.Method) && req.Path == "/api/quota")
            {
                var userDir = new DirectoryInfo(Path.Combine(root, user));
                var used = userDir.Exists ? userDir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
                await res.WriteAsJsonAsync(new Dictionary<string, long>
                {
                    ["total_bytes"] = quota,
                    ["used_bytes"] = used,
                    ["avail_bytes"] = Math.Max(0, quota - used)
                });
                return;
            }

            var segments = (req.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            var last = segments.LastOrDefault() ?? "";
            var target = Path.Combine(new[] { root }.Concat(segments).ToArray());

            if (HttpMethods.IsPost(req.Method) && req.Query["create"] == "true")
            {
                foreach (var type in Types)
                    Directory.CreateDirectory(Path.Combine(target, type));
                return;
            }

            if (HttpMethods.IsGet(req.Method) && Types.Contains(last))
            {
                if (!Directory.Exists(target))
                {
                    res.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                var files = new DirectoryInfo(target).GetFiles();
                if (req.Headers.Accept.ToString().Contains(V2))
                {
                    res.ContentType = V2;
                    await res.WriteAsync(JsonSerializer.Serialize(files.Select(f => new { name = f.Name, size = f.Length })));
                }
                else
                {
                    await res.WriteAsJsonAsync(files.Select(f => f.Name));
                }
                return;
            }

            if (last != "config" && (segments.Length < 2 || !Types.Contains(segments[^2])))
            {
                res.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            // config, or an object of a type: HEAD, GET (with Range), POST, DELETE
            var exists = File.Exists(target);
            if (HttpMethods.IsPost(req.Method))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var temp = target + ".upload";
                await using (var file = File.Create(temp))
                    await req.Body.CopyToAsync(file);
                File.Move(temp, target, true);
            }
            else if (!exists)
            {
                res.StatusCode = StatusCodes.Status404NotFound;
            }
            else if (HttpMethods.IsHead(req.Method))
            {
                res.ContentLength = new FileInfo(target).Length;
            }
            else if (HttpMethods.IsGet(req.Method))
            {
                await Results.File(target, "application/octet-stream", enableRangeProcessing: true).ExecuteAsync(ctx);
            }
            else if (HttpMethods.IsDelete(req.Method))
            {
                File.Delete(target);
            }
            else
            {
                res.StatusCode = StatusCodes.Status405MethodNotAllowed;
            }
        }
    }
}
