/*
 * Works with files on a local device by path: pages through listings, reads content as a stream,
 * uploads, creates directories, renames and deletes.
 */
namespace JalsaLor.Domain.Devices;

public interface ILocalDeviceClient
{
    /// <summary>
    /// Returns one page of a listing; the continuation token defaults to null, and a page's token
    /// is passed back to get the page after it.
    /// </summary>
    Task<LocalDeviceFilePage> ListAsync(
        string path,
        string? continuationToken = null,
        CancellationToken cancellationToken = default);

    Task<Stream> OpenReadAsync(
        string path,
        CancellationToken cancellationToken = default);

    Task UploadAsync(
        string path,
        Stream content,
        long? length = null,
        CancellationToken cancellationToken = default);

    Task CreateDirectoryAsync(
        string path,
        CancellationToken cancellationToken = default);

    Task RenameAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        string path,
        bool recursive = false,
        CancellationToken cancellationToken = default);
}
