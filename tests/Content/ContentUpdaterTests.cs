using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Apartments.Models;
using Xunit;

public class ContentUpdaterTests
{
    /// <summary>
    /// The manifest hashes are lowercase hex MD5 of the UTF-8 text, so the expected hash is built
    /// the same way here.
    /// </summary>
    static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    // Loopback server: each path answers with the text its function returns (called per request).
    static (HttpListener, string) Serve(Dictionary<string, Func<string>> routes)
    {
        // HttpListener cannot bind port 0 itself, so a free port is found by letting a TcpListener
        // take one and releasing it at once.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string prefix = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener(); listener.Prefixes.Add(prefix); listener.Start();
        _ = Task.Run(async () =>
        {
            // Stopping the listener in the test's finally ends this loop; the task is never
            // awaited.
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                // The route's function runs on every request, so a counter inside it changes what
                // each repeated download receives. Unmatched paths get 404.
                if (routes.TryGetValue(ctx.Request.Url.AbsolutePath, out var f)) { var b = Encoding.UTF8.GetBytes(f()); ctx.Response.OutputStream.Write(b); }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        return (listener, prefix);
    }

    static string TempDir() => Directory.CreateTempSubdirectory("content-test").FullName;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task StreetDownloadVerifiesHash(bool goodHash)
    {
        int n = 0;
        // Good case: "blank" is 5 bytes and matches the manifest's size and hash. Bad case:
        // "body0", "body1", … are also 5 bytes, so only the hash check can reject them, and no
        // retry sees the same body twice.
        var routes = new Dictionary<string, Func<string>> { ["/f/Street/a.lst"] = () => goodHash ? "blank" : "body" + n++ };
        var (listener, url) = Serve(routes);
        // The manifest route needs the URL, whose port Serve only picks now; it is added after the
        // server starts because routes are looked up per request.
        routes["/manifest.json"] = () => $"{{\"baseUrl\":\"{url}f/\",\"files\":[{{\"path\":\"Street/a.lst\",\"hash\":\"{Md5("blank")}\",\"size\":5}}]}}";
        string dir = TempDir();
        var updater = new ContentUpdater(dir, url + "manifest.json", 2);
        try
        {
            if (goodHash) await updater.UpdateAsync();
            else await Assert.ThrowsAsync<InvalidDataException>(() => updater.UpdateAsync());
        }
        finally { listener.Stop(); }
        // A rejected hash leaves nothing installed and no file under the street directory, yet the
        // updater still ends paused.
        Assert.Equal(goodHash, updater.IsInstalled());
        Assert.Equal(goodHash, updater.IsStopRequested);
        Assert.True(updater.IsPaused);
        Assert.Equal(goodHash, File.Exists(Path.Combine(updater.StreetDirectory(), "a.lst")));
    }

    // (A good pack installs through the game's language picker: SocialJobsTests.LanguagePickerSwitchesTheLocalizerAndFetchesThePack.)
    [Fact]
    public async Task LanguagePackWithAWrongHashIsNotInstalled()
    {
        // "tampered" does not hash to Md5("font"), so the font must be rejected.
        var routes = new Dictionary<string, Func<string>> { ["/f/Lang/ja/Font-Bold.ttf"] = () => "tampered" };
        var (listener, url) = Serve(routes);
        routes["/lang.json"] = () => $"{{\"baseUrl\":\"{url}f/\",\"assets\":[{{\"lang\":\"ja\",\"path\":\"Lang/ja/Font-Bold.ttf\",\"hash\":\"{Md5("font")}\",\"role\":\"font\"}}]}}";
        var updater = new LanguagePackUpdater(TempDir(), url + "lang.json");
        try { await Assert.ThrowsAsync<InvalidDataException>(() => updater.UpdateAsync("ja", false, default)); }
        finally { listener.Stop(); }
        Assert.False(updater.IsInstalled("ja"));
        // The failed pack must not look like a cancelled, finished download.
        Assert.False(updater.IsCancelRequested && updater.IsFinished);
        Assert.True(updater.IsDownloading);
        Assert.Empty(updater.ListFontFiles("ja"));
    }
}
