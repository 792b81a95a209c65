/*
 * Checks ApiCommunication against a local fake HTTP server. Each test resets the settings, points
 * the URL and update entry points at the server, and calls one request method. It then asserts
 * both the parsed result and the path and query that the server received. The last test covers the
 * failure paths: an empty body, a 500 status, and a connection that closes before the announced
 * length.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using cti_win.Sources.Logic;
using cti_win.Sources.Utils;

namespace cti_win.Tests;

public class ApiCommunicationTests
{
    /// <summary>
    /// xUnit constructs the class anew for each test, so every test starts from the settings that
    /// TestSettings.Reset leaves.
    /// </summary>
    public ApiCommunicationTests() => TestSettings.Reset();

    /// <summary>
    /// Both entry points go to the same server, so each request is recorded whichever setting
    /// ApiCommunication reads. The server is returned so the caller can dispose of it through
    /// using.
    /// </summary>
    private static FakeServer PointSettingsAt(FakeServer server)
    {
        MyUtils.AddUpdateAppSettings("GetUrlEntryPoint", server.Url);
        MyUtils.AddUpdateAppSettings("CheckUpdateEntryPoint", server.Url);
        return server;
    }

    [Fact]
    public async Task GetUrl_SendsTheClientsDescriptionAndGivesTheUrlWithoutItsNewline()
    {
        using var server = PointSettingsAt(FakeServer.Answering("https://cti.test/client\r\n"));

        // Two requests reach the same server: Requests[0] is the one with a null origin and
        // Requests[1] the one with "dev".
        var result = await new ApiCommunication().GetUrl(null);
        var origin = await new ApiCommunication().GetUrl("dev");

        Assert.True(result.Result);
        Assert.Equal("https://cti.test/client", result.Url);
        Assert.Equal("/URL.php", server.Requests[0].AbsolutePath);
        var query = HttpUtility.ParseQueryString(server.Requests[0].Query);
        Assert.Equal("1.2.3", query["apps_version"]);
        Assert.Equal(MyUtils.getCPU(), query["cpu"]);
        Assert.False(string.IsNullOrEmpty(query["os"]));
        Assert.False(string.IsNullOrEmpty(query["os_version"]));
        // A null origin is sent as "prod", as this assertion requires.
        Assert.Equal("prod", query["client_orig"]);
        Assert.True(origin.Result);
        Assert.Equal("dev", HttpUtility.ParseQueryString(server.Requests[1].Query)["client_orig"]);
    }

    [Fact]
    public async Task CheckUpdate_GivesTheServersVersion()
    {
        using var server = PointSettingsAt(FakeServer.Answering("1.3.0\n"));

        var result = await new ApiCommunication().CheckUpdate();

        Assert.True(result.Result);
        Assert.Equal("1.3.0", result.Version);
        Assert.Equal("/windows/VERSIONS.php", server.Requests[0].AbsolutePath);
    }

    [Fact]
    public async Task GetUpdateHash_SplitsTheHashFromTheFileName()
    {
        // The answer is hash, colon, file name; the name must come back without the trailing
        // newline.
        using var server = PointSettingsAt(FakeServer.Answering("0cc175b9c0f1b6a831c399e269772661:cti-1.3.0.msix\n"));

        var result = await new ApiCommunication().GetUpdateHash("1.3.0");

        Assert.True(result.Result);
        Assert.Equal("0cc175b9c0f1b6a831c399e269772661", result.FileHash);
        Assert.Equal("cti-1.3.0.msix", result.FileName);
        Assert.Equal($"/windows/1.3.0/{MyUtils.getCPU()}/INFO", server.Requests[0].AbsolutePath);
    }

    [Fact]
    public async Task DownloadUpdate_WritesTheInstallerToTheTempFolderWithProgress()
    {
        // Two million bytes from a fixed seed, the same on every run, large enough for the check
        // below that progress is reported more than once.
        byte[] installer = new byte[2_000_000];
        new Random(7).NextBytes(installer);
        using var server = PointSettingsAt(new FakeServer(_ => (200, installer)));
        var api = new ApiCommunication();
        var progress = new List<(long Total, long Downloaded, double Percentage)>();
        api.DownloadProgressChanged += (_, total, downloaded, percentage) => progress.Add((total, downloaded, percentage));

        var result = await api.DownloadUpdate("1.3.0", "cti-test-installer.msix");

        Assert.True(result.Result);
        Assert.Equal(Path.GetTempPath() + "cti-test-installer.msix", result.FilePath);
        Assert.Equal(installer, File.ReadAllBytes(result.FilePath));
        Assert.Equal($"/windows/1.3.0/{MyUtils.getCPU()}/cti-test-installer.msix", server.Requests[0].AbsolutePath);
        Assert.True(progress.Count > 1);
        Assert.Equal((installer.Length, installer.Length, 100.0), progress[^1]);
    }

    [Fact]
    public async Task AnEmptyAnswerOrAServerError_GivesAFailedResult()
    {
        // A 200 answer with an empty body must count as a failure for the three text requests.
        using (PointSettingsAt(FakeServer.Answering("")))
        {
            var api = new ApiCommunication();
            Assert.False((await api.GetUrl(null)).Result);
            Assert.False((await api.CheckUpdate()).Result);
            Assert.False((await api.GetUpdateHash("1.3.0")).Result);
        }
        // On a 500 the same three fail, and DownloadUpdate also fails with an empty path rather
        // than a path to a partial file.
        using (PointSettingsAt(FakeServer.Answering("Internal error", 500)))
        {
            var api = new ApiCommunication();
            Assert.False((await api.GetUrl(null)).Result);
            Assert.False((await api.CheckUpdate()).Result);
            Assert.False((await api.GetUpdateHash("1.3.0")).Result);
            var download = await api.DownloadUpdate("1.3.0", "cti-test-missing.msix");
            Assert.False(download.Result);
            Assert.Equal("", download.FilePath);
        }

        // The connection drops halfway through the installer.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // This raw socket reads the request, announces a Content-Length of 100000, sends only
        // 50000 bytes and then closes, so the body ends short.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new string('x', 50000)));
        });
        // Only the update entry point is moved to the listener, since the download paths checked
        // above are all built on it.
        MyUtils.AddUpdateAppSettings("CheckUpdateEntryPoint", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        var cut = await new ApiCommunication().DownloadUpdate("1.3.0", "cti-test-cut.msix");
        listener.Stop();
        // A truncated body must fail rather than report a half-written installer as downloaded.
        Assert.False(cut.Result);
        Assert.Equal("", cut.FilePath);
    }
}
