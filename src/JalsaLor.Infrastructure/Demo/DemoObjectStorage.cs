using System.Globalization;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Infrastructure.Demo;

/// <summary>Object storage over a local folder tree: keys are relative paths, folders are directories.</summary>
public sealed class DemoObjectStorage : IObjectStorage
{
    /// <summary>
    /// Absolute root; every key maps to a path below it and back again in ToEntry.
    /// </summary>
    private readonly string _root;

    public DemoObjectStorage(string root)
    {
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
    }

    public Task<ObjectPage> ListAsync(ObjectListRequest request, CancellationToken cancellationToken = default)
    {
        var prefix = RemotePath.Normalize(request.Prefix);
        var directory = new DirectoryInfo(PathOf(prefix));
        // A missing prefix folder gives an empty page, not an error. PageSize + 1 entries are kept
        // so the extra one can signal another page without being returned.
        var entries = !directory.Exists ? [] : directory
            .EnumerateFileSystemInfos("*", request.DirectChildrenOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
            .Select(ToEntry)
            .Where(entry => request.ContinuationToken is null || string.CompareOrdinal(entry.Key, request.ContinuationToken) > 0)
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .Take(request.PageSize + 1)
            .ToList();
        // Example: PageSize 2 and keys a, b, c give a and b, hasMore true and token "b". The next
        // call keeps only keys ordinally greater than "b".
        var hasMore = entries.Count > request.PageSize;
        if (hasMore) entries.RemoveAt(entries.Count - 1);
        return Task.FromResult(new ObjectPage(entries, hasMore ? entries[^1].Key : null, hasMore));
    }

    public Task<ObjectMetadata?> GetMetadataAsync(string remoteKey, CancellationToken cancellationToken = default)
    {
        var key = RemotePath.Normalize(remoteKey);
        var file = new FileInfo(PathOf(key));
        // A trailing slash asks for the folder form, which has no ETag and gets its "/" back. A
        // key without the slash that names a directory yields null, as does a slash key naming a
        // file.
        ObjectMetadata? metadata = file.Exists && !remoteKey.EndsWith('/')
            ? new ObjectMetadata(key, file.Length, file.LastWriteTimeUtc, ETagOf(file), null, null)
            : remoteKey.EndsWith('/') && Directory.Exists(PathOf(key))
                ? new ObjectMetadata(key + "/", 0, Directory.GetLastWriteTimeUtc(PathOf(key)), null, null, null)
                : null;
        return Task.FromResult(metadata);
    }

    public Task<Stream> OpenReadAsync(string remoteKey, CancellationToken cancellationToken = default)
        => Task.FromResult<Stream>(new FileStream(FilePathOf(remoteKey), FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous));

    public async Task<Stream> OpenReadRangeAsync(string remoteKey, long offset, int length, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        await using var file = await OpenReadAsync(remoteKey, cancellationToken).ConfigureAwait(false);
        // Bytes past the end are not read. For a 100-byte file, offset 90 and length 20 give 10
        // bytes. An offset at or past the end gives an empty stream.
        var buffer = new byte[(int)Math.Clamp(file.Length - offset, 0, length)];
        // Clamped so an offset past the end leaves an empty buffer, which ReadExactlyAsync
        // completes without reading.
        file.Position = Math.Min(offset, file.Length);
        await file.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return new MemoryStream(buffer, writable: false);
    }

    public async Task UploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var path = FilePathOf(remoteKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Data goes to a sibling ".uploading" file and replaces the target only once fully
        // written, so the target never holds a partial upload.
        var temporary = path + ".uploading";
        // Null for non-seekable streams, whose size is unknown until the end.
        long? total = content.CanSeek ? content.Length - content.Position : null;
        try
        {
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long transferred = 0;
                int read;
                while ((read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    transferred += read;
                    progress?.Report(new TransferProgress(transferred, total));
                }
            }
            // Runs only after the output stream is closed by the using block above.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move this finds no file and does nothing. After a failure it
            // removes the partial file.
            File.Delete(temporary);
        }
    }

    public Task MultipartUploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => UploadAsync(remoteKey, content, options, progress, cancellationToken);

    public Task DeleteAsync(string remoteKey, CancellationToken cancellationToken = default)
    {
        var path = PathOf(RemotePath.Normalize(remoteKey));
        if (remoteKey.EndsWith('/'))
        {
            // Only an empty folder is removed. A non-empty or missing folder is left as is,
            // without an error.
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        else
        {
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    public Task DeleteDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        var key = RemotePath.Normalize(remotePath);
        // An empty key maps to the root itself, which the recursive delete below would wipe.
        if (key.Length == 0) throw new ArgumentException("Нельзя удалить корень хранилища.", nameof(remotePath));
        if (Directory.Exists(PathOf(key))) Directory.Delete(PathOf(key), true);
        return Task.CompletedTask;
    }

    public Task CopyAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default)
    {
        var destination = FilePathOf(destinationRemoteKey);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(FilePathOf(sourceRemoteKey), destination, true);
        return Task.CompletedTask;
    }

    public Task MoveAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default)
    {
        var destination = FilePathOf(destinationRemoteKey);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(FilePathOf(sourceRemoteKey), destination, true);
        return Task.CompletedTask;
    }

    public Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(PathOf(RemotePath.Normalize(remotePath)));
        return Task.CompletedTask;
    }

    public Task<bool> ObjectExistsAsync(string remoteKey, CancellationToken cancellationToken = default)
    {
        var path = PathOf(RemotePath.Normalize(remoteKey));
        return Task.FromResult(remoteKey.EndsWith('/') ? Directory.Exists(path) : File.Exists(path));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private string PathOf(string normalizedKey)
        => normalizedKey.Length == 0 ? _root : Path.Combine(_root, normalizedKey.Replace('/', Path.DirectorySeparatorChar));

    private string FilePathOf(string remoteKey)
    {
        var key = RemotePath.Normalize(remoteKey);
        // Rejects keys naming the root or a folder, so file operations never open a directory
        // path.
        if (key.Length == 0 || remoteKey.EndsWith('/')) throw new ArgumentException("Ключ объекта не указывает на файл.", nameof(remoteKey));
        return PathOf(key);
    }

    private ObjectEntry ToEntry(FileSystemInfo item)
    {
        // Keys always use "/", whatever the platform separator; PathOf turns them back into paths.
        var key = Path.GetRelativePath(_root, item.FullName).Replace(Path.DirectorySeparatorChar, '/');
        return item is FileInfo file
            ? new ObjectEntry(key, file.Name, false, file.Length, file.LastWriteTimeUtc, ETagOf(file))
            : new ObjectEntry(key, item.Name, true, 0, item.LastWriteTimeUtc, null);
    }

    private static string ETagOf(FileInfo file)
        => string.Create(CultureInfo.InvariantCulture, $"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}");
}
