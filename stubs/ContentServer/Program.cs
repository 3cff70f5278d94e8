// Stand-in for the content and language-pack download servers (GARVINEX_MANIFEST, GARVINEX_LANG_MANIFEST).
// Serves on 127.0.0.1 only: /manifest.json (baseUrl, files[path, hash, size]) over <root>/Street and the translation
// tables <root>/Lang/<code>.json (Localizer's flat { "source text": "translation" } objects; the data root's Lang folder),
// /lang.json (baseUrl, assets[lang, path, hash, size, role]) over <root>/Lang/<code|common>/, and /files/<path>.
// Also the site's account endpoint (GARVINEX_SITE): POST /api/game-auth, action=login (any e-mail with a password),
// start (a link code) and poll (the code counts as confirmed at once), each answering {token} or {code,url} or {error}.
// And the update check's version file (GARVINEX_SITE): /Online/App/app.ver answers CONTENT_APP_VER (404 when unset).
// With no CONTENT_ROOT it generates the blank Street data (BlankStreet.cs) and a font language pack in a temp folder, and
// copies the small tables of Lang/ beside it (en, ja, zh: the login screen's and the main menu's strings).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

int port = int.TryParse(Environment.GetEnvironmentVariable("CONTENT_PORT"), out var p) ? p : 5298;
string root = Environment.GetEnvironmentVariable("CONTENT_ROOT");
if (string.IsNullOrEmpty(root))
    ContentServer.WriteBlank(root = Path.Combine(Path.GetTempPath(), "garvinex-content"), Environment.GetEnvironmentVariable("GARVINEX_CJKFONT") ?? "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
Console.WriteLine($"content stand-in on http://127.0.0.1:{port}/ root={root}\n  GARVINEX_MANIFEST=http://127.0.0.1:{port}/manifest.json\n  GARVINEX_LANG_MANIFEST=http://127.0.0.1:{port}/lang.json");
await ContentServer.Listen(port, root);

public static class ContentServer
{
    // The blank Street data under <root>/Street and the font as the common, ja and zh language packs under <root>/Lang.
    public static void WriteBlank(string root, string font)
    {
        BlankStreet.Write(Path.Combine(root, "Street"));
        if (File.Exists(font))
            foreach (var code in new[] { "common", "ja", "zh" })
            {
                Directory.CreateDirectory(Path.Combine(root, "Lang", code));
                File.Copy(font, Path.Combine(root, "Lang", code, "LangFont.ttf"), true);
            }
        Directory.CreateDirectory(Path.Combine(root, "Lang"));
        foreach (string table in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Lang"), "*.json"))
            File.Copy(table, Path.Combine(root, "Lang", Path.GetFileName(table)), true);
    }

    public static async Task Listen(int port, string root)
    {
        string prefix = $"http://127.0.0.1:{port}/";
        string Rel(string f) => Path.GetRelativePath(root, f).Replace('\\', '/');
        string Md5(string f) => Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(f)));
        IEnumerable<string> Files(string dir) => Directory.Exists(Path.Combine(root, dir)) ? Directory.GetFiles(Path.Combine(root, dir), "*", SearchOption.AllDirectories) : Array.Empty<string>();
        IEnumerable<string> Tables() => Directory.Exists(Path.Combine(root, "Lang")) ? Directory.GetFiles(Path.Combine(root, "Lang"), "*.json") : Array.Empty<string>();
        object Manifest() => new { version = "1", baseUrl = prefix + "files/", files = Files("Street").Concat(Tables()).Select(f => new { path = Rel(f), hash = Md5(f), size = new FileInfo(f).Length }) };
        object LangManifest() => new
        {
            version = "1", baseUrl = prefix + "files/",
            assets = Files("Lang").Except(Tables()).Select(f => { string code = Rel(f).Split('/')[1]; return new { lang = code == "common" ? "*" : code, path = Rel(f), hash = Md5(f), size = new FileInfo(f).Length, role = "font" }; })
        };

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                byte[] body = null;
                if (path == "/manifest.json") body = JsonSerializer.SerializeToUtf8Bytes(Manifest());
                else if (path == "/lang.json") body = JsonSerializer.SerializeToUtf8Bytes(LangManifest());
                else if (path == "/api/game-auth")
                {
                    var f = System.Web.HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    body = JsonSerializer.SerializeToUtf8Bytes<object>(f["action"] switch
                    {
                        "login" => (f["password"] ?? "").Length > 0 ? new { token = "acct-" + f["email"] } : new { error = "wrong" },
                        "start" => new { code = "L" + Math.Abs((f["device"] ?? "").GetHashCode() % 100000), url = prefix + "link" },
                        "poll" => new { token = "dev-" + f["device"] },
                        _ => new { error = "action" }
                    });
                }
                else if (path == "/Online/App/app.ver" && Environment.GetEnvironmentVariable("CONTENT_APP_VER") is { Length: > 0 } ver) body = System.Text.Encoding.UTF8.GetBytes(ver);
                else if (path.StartsWith("/files/"))
                {
                    string full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path.Substring(7))));
                    if (full.StartsWith(Path.GetFullPath(root)) && File.Exists(full)) body = File.ReadAllBytes(full);
                }
                if (body == null) ctx.Response.StatusCode = 404;
                else await ctx.Response.OutputStream.WriteAsync(body);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); ctx.Response.StatusCode = 500; }
            ctx.Response.Close();
        }
    }
}
