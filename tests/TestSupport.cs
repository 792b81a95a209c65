using System.Net;
using System.Net.Sockets;
using cti_win.Sources.Utils;
using Windows.Storage;

// The logic layer keeps its state in singletons and in the settings store: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cti_win.Tests;

internal static class TestSettings
{
    public const string Version = "1.2.3";

    /// <summary>
    /// Starts from App.config's settings, as a first start of this version does.
    /// </summary>
    public static void Reset()
    {
        ApplicationData.Current.LocalSettings.DeleteContainer(Version);
        MyUtils.InitLocalSettings();
    }
}

/// <summary>
/// The CTI server's API, answered on 127.0.0.1 by the test's own handler.
/// </summary>
internal sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, (int Status, byte[] Body)> _handler;
    public readonly List<Uri> Requests = new();
    public readonly string Url;

    public FakeServer(Func<HttpListenerRequest, (int Status, byte[] Body)> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static FakeServer Answering(string body, int status = 200) =>
        new(_ => (status, System.Text.Encoding.UTF8.GetBytes(body)));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            lock (Requests) Requests.Add(context.Request.Url!);
            var (status, body) = _handler(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
