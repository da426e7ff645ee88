/*
 * Serves storage objects to a local media player through a minimal loopback HTTP/1.1 server with
 * single byte-range support. Register starts the listener on first use and maps a random token to
 * a connection and object, returning a URL that carries the token. ListenAsync accepts clients
 * while a semaphore limits concurrent requests to 8. Each ServeAsync parses one request, writes
 * headers, and streams the requested bytes from storage in chunks of at most 4 MiB, using a
 * session opened for that request. Every response closes its connection, and Dispose cancels the
 * token shared by all of this work.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.Services;

public sealed partial class MediaRangeServer : IDisposable
{
    /// <summary>
    /// Used once for each served request that has a body, to open storage for the registered
    /// connection.
    /// </summary>
    private IStorageSessionProvider _sessions;
    /// <summary>
    /// Maps a URL token to its connection and object; ordinal comparison because ToHexString
    /// produces upper-case tokens that must match exactly.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Guid Connection, ObjectEntry Entry)> _sources;
    private readonly CancellationTokenSource _shutdown;
    /// <summary>
    /// Counts free request slots: one is taken before each accept and given back in ServeAsync's
    /// finally block, or at once if the accept fails.
    /// </summary>
    private readonly SemaphoreSlim _clients;
    private TcpListener? _listener;
    /// <summary>
    /// The port the OS picked when the listener started; it stays 0 until Register first runs.
    /// </summary>
    private int _port;

    public MediaRangeServer(IStorageSessionProvider sessions)
    {
        _sessions = sessions;
        _sources = new ConcurrentDictionary<string, (Guid, ObjectEntry)>(StringComparer.Ordinal);
        _shutdown = new CancellationTokenSource();
        // Initial and maximum count are both 8, so a ninth client is not accepted until one of the
        // first eight finishes.
        _clients = new SemaphoreSlim(8, 8);
    }

    public string Register(Guid connection, ObjectEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The listener is created on the first registration only, bound to loopback port 0 so the
        // OS chooses a free port, and the accept loop then runs without being awaited.
        if (_listener is null)
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start(8);
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = ListenAsync(_shutdown.Token);
        }

        // Bounds the table: once it holds 32 tokens, all of them are dropped, so URLs handed out
        // earlier then get 404.
        if (_sources.Count >= 32)
        {
            _sources.Clear();
        }

        // 32 random bytes become a 64-character hex token, and that token alone selects the
        // source.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sources[token] = (connection, entry);
        return $"http://127.0.0.1:{_port.ToString(CultureInfo.InvariantCulture)}/{token}/media{Path.GetExtension(entry.Key)}";
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The slot is taken before accepting, so every accepted client holds exactly one
                // slot for ServeAsync to release.
                await _clients.WaitAsync(cancellationToken).ConfigureAwait(false);
                TcpClient client;
                try
                {
                    client = await _listener!.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // No ServeAsync will run for a failed accept, so its slot is returned here.
                    _clients.Release();
                    throw;
                }

                // Not awaited, so the loop goes straight back to accepting while this client is
                // served.
                _ = ServeAsync(client, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                // Null means the client closed the connection early or sent 16384 bytes without a
                // blank line; the connection is then dropped with no response.
                var headers = await ReadHeadersAsync(stream, cancellationToken).ConfigureAwait(false);
                if (headers is null)
                {
                    return;
                }

                // The first line is the request line; for example, "GET /TOKEN/media.mp4?x=1
                // HTTP/1.1" gives method GET and path "/TOKEN/media.mp4" once the query is cut
                // off.
                var lines = headers.Split("\r\n");
                var request = lines[0].Split(' ');
                var path = request.Length > 1 ? request[1].Split('?')[0] : string.Empty;
                var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // The path must have exactly two non-empty segments, and only the first is looked
                // up, so "/TOKEN/anything" also serves the source.
                if (segments.Length != 2 || !_sources.TryGetValue(segments[0], out var source))
                {
                    await WriteHeadersAsync(stream, 404, 0, string.Empty, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // The method is checked after the token lookup, so an unknown token gets 404
                // whatever the method.
                var method = request[0];
                if (method is not ("GET" or "HEAD"))
                {
                    await WriteHeadersAsync(stream, 405, 0, "Allow: GET, HEAD\r\n", cancellationToken).ConfigureAwait(false);
                    return;
                }

                // Without a Range header the whole object is sent: bytes 0 to size-1 with status
                // 200.
                long size = source.Entry.Size;
                long start = 0;
                long end = size - 1;
                var status = 200;
                // Takes the first header whose name starts with "Range:" in any case and drops
                // that 6-character prefix, so "Range: bytes=0-" becomes "bytes=0-".
                var range = lines.Skip(1)
                    .FirstOrDefault(line => line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))?[6..].Trim();
                if (range is not null)
                {
                    if (!TryParseRange(range, size, out start, out end))
                    {
                        await WriteHeadersAsync(stream, 416, 0, $"Content-Range: bytes */{size}\r\n", cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    status = 206;
                }

                // Math.Max keeps the length at 0 for an empty object, where end is -1.
                long length = Math.Max(0, end - start + 1);
                string extras = $"Content-Type: {ContentType(source.Entry.Key)}\r\nAccept-Ranges: bytes\r\n"
                    + (status == 206 ? FormattableString.Invariant($"Content-Range: bytes {start}-{end}/{size}\r\n") : string.Empty);
                await WriteHeadersAsync(stream, status, length, extras, cancellationToken).ConfigureAwait(false);
                // HEAD requests and empty bodies end after the headers, without opening a storage
                // session.
                if (method == "HEAD" || length == 0)
                {
                    return;
                }

                var session = await _sessions.OpenAsync(source.Connection, cancellationToken).ConfigureAwait(false);
                await using var storage = session.Storage;
                // Streams the inclusive range in chunks; for example, bytes 0 to 9,999,999 are
                // read as 4,194,304, then 4,194,304, then 1,611,392 bytes.
                for (long offset = start; offset <= end; )
                {
                    // The chunk is at most 4 MiB, so the cast to int cannot overflow.
                    int chunk = (int)Math.Min(4 * 1024 * 1024, end - offset + 1);
                    await using (var part = await storage.OpenReadRangeAsync(source.Entry.Key, offset, chunk, cancellationToken).ConfigureAwait(false))
                    {
                        await part.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
                    }
                    offset += chunk;
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The player closes connections it no longer needs; a failed range ends only this response.
        }
        finally
        {
            // Returns the slot taken in ListenAsync whether the request succeeded, failed or ended
            // early.
            _clients.Release();
        }
    }

    /// <summary>
    /// Accepts a single "bytes=" range in the form "start-end", "start-" or "-suffix" and yields
    /// inclusive offsets inside the object. A comma, meaning several ranges, is rejected.
    /// </summary>
    private static bool TryParseRange(string value, long size, out long start, out long end)
    {
        start = 0;
        end = size - 1;
        if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || value.Contains(',', StringComparison.Ordinal))
        {
            return false;
        }

        var bounds = value[6..].Split('-', 2);
        if (bounds.Length != 2)
        {
            return false;
        }

        // Suffix form: "-500" on a 1000-byte object gives 500-999. A suffix larger than the object
        // starts at 0, and a zero suffix or an empty object is unsatisfiable.
        if (bounds[0].Length == 0)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "-+5" or "- 5" fail.
            if (!long.TryParse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture, out var suffix) || suffix == 0)
            {
                return false;
            }
            start = Math.Max(0, size - suffix);
            return size > 0;
        }

        // A start at or past the end of the object is unsatisfiable, so an empty object rejects
        // every range of this form.
        if (!long.TryParse(bounds[0], NumberStyles.None, CultureInfo.InvariantCulture, out start) || start >= size)
        {
            return false;
        }

        if (bounds[1].Length > 0)
        {
            if (!long.TryParse(bounds[1], NumberStyles.None, CultureInfo.InvariantCulture, out end) || end < start)
            {
                return false;
            }
            // An end past the object is clamped: "bytes=900-5000" on 1000 bytes gives 900-999.
            end = Math.Min(end, size - 1);
        }
        return true;
    }

    /// <summary>
    /// Chooses the content type from the key's extension, ignoring case; any other extension is
    /// sent as application/octet-stream.
    /// </summary>
    private static string ContentType(string key) => Path.GetExtension(key).ToLowerInvariant() switch
    {
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        ".webm" => "video/webm",
        ".mkv" => "video/x-matroska",
        ".avi" => "video/x-msvideo",
        ".wmv" => "video/x-ms-wmv",
        ".mpeg" or ".mpg" => "video/mpeg",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Reads one byte at a time so it stops right at the blank line that ends the headers. It
    /// returns the headers without that final CRLFCRLF, or null on end of stream or when 16384
    /// bytes pass without one.
    /// </summary>
    private static async Task<string?> ReadHeadersAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        const int MaxHeaderBytes = 16384;
        var result = new byte[MaxHeaderBytes];
        int count = 0;
        while (count < result.Length)
        {
            int read = await stream.ReadAsync(result.AsMemory(count, 1), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }
            count += read;
            if (count >= 4 && result[count - 4] == '\r' && result[count - 3] == '\n' && result[count - 2] == '\r' && result[count - 1] == '\n')
            {
                return Encoding.ASCII.GetString(result, 0, count - 4);
            }
        }
        return null;
    }

    /// <summary>
    /// Writes the status line and fixed headers, then the extras, each of which must end in CRLF,
    /// then the blank line.
    /// </summary>
    private static async Task WriteHeadersAsync(NetworkStream output, int status, long length, string extras, CancellationToken token)
    {
        // Every status outside the listed ones gets the 416 phrase; only 416 reaches that arm
        // here.
        string reason = status switch
        {
            200 => "OK",
            206 => "Partial Content",
            404 => "Not Found",
            405 => "Method Not Allowed",
            _ => "Range Not Satisfiable",
        };
        // "Connection: close" limits each connection to one request, which matches ServeAsync
        // disposing the client after one response.
        string response = FormattableString.Invariant($"HTTP/1.1 {status} {reason}\r\nContent-Length: {length}\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n{extras}\r\n");
        await output.WriteAsync(Encoding.ASCII.GetBytes(response), token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancelling stops the accept loop and all requests in flight, and stopping the listener
        // ends an accept that is still pending.
        _shutdown.Cancel();
        _listener?.Stop();
        _shutdown.Dispose();
        GC.SuppressFinalize(this);
    }
}
