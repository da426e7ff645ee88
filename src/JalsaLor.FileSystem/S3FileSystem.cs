using Fsp;
using Fsp.Interop;
using JalsaLor.Domain.Storage;
using FileInfo = Fsp.Interop.FileInfo;

namespace JalsaLor.FileSystem;

/// <summary>
/// The mounted drive: folders come from the snapshot and are refreshed from the storage once older than
/// <see cref="JalsaLorFileSystemOptions.DirectoryRefreshInterval"/>; file contents go through a local cache folder and a
/// changed file is uploaded when its last handle closes. A failed upload keeps the file in the recovery folder.
/// </summary>
internal sealed class S3FileSystem(
    IObjectStorage storage,
    S3Snapshot snapshot,
    string volumeLabel,
    string cacheRoot,
    long capacityBytes,
    JalsaLorFileSystemOptions options,
    CancellationToken stopping,
    string recoveryRoot) : FileSystemBase
{
    /// <summary>
    /// Storage prefix hidden at the root; nothing may be created or renamed to this name there.
    /// </summary>
    private const string InternalFolder = ".jalsalor";
    /// <summary>
    /// One OpenFile per node, shared by all handles on it; the last Close removes it and uploads
    /// any change.
    /// </summary>
    private readonly Dictionary<S3Node, OpenFile> _open = [];

    public override int GetVolumeInfo(out VolumeInfo volumeInfo)
    {
        // A negative capacity reports zero, and free space stays at zero when files exceed the
        // capacity.
        var total = (ulong)Math.Max(capacityBytes, 0);
        var used = snapshot.TotalFileBytes;
        volumeInfo = new VolumeInfo(total, total > used ? total - used : 0, volumeLabel);
        return STATUS_SUCCESS;
    }

    public override int Create(string fileName, bool isDirectory, out object? fileNode, out FileInfo fileInfo)
    {
        fileNode = null;
        fileInfo = default;
        var status = CheckTarget(fileName, null, out _);
        if (status < 0) return status;
        var node = snapshot.Add(fileName, isDirectory);
        try
        {
            // The object is written to the storage at once, empty, so it exists remotely before
            // any data arrives; if that fails, the snapshot entry is taken back.
            Wait(isDirectory ? storage.CreateDirectoryAsync(node.RemoteKey, stopping) : storage.UploadAsync(node.RemoteKey, Stream.Null, null, null, stopping));
        }
        catch (Exception)
        {
            snapshot.Remove(node);
            throw;
        }
        var file = OpenNode(node);
        // A new file gets an empty local copy, so Hydrate never downloads it.
        if (!isDirectory) file.CachePath = CreateEmpty(LocalPath(cacheRoot, node));
        fileNode = file;
        fileInfo = InfoOf(node);
        return STATUS_SUCCESS;
    }

    public override int Open(string fileName, out object? fileNode, out FileInfo fileInfo)
    {
        var node = Find(fileName);
        fileNode = node is null ? null : OpenNode(node);
        fileInfo = node is null ? default : InfoOf(node);
        return node is null ? STATUS_OBJECT_NAME_NOT_FOUND : STATUS_SUCCESS;
    }

    public override int Overwrite(object fileNode, out FileInfo fileInfo)
    {
        var file = (OpenFile)fileNode;
        // Truncation happens only locally; setting Changed makes the last Close upload the empty
        // content.
        file.CachePath = CreateEmpty(LocalPath(cacheRoot, file.Node));
        file.Changed = true;
        fileInfo = InfoOf(file.Node) with { FileSize = 0 };
        return STATUS_SUCCESS;
    }

    public override int Read(object fileNode, byte[] buffer, long offset, out int bytesTransferred)
    {
        // Each read opens the cached copy anew; FileShare.ReadWrite lets it coexist with write
        // handles.
        using var handle = File.OpenHandle(Hydrate((OpenFile)fileNode), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        bytesTransferred = RandomAccess.Read(handle, buffer, offset);
        // Zero bytes read means the offset is at or past the end of the cached copy.
        return bytesTransferred == 0 ? STATUS_END_OF_FILE : STATUS_SUCCESS;
    }

    public override int Write(object fileNode, byte[] buffer, long offset, out int bytesTransferred, out FileInfo fileInfo)
    {
        var file = (OpenFile)fileNode;
        using var handle = File.OpenHandle(Hydrate(file), FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        RandomAccess.Write(handle, buffer, offset);
        file.Changed = true;
        // RandomAccess.Write writes the whole buffer, so its full length is reported.
        bytesTransferred = buffer.Length;
        fileInfo = InfoOf(file.Node) with { FileSize = RandomAccess.GetLength(handle) };
        return STATUS_SUCCESS;
    }

    public override int ReadDirectory(object fileNode, out IReadOnlyList<(string FileName, FileInfo FileInfo)> entries)
    {
        var directory = ((OpenFile)fileNode).Node;
        Refresh(directory);
        entries = snapshot.GetChildren(directory).Select(child => (child.Name, InfoOf(child))).ToArray();
        return STATUS_SUCCESS;
    }

    public override int Rename(object fileNode, string fileName, string newFileName, bool replaceIfExists)
    {
        var node = ((OpenFile)fileNode).Node;
        // Moving a folder into its own subtree is refused, for example \A to \A\B.
        if (newFileName.StartsWith(node.WindowsPath + "\\", StringComparison.OrdinalIgnoreCase)) return STATUS_OBJECT_NAME_INVALID;
        var status = CheckTarget(newFileName, node, out var parent);
        S3Node? replaced = null;
        // Only a file may replace an existing file; a folder at the target, or a folder being
        // moved, stays a collision.
        if (status == STATUS_OBJECT_NAME_COLLISION && replaceIfExists && !node.IsDirectory
            && snapshot.TryGetNode(newFileName, out var existing) && !existing.IsDirectory)
        {
            replaced = existing;
            status = STATUS_SUCCESS;
        }
        if (status < 0) return status;
        // The storage move happens first, so the snapshot changes only if it succeeded.
        Wait(MoveAsync(node, RemotePath.Combine(parent!.RemoteKey, NameOf(newFileName))));
        if (replaced is not null) snapshot.Remove(replaced);
        snapshot.Rename(node, newFileName);
        return STATUS_SUCCESS;
    }

    public override int CanDelete(object fileNode, string fileName)
    {
        var node = ((OpenFile)fileNode).Node;
        // The folder is listed before the check, so children added remotely since the last refresh
        // block the delete.
        if (node.IsDirectory) Refresh(node);
        return node.IsDirectory && !snapshot.IsEmpty(node) ? STATUS_DIRECTORY_NOT_EMPTY : STATUS_SUCCESS;
    }

    public override void Cleanup(object fileNode, string fileName, uint flags)
    {
        var file = (OpenFile)fileNode;
        if ((flags & CleanupDelete) == 0) return;
        var node = file.Node;
        // Folders are deleted by their key in directory form.
        Wait(storage.DeleteAsync(node.IsDirectory ? RemotePath.NormalizeDirectory(node.RemoteKey) : node.RemoteKey, stopping));
        snapshot.Remove(node);
        // Clearing Changed stops the last Close from uploading the deleted file again.
        file.Changed = false;
        if (file.CachePath is not null) File.Delete(file.CachePath);
    }

    public override void Close(object fileNode)
    {
        var file = (OpenFile)fileNode;
        // Only the last handle's Close removes the entry and uploads.
        if (--file.OpenCount > 0) return;
        _open.Remove(file.Node);
        if (!file.Changed) return;
        try
        {
            Wait(UploadAsync(file.Node, file.CachePath!));
        }
        catch (Exception)
        {
            // A failed upload keeps the local copy in the recovery folder under the same relative
            // path, replacing any earlier copy; the error is not passed on.
            var recovery = LocalPath(recoveryRoot, file.Node);
            Directory.CreateDirectory(Path.GetDirectoryName(recovery)!);
            File.Move(file.CachePath!, recovery, true);
        }
    }

    /// <summary>Checks where a file may be created or renamed to: an existing folder, not the hidden internal folder, no other object of that name.</summary>
    private int CheckTarget(string fileName, S3Node? self, out S3Node? parent)
    {
        // The parent of \a\b is \a; for \a the separator is at 0, giving an empty path that Find
        // resolves to the root.
        parent = Find(fileName[..Math.Max(fileName.LastIndexOf('\\'), 0)]);
        if (parent is not { IsDirectory: true }) return STATUS_OBJECT_PATH_NOT_FOUND;
        Refresh(parent);
        if (parent == snapshot.Root && NameOf(fileName) == InternalFolder) return STATUS_ACCESS_DENIED;
        return snapshot.TryGetNode(fileName, out var existing) && existing != self ? STATUS_OBJECT_NAME_COLLISION : STATUS_SUCCESS;
    }

    /// <summary>Finds a node by its Windows path, loading or refreshing each folder on the way.</summary>
    private S3Node? Find(string fileName)
    {
        var node = snapshot.Root;
        foreach (var name in fileName.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!node.IsDirectory) return null;
            Refresh(node);
            // TryGetNode normalizes the path, so the doubled separator built at the root, as in
            // \\name, still resolves.
            if (!snapshot.TryGetNode(node.WindowsPath + "\\" + name, out node)) return null;
        }
        return node;
    }

    private void Refresh(S3Node directory)
    {
        // Blocks the file-system call on the listing; the snapshot itself also skips a folder
        // listed under a second ago.
        if (DateTimeOffset.UtcNow - directory.LastRefreshUtc >= options.DirectoryRefreshInterval)
            Wait(snapshot.RefreshDirectoryAsync(storage, directory, stopping));
    }

    private OpenFile OpenNode(S3Node node)
    {
        if (!_open.TryGetValue(node, out var file)) _open.Add(node, file = new OpenFile(node));
        file.OpenCount++;
        return file;
    }

    /// <summary>The cached copy of a file, fetched from the storage unless it has the object's modification time.</summary>
    private string Hydrate(OpenFile file)
    {
        if (file.CachePath is not null) return file.CachePath;
        var path = LocalPath(cacheRoot, file.Node);
        // The cached copy counts as current only when its write time equals the object's
        // modification time; a missing file, or an object without a time, is downloaded.
        if (File.GetLastWriteTimeUtc(path) != file.Node.LastModified?.UtcDateTime) Wait(DownloadAsync(file.Node, path));
        return file.CachePath = path;
    }

    private async Task DownloadAsync(S3Node node, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var remote = await storage.OpenReadAsync(node.RemoteKey, stopping).ConfigureAwait(false))
        await using (var local = File.Create(path))
        {
            await remote.CopyToAsync(local, stopping).ConfigureAwait(false);
        }
        // Stamping the object's time is what lets the next Hydrate reuse this copy.
        if (node.LastModified is { } modified) File.SetLastWriteTimeUtc(path, modified.UtcDateTime);
    }

    private async Task UploadAsync(S3Node node, string path)
    {
        long size;
        await using (var content = File.OpenRead(path))
        {
            size = content.Length;
            await storage.UploadAsync(node.RemoteKey, content, null, null, stopping).ConfigureAwait(false);
        }
        // Size and time are taken from the local copy once the upload has succeeded.
        snapshot.UpdateFile(node, size, File.GetLastWriteTimeUtc(path));
    }

    /// <summary>Moves a file, or a folder with its whole tree, to a new key.</summary>
    private async Task MoveAsync(S3Node node, string newKey)
    {
        if (!node.IsDirectory)
        {
            await storage.MoveAsync(node.RemoteKey, newKey, stopping).ConfigureAwait(false);
            return;
        }
        // All pages are listed before anything moves, so the moves cannot change the listing being
        // read.
        var entries = new List<ObjectEntry>();
        string? continuationToken = null;
        do
        {
            var page = await storage.ListAsync(new ObjectListRequest(RemotePath.NormalizeDirectory(node.RemoteKey), continuationToken), stopping).ConfigureAwait(false);
            entries.AddRange(page.Entries);
            continuationToken = page.HasMore ? page.ContinuationToken : null;
        }
        while (continuationToken is not null);
        // The new folder is created before its contents; folders inside are recreated and files
        // moved one by one.
        await storage.CreateDirectoryAsync(newKey, stopping).ConfigureAwait(false);
        foreach (var entry in entries)
        {
            // Key relative to the old folder: old a/b, entry a/b/c/d.txt and new key x give
            // x/c/d.txt.
            var target = RemotePath.Combine(newKey, entry.Key[(node.RemoteKey.Length + 1)..]);
            await (entry.IsDirectory ? storage.CreateDirectoryAsync(target, stopping) : storage.MoveAsync(entry.Key, target, stopping)).ConfigureAwait(false);
        }
        await storage.DeleteDirectoryAsync(node.RemoteKey, stopping).ConfigureAwait(false);
    }

    private static string CreateEmpty(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Create(path).Dispose();
        return path;
    }

    /// <summary>
    /// Remote key a/b.txt maps to root\a\b.txt.
    /// </summary>
    private static string LocalPath(string root, S3Node node) => Path.Combine(root, node.RemoteKey.Replace('/', Path.DirectorySeparatorChar));

    private static string NameOf(string fileName) => fileName[(fileName.LastIndexOf('\\') + 1)..];

    private static FileInfo InfoOf(S3Node node) =>
        new(node.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal, node.Size, node.LastModified);

    /// <summary>
    /// Blocks the WinFsp callback thread until the storage call ends; exceptions come out
    /// unwrapped.
    /// </summary>
    private static void Wait(Task task) => task.GetAwaiter().GetResult();

    /// <summary>
    /// State shared by all handles on one node. CachePath stays null until the content is first
    /// read, written, truncated or created.
    /// </summary>
    private sealed class OpenFile(S3Node node)
    {
        public S3Node Node { get; } = node;
        public int OpenCount { get; set; }
        public string? CachePath { get; set; }
        public bool Changed { get; set; }
    }
}
