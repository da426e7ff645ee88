/*
 * Presents storage connections as Windows drive letters through WinFsp's FileSystemHost.
 * MountAsync opens a storage session and loads a snapshot from it. It builds an S3FileSystem with
 * per-connection cache and recovery folders, preflights and mounts the host, then records the
 * drive under its connection id. UnmountAsync and Dispose release each recorded drive in one
 * order: cancel its stopping token, unmount, dispose the host and token, then dispose the storage.
 * The dictionary of mounted drives is the state that every public member reads or changes.
 */
using Fsp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;

namespace JalsaLor.FileSystem;

public sealed class JalsaLorMountManager : IDriveMountManager
{
    private static readonly Action<ILogger, string, Exception?> MountStarted = LoggerMessage.Define<string>(LogLevel.Information, new EventId(1001, nameof(MountStarted)), "Подключение диска {MountPoint} начато");
    private static readonly Action<ILogger, string, Exception?> MountCompleted = LoggerMessage.Define<string>(LogLevel.Information, new EventId(1002, nameof(MountCompleted)), "Диск {MountPoint} подключён");
    private static readonly Action<ILogger, string, Exception?> UnmountCompleted = LoggerMessage.Define<string>(LogLevel.Information, new EventId(1003, nameof(UnmountCompleted)), "Диск {MountPoint} отключён");
    private static readonly Action<ILogger, string, Exception> MountFailed = LoggerMessage.Define<string>(LogLevel.Error, new EventId(1004, nameof(MountFailed)), "Не удалось подключить диск {MountPoint}");
    /// <summary>
    /// Keyed by connection id; an entry exists only for a drive whose mount succeeded, which is
    /// what IsMounted and the early return in MountAsync rely on.
    /// </summary>
    private readonly Dictionary<Guid, MountedDrive> _mounted = [];
    private readonly ILogger<JalsaLorMountManager> _logger;
    private readonly JalsaLorFileSystemOptions _options;
    private readonly IStorageSessionProvider _sessions;

    public JalsaLorMountManager(IStorageSessionProvider sessions, ILogger<JalsaLorMountManager>? logger = null, JalsaLorFileSystemOptions? options = null)
    {
        _sessions = sessions;
        _logger = logger ?? NullLogger<JalsaLorMountManager>.Instance;
        _options = options ?? new();
    }

    /// <summary>
    /// Receives plain progress markers during MountAsync and is also handed to the snapshot loader.
    /// </summary>
    public Action<string>? Diagnostics { get; set; }

    public bool IsMounted(Guid connectionId) => _mounted.ContainsKey(connectionId);
    public string? GetMountPoint(Guid connectionId) => _mounted.TryGetValue(connectionId, out var drive) ? drive.MountPoint : null;

    public async Task<string> MountAsync(StorageConnection connection, CancellationToken cancellationToken = default)
    {
        // Mounting an already mounted connection returns its drive letter without opening another
        // session.
        if (_mounted.TryGetValue(connection.Id, out var existing)) return existing.MountPoint;
        if (connection.DriveLetter is null) throw new InvalidOperationException("Для подключения не задана буква диска.");
        // A letter 'z' becomes "Z:".
        var mountPoint = $"{char.ToUpperInvariant(connection.DriveLetter.Value)}:";
        MountStarted(_logger, mountPoint, null);
        Diagnostics?.Invoke("SESSION_START");
        // The session is opened before the try, so a failure here leaves nothing to release; later
        // failures dispose its storage in the catch.
        var session = await _sessions.OpenAsync(connection.Id, cancellationToken).ConfigureAwait(false);
        Diagnostics?.Invoke("SESSION_OK");
        CancellationTokenSource? stopping = null;
        FileSystemHost? host = null;
        try
        {
            Diagnostics?.Invoke("SNAPSHOT_START");
            var snapshot = await S3Snapshot.LoadAsync(session.Storage, Diagnostics, cancellationToken).ConfigureAwait(false);
            Diagnostics?.Invoke("SNAPSHOT_OK");
            // The filesystem gets this token at construction; unmounting cancels it before the
            // host is unmounted.
            stopping = new();
            // The "N" format gives 32 hex digits without hyphens, so each connection gets its own
            // cache and recovery subfolder.
            var cacheRoot = Path.Combine(_options.CacheRootDirectory, connection.Id.ToString("N"));
            var fileSystem = new S3FileSystem(session.Storage, snapshot, connection.Name, cacheRoot, connection.VirtualCapacityBytes, _options, stopping.Token, Path.Combine(_options.RecoveryRootDirectory, connection.Id.ToString("N")));
            host = new FileSystemHost(fileSystem);
            Diagnostics?.Invoke("PREFLIGHT_START");
            var preflight = host.Preflight(mountPoint);
            Diagnostics?.Invoke($"PREFLIGHT_RESULT {preflight}");
            // A negative status means failure; it is shown as eight hex digits in the message.
            if (preflight < 0)
                throw new IOException($"Нельзя подключить диск {mountPoint}. Возможно, буква уже занята (код 0x{preflight:X8}).");
            Diagnostics?.Invoke("MOUNT_HOST_START");
            // No security descriptor, synchronized dispatch requested, and debug logging off.
            var result = host.Mount(mountPoint, null, true, 0);
            Diagnostics?.Invoke($"MOUNT_HOST_RESULT {result}");
            if (result < 0)
                throw new IOException($"WinFsp не смог подключить диск {mountPoint} (код 0x{result:X8}).");
            // Recorded only after Mount succeeds, so a failed attempt leaves no entry and can be
            // retried.
            _mounted.Add(connection.Id, new(mountPoint, host, session.Storage, stopping));
            MountCompleted(_logger, mountPoint, null);
            return mountPoint;
        }
        catch (Exception ex)
        {
            MountFailed(_logger, mountPoint, ex);
            // Releases in reverse order of creation; host and token may still be null if the
            // snapshot load failed, and throw keeps the original stack.
            host?.Dispose();
            stopping?.Dispose();
            await session.Storage.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task UnmountAsync(Guid connectionId)
    {
        // An unknown id makes this a no-op; the entry is removed before teardown begins.
        if (!_mounted.Remove(connectionId, out var drive)) return;
        drive.Stopping.Cancel();
        drive.Host.Unmount();
        drive.Host.Dispose();
        drive.Stopping.Dispose();
        await drive.Storage.DisposeAsync().ConfigureAwait(false);
        UnmountCompleted(_logger, drive.MountPoint, null);
    }

    /// <summary>
    /// Blocks on each storage's asynchronous disposal; the dictionary is cleared only after the
    /// loop because changing it during foreach would throw.
    /// </summary>
    public void Dispose()
    {
        foreach (var drive in _mounted.Values)
        {
            drive.Stopping.Cancel();
            drive.Host.Unmount();
            drive.Host.Dispose();
            drive.Stopping.Dispose();
            drive.Storage.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        _mounted.Clear();
    }

    /// <summary>
    /// Everything an unmount has to release for one drive.
    /// </summary>
    private sealed record MountedDrive(string MountPoint, FileSystemHost Host, IObjectStorage Storage, CancellationTokenSource Stopping);
}
