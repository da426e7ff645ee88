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
    private IStorageSessionProvider _sessions;
    private readonly ConcurrentDictionary<string, (Guid Connection, ObjectEntry Entry)> _sources;
    private readonly CancellationTokenSource _shutdown;
    private readonly SemaphoreSlim _clients;
    private TcpListener? _listener;
    private int _port;

    public MediaRangeServer(IStorageSessionProvider sessions)
    {
        _sessions = sessions;
        _sources = new ConcurrentDictionary<string, (Guid, ObjectEntry)>(StringComparer.Ordinal);
        _shutdown = new CancellationTokenSource();
        _clients = new SemaphoreSlim(8, 8);
    }

    public string Register(Guid connection, ObjectEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (_listener is null)
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start(8);
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = ListenAsync(_shutdown.Token);
        }

        if (_sources.Count >= 32)
        {
            _sources.Clear();
        }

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
                await _clients.WaitAsync(cancellationToken).ConfigureAwait(false);
                TcpClient client;
                try
                {
                    client = await _listener!.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    _clients.Release();
                    throw;
                }

                _ = ServeAsync(client, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private static async Task<string?> ReadHeadersAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        const int MaxHeaders = 16384;
        var result = new byte[MaxHeaders];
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

    private static async Task WriteHeadersAsync(NetworkStream output, int status, long length, string extras, CancellationToken token)
    {
        string reason = status switch
        {
            200 => "OK",
            206 => "Partial Content",
            404 => "Not Found",
            405 => "Method Not Allowed",
            _ => "Range Not Satisfiable",
        };
        string response = FormattableString.Invariant($"HTTP/1.1 {status} {reason}\r\nContent-Length: {length}\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n{extras}\r\n");
        await output.WriteAsync(Encoding.ASCII.GetBytes(response), token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        _listener?.Stop();
        _shutdown.Dispose();
        GC.SuppressFinalize(this);
    }
}
