using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlriMex.Tests;

/// <summary>Serves in-memory HTML pages on 127.0.0.1; pages can be swapped while it runs.</summary>
public sealed class LocalSite : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, string> Pages { get; } = new();
    public string BaseUrl { get; }

    public LocalSite(params (string Path, string Html)[] pages)
    {
        foreach (var (path, html) in pages) Pages[path] = html;
        BaseUrl = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            var found = Pages.TryGetValue(context.Request.Url!.AbsolutePath, out var html);
            var body = Encoding.UTF8.GetBytes(found ? html! : "not found");
            context.Response.StatusCode = found ? 200 : 404;
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
