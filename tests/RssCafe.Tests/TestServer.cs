using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RssCafe.Tests;

/// <summary>One canned reply of the <see cref="TestServer"/>.</summary>
public sealed record TestReply(int Status, string ContentType, byte[] Body, Dictionary<string, string>? Headers = null)
{
    public static TestReply Text(string contentType, string body, int status = 200, Dictionary<string, string>? headers = null) =>
        new(status, contentType, Encoding.UTF8.GetBytes(body), headers);
}

/// <summary>
/// A tiny HTTP server on 127.0.0.1 and a free port for the tests: it answers each path from a
/// dictionary (404 for the rest) and keeps the headers of the last request.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestServer(Dictionary<string, TestReply> replies)
    {
        Replies = replies;
        BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The server's root address, ending in "/".</summary>
    public string BaseUrl { get; }

    /// <summary>Path (like "/feed.xml") to reply; may be changed between requests.</summary>
    public Dictionary<string, TestReply> Replies { get; }

    /// <summary>The headers of the last request served.</summary>
    public NameValueCollection? LastHeaders { get; private set; }

    /// <summary>The paths asked, in order.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public string Url(string path) => BaseUrl + path.TrimStart('/');

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url.AbsolutePath;
            lock (Requests) { Requests.Add(path); LastHeaders = new NameValueCollection(context.Request.Headers); }
            var response = context.Response;
            try
            {
                if (!Replies.TryGetValue(path, out var reply)) reply = TestReply.Text("text/plain", "not found", 404);
                response.StatusCode = reply.Status;
                foreach (var h in reply.Headers ?? []) response.AddHeader(h.Key, h.Value);
                if (reply.Status == 304) { response.Close(); continue; }
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                await response.OutputStream.WriteAsync(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception) { response.Abort(); }
        }
    }

    public void Dispose() => _listener.Close();
}
