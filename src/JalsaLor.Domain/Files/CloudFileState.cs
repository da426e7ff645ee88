/*
 * States a cloud file can be in, including transfers, sync status and error.
 */
namespace JalsaLor.Domain.Files;

public enum CloudFileState
{
    CloudOnly,
    Cached,
    Downloading,
    Uploading,
    Synced,
    Modified,
    Error
}
