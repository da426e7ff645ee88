/*
 * Runs moto_server as an xUnit class fixture, so every test in a class shares one S3 endpoint and
 * bucket. InitializeAsync chooses a free port and launches the process with stubs/moto ahead of
 * PYTHONPATH, keeping up to 50 output lines. It then repeatedly creates the bucket until that
 * succeeds. DisposeAsync kills the process tree and waits for it to exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace JalsaLor.Tests;

/// <summary>
/// Starts moto's S3 server (moto_server, with the flask_cors shim from stubs/moto) on a free loopback port for the
/// tests of a class, with one empty bucket, and stops it at the end.
/// </summary>
public sealed class MotoS3Fixture : IAsyncLifetime
{
    private readonly Process _server = new();
    private readonly List<string> _output = [];

    public string ServiceUrl { get; private set; } = string.Empty;

    public string Bucket => "jalsalor-tests";

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is released again so
        // moto_server can listen on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        ServiceUrl = $"http://127.0.0.1:{port}";

        _server.StartInfo = new ProcessStartInfo("moto_server", ["-H", "127.0.0.1", "-p", port.ToString()])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // stubs/moto is placed first on the path, an existing non-empty PYTHONPATH is appended
        // after the platform separator, and an empty one is dropped.
        _server.StartInfo.Environment["PYTHONPATH"] = Path.Combine(RepositoryRoot(), "stubs", "moto")
            + (Environment.GetEnvironmentVariable("PYTHONPATH") is { Length: > 0 } path ? Path.PathSeparator + path : string.Empty);
        _server.OutputDataReceived += (_, line) => Remember(line.Data);
        _server.ErrorDataReceived += (_, line) => Remember(line.Data);
        _server.Start();
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        using var http = new HttpClient { BaseAddress = new Uri(ServiceUrl) };
        // Creating the bucket also serves as the readiness probe. It retries every 200 ms for up
        // to 150 attempts (about 30 seconds) while the process is alive. After that, or once the
        // process has exited, the captured output is put into the exception.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                (await http.PutAsync(Bucket, null)).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 150 && !_server.HasExited)
            {
                await Task.Delay(200);
            }
            catch (HttpRequestException exception)
            {
                // The output handlers run on other threads and may still add lines, so the list is
                // joined under its lock.
                lock (_output) throw new InvalidOperationException("moto_server did not start: " + string.Join('\n', _output), exception);
            }
        }
    }

    public Task DisposeAsync()
    {
        // The whole process tree is killed, and WaitForExit lets the process end before the
        // Process object is disposed.
        if (!_server.HasExited) _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
        return Task.CompletedTask;
    }

    private void Remember(string? line)
    {
        lock (_output)
        {
            // At most 50 lines are kept, and later lines are dropped.
            if (line is not null && _output.Count < 50) _output.Add(line);
        }
    }

    private static string RepositoryRoot()
    {
        // Walks up from the test binary's folder to the first directory containing
        // stubs/moto/flask_cors.py and treats it as the repository root.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "stubs", "moto", "flask_cors.py"))) return directory.FullName;
        }
        throw new DirectoryNotFoundException("stubs/moto not found above " + AppContext.BaseDirectory);
    }
}
