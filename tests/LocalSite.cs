/*
 * Small HTTP server for tests that answers from a fixed path-to-body dictionary. The constructor
 * finds a free loopback port and starts an HttpListener on it. A background loop then serves one
 * request at a time until Dispose closes the listener. Paths missing from the dictionary get a 404
 * with a short body.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlriMex.Tests;

/// <summary>Serves fixed pages on a free 127.0.0.1 port until disposed; *.csv paths are sent as downloads.</summary>
internal sealed class LocalSite : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalSite(Dictionary<string, string> pages)
    {
        // Port 0 lets the OS choose a free port. The probe is stopped again so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                var path = context.Request.Url!.AbsolutePath;
                var found = pages.TryGetValue(path, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                // The .csv handling depends only on the path ending, so an unknown .csv path still
                // gets the CSV headers on its 404.
                context.Response.ContentType = path.EndsWith(".csv") ? "text/csv" : "text/html; charset=utf-8";
                if (path.EndsWith(".csv")) context.Response.AddHeader("Content-Disposition", "attachment; filename=report.csv");
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? "Not found"));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
