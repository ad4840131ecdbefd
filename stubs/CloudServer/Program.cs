// Stand-in for the cloud recognition service that SysaVo calls: checkApp (sign-in), getId (a marker's files
// and their MD5s), findFile (their download addresses), saveAvatar (recognition of an uploaded picture) and
// a GET of each file. Its data folder (--data, else data/ beside this file) holds apps.txt (one app a line:
// appKey secret), markers/<id>/ (the marker's files; its .dat is its reference picture) and markers/<id>.json.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using DWSingleAR;

CloudServer.Create(args).Run();

public static class CloudServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        string data = app.Configuration["data"]
            ?? typeof(CloudServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataDir").Value;
        string markers = Path.Combine(data, "markers");
        var tokens = new ConcurrentDictionary<string, bool>();
        const string api = "/interface.php/V1/";

        string[] Markers() => Directory.Exists(markers) ? Directory.GetDirectories(markers) : [];
        string Marker(string id) => Markers().FirstOrDefault(dir => Path.GetFileName(dir) == id);
        string[] Files(string dir) => dir == null ? [] : Directory.GetFiles(dir);
        string Address(HttpRequest req, string file) =>
            $"{req.Scheme}://{req.Host}/files/{Path.GetFileName(Path.GetDirectoryName(file))}/{Path.GetFileName(file)}";
        void Map(string path, Func<HttpRequest, IFormCollection, object> reply) =>
            app.MapPost(api + path, async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                return Results.Json(tokens.ContainsKey(form["token"].ToString()) ? reply(req, form) : new { errorCode = "-2" });
            });

        app.MapPost(api + "Service/checkApp", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            bool registered = File.ReadLines(Path.Combine(data, "apps.txt"))
                .Any(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var key, var secret]
                    && key == form["appKey"] && secret == form["secret"]);
            if (!registered)
                return Results.Json(new { errorCode = "1" });
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Json(new { errorCode = "0", result = new[] { new { token } } });
        });

        Map("Check/getId", (req, form) =>
        {
            string dir = Marker(form["MarkerId"]);
            return new
            {
                errorCode = "0",
                id = dir == null ? "-1" : Path.GetFileName(dir),
                result = Files(dir).Select(file => new
                {
                    name = Path.GetFileName(file),
                    md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file)))
                })
            };
        });

        Map("Check/findFile", (req, form) =>
        {
            string dir = Marker(form["MarkerId"]);
            return new
            {
                errorCode = "0",
                id = dir == null ? "-1" : Path.GetFileName(dir),
                result = Files(dir).Where(file => form["FileNames"].ToString().Contains(Path.GetFileName(file)))
                    .Select(file => new { filename = Path.GetFileName(file), path = Address(req, file) })
            };
        });

        Map("SavePhotos/saveAvatar", (req, form) =>
        {
            float[] seen;
            try
            {
                using var upload = new MemoryStream();
                form.Files["color"].CopyTo(upload);
                seen = PictureMatch.Thumbnail(PictureMatch.Decode(upload.ToArray()));
            }
            catch (Exception)
            {
                return new { errorCode = "1" };
            }
            var best = Markers()
                .SelectMany(dir => Directory.GetFiles(dir, "*.dat").Select(dat => (dir, difference: Difference(seen, dat))))
                .Where(match => match.difference < PictureMatch.Threshold)
                .OrderBy(match => match.difference)
                .FirstOrDefault();
            if (best.dir == null)
                return new { errorCode = "0", id = "-1" };
            string info = best.dir + ".json";
            return new
            {
                errorCode = "0",
                id = Path.GetFileName(best.dir),
                resultinfo = File.Exists(info) ? File.ReadAllText(info) : "",
                result = Files(best.dir).Select(file => new { name = Path.GetFileName(file), dat_path = Address(req, file) })
            };
        });

        app.MapGet("/files/{id}/{name}", (string id, string name) =>
            Files(Marker(id)).FirstOrDefault(file => Path.GetFileName(file) == name) is string file
                ? Results.Bytes(File.ReadAllBytes(file))
                : Results.NotFound());
        return app;
    }

    static float Difference(float[] seen, string dat)
    {
        try
        {
            return PictureMatch.Difference(seen, PictureMatch.Thumbnail(PictureMatch.Decode(File.ReadAllBytes(dat))));
        }
        catch (Exception)
        {
            return float.MaxValue;
        }
    }
}
