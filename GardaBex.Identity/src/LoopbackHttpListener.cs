using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GardaBex.Identity;

/// <summary>
/// Each member is null when its query parameter is absent.
/// </summary>
public sealed record LoopbackCallback(string? Code, string? State, string? Error);

public sealed class LoopbackHttpListener : ILoopbackHttpListener, IDisposable
{
    public const int PortRangeStart = 49200;
    /// <summary>
    /// The range is inclusive: 49202 − 49200 + 1 gives three ports.
    /// </summary>
    public const int PortRangeEnd = 49202;

    private readonly TcpListener listener;

    public int Port { get; }

    /// <summary>
    /// Built from the port actually bound, so it holds only after construction succeeds.
    /// </summary>
    public string CallbackUri => $"http://127.0.0.1:{this.Port}/cb";

    public LoopbackHttpListener()
    {
        var (tcp, boundPort) = BindFirstAvailable();
        this.listener = tcp;
        this.Port = boundPort;
    }

    private static (TcpListener Listener, int Port) BindFirstAvailable()
    {
        // Ordering by random keys shuffles the three ports, so the first port tried differs
        // between runs.
        foreach (var port in Enumerable.Range(PortRangeStart, PortRangeEnd - PortRangeStart + 1)
                                        .OrderBy(_ => Random.Shared.Next())
                                        .ToList())
        {
            var tcp = new TcpListener(IPAddress.Loopback, port);
            try
            {
                tcp.Start();
                return (tcp, port);
            }
            catch (SocketException)
            {
                // Stops the listener whose Start failed before the next port is tried.
                tcp.Stop();
            }
        }

        throw new InvalidOperationException(
            $"Could not bind any loopback port in range {PortRangeStart}-{PortRangeEnd}.");
    }

    public async Task<LoopbackCallback> WaitForCallbackAsync(
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // The linked source cancels on either the caller's token or the timeout, and that one
        // deadline covers the accept, every read and the response write.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        // Each call handles a single connection; later connections are not accepted by this call.
        using var client = await this.listener.AcceptTcpClientAsync(timeoutCts.Token).ConfigureAwait(false);
        using var stream = client.GetStream();
        // leaveOpen keeps the reader from closing the stream, which is still needed to write the
        // response; the stream's own using disposes it.
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);

        // A connection closed before sending anything yields an empty line and so falls into the
        // bad-method branch.
        var requestLine = await reader.ReadLineAsync(timeoutCts.Token).ConfigureAwait(false) ?? string.Empty;
        var (method, path) = ParseRequestLine(requestLine);

        string? line;
        // Reads until the blank line that ends the headers, or until the stream ends; any request
        // body is never read.
        do
        {
            line = await reader.ReadLineAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        while (!string.IsNullOrEmpty(line));

        if (!string.Equals(method, "GET", StringComparison.Ordinal))
        {
            // The error page is written before throwing, so the browser still shows a response.
            await WriteResponseAsync(stream, "400 Bad Request", "Something went wrong", "We couldn't complete sign-in. Please return to Ixberix and try again.", isError: true, timeoutCts.Token).ConfigureAwait(false);
            throw new InvalidOperationException($"Unexpected method '{method}' on loopback listener.");
        }

        // Only the query matters; the path before '?' is not checked.
        var query = ExtractQuery(path);
        var callback = new LoopbackCallback(
            Code: query.GetValueOrDefault("code"),
            State: query.GetValueOrDefault("state"),
            Error: query.GetValueOrDefault("error"));

        // The success page is sent even when the query holds an error or no code, so callers must
        // check the returned values.
        await WriteResponseAsync(stream, "200 OK", "You're signed in", "You can close this tab and return to Ixberix.", isError: false, timeoutCts.Token).ConfigureAwait(false);
        return callback;
    }

    private static (string Method, string Path) ParseRequestLine(string requestLine)
    {
        // Example: "GET /cb?code=a&state=b HTTP/1.1" gives ("GET", "/cb?code=a&state=b"); a line
        // with no space gives two empty strings.
        var parts = requestLine.Split(' ');
        if (parts.Length < 2)
        {
            return (string.Empty, string.Empty);
        }

        return (parts[0], parts[1]);
    }

    /// <summary>
    /// Example: "?a=1&amp;b&amp;a=2" gives a="2" and b="", since a later duplicate key overwrites
    /// an earlier one. Uri.UnescapeDataString decodes %XX escapes but leaves '+' as it is.
    /// </summary>
    private static Dictionary<string, string> ExtractQuery(string path)
    {
        var queryIndex = path.IndexOf('?');
        if (queryIndex < 0)
        {
            return new Dictionary<string, string>();
        }

        var queryString = path[(queryIndex + 1)..];
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in queryString.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eqIdx = pair.IndexOf('=');
            if (eqIdx < 0)
            {
                dict[Uri.UnescapeDataString(pair)] = string.Empty;
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..eqIdx]);
            var value = Uri.UnescapeDataString(pair[(eqIdx + 1)..]);
            dict[key] = value;
        }

        return dict;
    }

    private static async Task WriteResponseAsync(
        NetworkStream stream,
        string status,
        string heading,
        string message,
        bool isError,
        CancellationToken ct)
    {
        // Content-Length is the UTF-8 byte count of the body, not its character count.
        var contentBytes = Encoding.UTF8.GetBytes(BuildPage(heading, message, isError));
        var headerBytes = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\n" +
            $"Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {contentBytes.Length}\r\n" +
            $"Connection: close\r\n\r\n");
        await stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);
        await stream.WriteAsync(contentBytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The $$ raw string leaves single braces in the CSS as literal text; only double-brace holes
    /// are filled. Callers pass only fixed text, which is inserted without HTML escaping.
    /// </summary>
    private static string BuildPage(string heading, string message, bool isError)
    {
        var accentClass = isError ? "err" : "ok";
        // Numeric character references keep the symbols inside the ASCII markup.
        var icon = isError ? "&#10005;" : "&#10003;";
        return $$"""
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<title>Ixberix</title>
<meta name="viewport" content="width=device-width, initial-scale=1">
<style>
  body { margin:0; min-height:100vh; display:flex; align-items:center; justify-content:center;
         font-family: system-ui, -apple-system, "Segoe UI", sans-serif;
         background:#0f1115; color:#e7e9ee; }
  .card { text-align:center; padding:2.5rem 2.75rem; border-radius:16px; max-width:360px;
          background:#171a21; border:1px solid #262b36; box-shadow:0 12px 40px rgba(0,0,0,.35); }
  .mark { width:56px; height:56px; border-radius:50%; margin:0 auto 1.25rem; font-size:26px;
          display:flex; align-items:center; justify-content:center; }
  .ok  { background:rgba(34,197,94,.15);  color:#22c55e; }
  .err { background:rgba(239,68,68,.15);  color:#ef4444; }
  .brand { font-size:.72rem; letter-spacing:.18em; text-transform:uppercase; color:#8b93a7; margin:0 0 .9rem; }
  h1 { font-size:1.3rem; margin:0 0 .5rem; font-weight:600; }
  p.msg { margin:0; color:#a8b0c0; line-height:1.5; font-size:.95rem; }
</style>
</head>
<body>
  <div class="card">
    <div class="mark {{accentClass}}">{{icon}}</div>
    <p class="brand">Ixberix</p>
    <h1>{{heading}}</h1>
    <p class="msg">{{message}}</p>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Stops accepting connections and releases the bound port.
    /// </summary>
    public void Dispose()
    {
        this.listener.Stop();
    }
}
