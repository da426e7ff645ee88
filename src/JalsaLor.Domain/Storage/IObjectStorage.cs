using JalsaLor.Domain.Transfers;

namespace JalsaLor.Domain.Storage;

/// <summary>
/// Amazon S3 operations with folder emulation.
/// </summary>
public interface IObjectStorage : IAsyncDisposable
{
    Task<ObjectPage> ListAsync(ObjectListRequest request, CancellationToken cancellationToken = default);

    Task<ObjectMetadata?> GetMetadataAsync(string remoteKey, CancellationToken cancellationToken = default);

    Task<Stream> OpenReadAsync(string remoteKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Read a byte range from the object. The caller owns disposal of the returned stream.
    /// </summary>
    Task<Stream> OpenReadRangeAsync(string remoteKey, long offset, int length, CancellationToken cancellationToken = default);

    Task UploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Multipart upload.
    /// </summary>
    Task MultipartUploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(string remoteKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recursively delete everything under a prefix (folder emulation).
    /// </summary>
    Task DeleteDirectoryAsync(string remotePath, CancellationToken cancellationToken = default);

    Task CopyAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default);

    Task MoveAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default);

    Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default);

    /// <summary>Existence check without downloading.</summary>
    Task<bool> ObjectExistsAsync(string remoteKey, CancellationToken cancellationToken = default);
}
