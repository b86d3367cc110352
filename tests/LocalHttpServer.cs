/*
 * Gives each test its own loopback HTTP server on a fresh port. Tests fill Files after
 * construction, and ServeAsync looks the body up on each request by the url's path, ignoring the
 * query string.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace HardwareShared.Tests;

/// <summary>Serves fixed bodies by path from an HttpListener on 127.0.0.1; 404 for other paths.</summary>
sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();

    public string BaseUrl { get; }

    public LocalHttpServer()
    {
        // Binding a listener to port 0 and stopping it again yields a port number that
        // HttpListener can then claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Dispose closes the listener, which makes GetContextAsync throw and ends the loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                await context.Response.OutputStream.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it, whether it is a body or a 404.
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
