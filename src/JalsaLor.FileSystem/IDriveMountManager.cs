/*
 * Contract for mounting a storage connection as a drive, looking up its mount point by connection
 * id, and unmounting it.
 */
using JalsaLor.Domain.Connections;

namespace JalsaLor.FileSystem;

public interface IDriveMountManager : IDisposable
{
    bool IsMounted(Guid connectionId);
    string? GetMountPoint(Guid connectionId);
    Task<string> MountAsync(StorageConnection connection, CancellationToken cancellationToken = default);
    Task UnmountAsync(Guid connectionId);
}
