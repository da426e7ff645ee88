/*
 * Keeps an in-memory, case-insensitive tree of a bucket, indexed by normalized Windows path, with
 * a running total of file bytes. LoadAsync lists only the root level, and deeper directories are
 * filled later by RefreshDirectoryAsync. That method diffs a fresh listing against a directory's
 * children and reports Added, Removed and Modified changes. Add, Remove, Rename and UpdateFile
 * change only the local tree and never call storage. Once loaded, the index and the children are
 * read and changed under one lock object, while a per-directory semaphore serializes refreshes
 * whose remote listing runs outside that lock.
 */
using JalsaLor.Domain.Storage;

namespace JalsaLor.FileSystem;

internal sealed class S3Snapshot
{
    private readonly object _gate = new();
    /// <summary>
    /// Flat index kept in step with the Children trees; it uses the same OrdinalIgnoreCase comparer
    /// so that a path lookup and a parent's child key agree.
    /// </summary>
    private readonly Dictionary<string, S3Node> _nodes = new(StringComparer.OrdinalIgnoreCase);

    private S3Snapshot()
    {
        // The root has an empty remote key and the Windows path "\\", so children of the root
        // build their paths without a doubled separator.
        Root = new S3Node("", "", "\\", true, 0, null, null);
        _nodes.Add(Root.WindowsPath, Root);
    }

    public S3Node Root { get; }

    /// <summary>
    /// Sum of all file sizes, with negative sizes counted as zero, adjusted on every add, removal
    /// and size change.
    /// </summary>
    public ulong TotalFileBytes { get; private set; }

    public bool TryGetNode(string windowsPath, out S3Node node)
    {
        lock (_gate)
        {
            // Normalizing first lets "a/b", "\\a\\b" and "a\\b\\" all hit the same key.
            return _nodes.TryGetValue(NormalizeWindowsPath(windowsPath), out node!);
        }
    }

    public S3Node[] GetChildren(S3Node directory)
    {
        lock (_gate)
        {
            // The copy lets callers enumerate after the lock is released while other threads
            // change the tree.
            return directory.Children.Values.ToArray();
        }
    }

    public bool IsEmpty(S3Node directory)
    {
        lock (_gate)
        {
            return directory.Children.Count == 0;
        }
    }

    public S3Node[] GetLoadedDirectories()
    {
        lock (_gate)
        {
            // Selects only directories whose LastRefreshUtc has left MinValue, meaning they were
            // listed at least once.
            return _nodes.Values
                .Where(node => node.IsDirectory && node.LastRefreshUtc != DateTimeOffset.MinValue)
                .ToArray();
        }
    }

    public S3Node Add(string windowsPath, bool isDirectory)
    {
        lock (_gate)
        {
            var normalized = NormalizeWindowsPath(windowsPath);
            // The check is case-insensitive, so adding "\\A.txt" fails when "\\a.txt" exists.
            if (_nodes.ContainsKey(normalized))
            {
                throw new IOException("Объект с таким именем уже существует.");
            }

            var separator = normalized.LastIndexOf('\\');
            // A normalized path always starts with '\\', so separator 0 means a top-level item
            // whose parent is the root; "\\a" gives "\\" and "\\a\\b" gives "\\a".
            var parentPath = separator <= 0 ? "\\" : normalized[..separator];
            if (!_nodes.TryGetValue(parentPath, out var parent) || !parent.IsDirectory)
            {
                throw new DirectoryNotFoundException("Родительская папка не найдена.");
            }

            var name = normalized[(separator + 1)..];
            if (!IsValidWindowsName(name))
            {
                throw new IOException("Недопустимое имя файла или папки.");
            }

            // The new node starts with size 0, so TotalFileBytes is left unchanged until
            // UpdateFile sets a real size.
            var remoteKey = RemotePath.Combine(parent.RemoteKey, name);
            var node = new S3Node(name, remoteKey, normalized, isDirectory, 0, DateTimeOffset.UtcNow, parent);
            parent.Children.Add(name, node);
            _nodes.Add(normalized, node);
            return node;
        }
    }

    public void Remove(S3Node node)
    {
        lock (_gate)
        {
            // Only leaves can be removed here; unlike RemoveTree, a directory must be emptied
            // first.
            if (node.Children.Count > 0)
            {
                throw new IOException("Папка не пуста.");
            }
            node.Parent?.Children.Remove(node.Name);
            _nodes.Remove(node.WindowsPath);
            if (!node.IsDirectory)
            {
                // The clamp matches how sizes were added, so a negative size never wraps around
                // when cast to ulong.
                TotalFileBytes -= (ulong)Math.Max(node.Size, 0);
            }
        }
    }

    public void Rename(S3Node node, string newWindowsPath)
    {
        lock (_gate)
        {
            var normalized = NormalizeWindowsPath(newWindowsPath);
            // ReferenceEquals allows a rename to its own path in another case, such as "\\a.txt"
            // to "\\A.TXT", which the case-insensitive index would otherwise treat as taken.
            if (_nodes.TryGetValue(normalized, out var existing) && !ReferenceEquals(existing, node))
            {
                throw new IOException("Объект с таким именем уже существует.");
            }

            var separator = normalized.LastIndexOf('\\');
            var parentPath = separator <= 0 ? "\\" : normalized[..separator];
            if (!_nodes.TryGetValue(parentPath, out var parent) || !parent.IsDirectory)
            {
                throw new DirectoryNotFoundException("Целевая папка не найдена.");
            }

            var name = normalized[(separator + 1)..];
            if (!IsValidWindowsName(name))
            {
                throw new IOException("Недопустимое имя файла или папки.");
            }

            // Old index entries for the whole subtree and the old child link are removed before
            // the new ones are added; otherwise a rename that only changes case would throw on a
            // duplicate key.
            RemoveIndex(node);
            node.Parent?.Children.Remove(node.Name);
            node.Parent = parent;
            node.Name = name;
            parent.Children.Add(name, node);
            // Recomputes the Windows path and remote key of every descendant and indexes them
            // again.
            UpdateTreePaths(node, normalized, RemotePath.Combine(parent.RemoteKey, name));
        }
    }

    public void UpdateFile(S3Node node, long size, DateTimeOffset modified)
    {
        lock (_gate)
        {
            // Subtracts the old size and adds the new one, so a file going from 100 to 250 bytes
            // raises the total by 150.
            TotalFileBytes -= (ulong)Math.Max(node.Size, 0);
            node.Size = size;
            node.LastModified = modified;
            TotalFileBytes += (ulong)Math.Max(size, 0);
        }
    }

    public static async Task<S3Snapshot> LoadAsync(IObjectStorage storage, Action<string>? diagnostics = null, CancellationToken cancellationToken = default)
    {
        var snapshot = new S3Snapshot();
        await snapshot.LoadDirectoryAsync(storage, snapshot.Root, diagnostics, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    public async Task<IReadOnlyList<S3SnapshotChange>> RefreshDirectoryAsync(
        IObjectStorage storage,
        S3Node directory,
        CancellationToken cancellationToken,
        bool force = false)
    {
        // The per-directory semaphore is awaited outside _gate because the listing awaits, and a
        // lock cannot span an await; concurrent callers queue here.
        await directory.RefreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                // While the caller waited, the directory may have been dropped from the index or
                // replaced by another node at that path; such a node yields no changes.
                if (!_nodes.TryGetValue(directory.WindowsPath, out var currentDirectory) || !ReferenceEquals(currentDirectory, directory))
                {
                    return [];
                }
                // Unless forced, a refresh within one second of the last one is skipped, so a
                // queued second caller usually returns nothing; a never-listed directory at
                // MinValue always passes.
                if (!force && DateTimeOffset.UtcNow - directory.LastRefreshUtc < TimeSpan.FromSeconds(1))
                {
                    return [];
                }
            }

            // Keyed case-insensitively, so if the listing returns names that differ only in case,
            // the later entry wins.
            var remoteEntries = new Dictionary<string, ObjectEntry>(StringComparer.OrdinalIgnoreCase);
            string? continuationToken = null;
            do
            {
                var page = await storage.ListAsync(new ObjectListRequest(directory.RemoteKey, continuationToken, 1000, true), cancellationToken).ConfigureAwait(false);
                foreach (var entry in page.Entries)
                {
                    // Uses the same filter as the initial load: internal keys and names that
                    // Windows cannot represent stay hidden.
                    if (IsInternal(entry.Key) || !IsValidWindowsName(entry.Name))
                    {
                        continue;
                    }
                    remoteEntries[entry.Name] = entry;
                }
                continuationToken = page.HasMore ? page.ContinuationToken : null;
            }
            while (continuationToken is not null);

            var changes = new List<S3SnapshotChange>();
            lock (_gate)
            {
                // Checked again because the tree may have changed during the unlocked listing.
                if (!_nodes.TryGetValue(directory.WindowsPath, out var listedDirectory) || !ReferenceEquals(listedDirectory, directory))
                {
                    return [];
                }
                // ToArray is needed because RemoveTree removes entries from Children inside this
                // loop.
                foreach (var current in directory.Children.Values.ToArray())
                {
                    // A child that is gone remotely, or whose file or directory kind flipped, is
                    // removed with its subtree; after a flip, its entry stays in remoteEntries, so
                    // the same path is reported Removed and then Added.
                    if (!remoteEntries.TryGetValue(current.Name, out var remote) || remote.IsDirectory != current.IsDirectory)
                    {
                        changes.Add(new S3SnapshotChange(current.WindowsPath, S3SnapshotChangeKind.Removed, current.IsDirectory));
                        RemoveTree(current);
                        continue;
                    }

                    // Only files are compared, by size and timestamp; directories are never
                    // reported as Modified.
                    if (!current.IsDirectory && (current.Size != remote.Size || current.LastModified != remote.LastModified))
                    {
                        TotalFileBytes -= (ulong)Math.Max(current.Size, 0);
                        current.Size = remote.Size;
                        current.LastModified = remote.LastModified;
                        TotalFileBytes += (ulong)Math.Max(current.Size, 0);
                        changes.Add(new S3SnapshotChange(current.WindowsPath, S3SnapshotChangeKind.Modified, false));
                    }
                    // Matched names are dropped so that only new entries remain for the next loop.
                    remoteEntries.Remove(current.Name);
                }

                foreach (var remote in remoteEntries.Values)
                {
                    // A root child becomes "\\x"; a child of "\\a" becomes "\\a\\x".
                    var path = directory.WindowsPath == "\\" ? "\\" + remote.Name : directory.WindowsPath + "\\" + remote.Name;
                    var node = new S3Node(remote.Name, remote.Key, path, remote.IsDirectory, remote.Size, remote.LastModified, directory);
                    directory.Children.Add(remote.Name, node);
                    _nodes.Add(path, node);
                    if (!remote.IsDirectory) TotalFileBytes += (ulong)Math.Max(remote.Size, 0);
                    changes.Add(new S3SnapshotChange(path, S3SnapshotChangeKind.Added, remote.IsDirectory));
                }

                // The timestamp marks the directory as loaded and starts the one-second throttle
                // window.
                directory.LastRefreshUtc = DateTimeOffset.UtcNow;
            }
            return changes;
        }
        finally
        {
            // Released in finally, so a cancelled or failed listing does not leave the directory
            // locked.
            directory.RefreshLock.Release();
        }
    }

    /// <summary>
    /// Runs without _gate and is called only from LoadAsync, before the snapshot is returned. It
    /// emits LIST_START, LIST_PAGE and LIST_DONE lines to diagnostics, and it skips a name already
    /// present, so the first listed entry wins.
    /// </summary>
    private async Task LoadDirectoryAsync(IObjectStorage storage, S3Node directory, Action<string>? diagnostics, CancellationToken cancellationToken)
    {
        diagnostics?.Invoke("LIST_START " + directory.RemoteKey);
        string? continuationToken = null;
        do
        {
            var page = await storage.ListAsync(new ObjectListRequest(directory.RemoteKey, continuationToken, 1000, true), cancellationToken).ConfigureAwait(false);
            diagnostics?.Invoke($"LIST_PAGE {directory.RemoteKey} COUNT={page.Entries.Count}");
            foreach (var entry in page.Entries)
            {
                if (IsInternal(entry.Key) || !IsValidWindowsName(entry.Name) || directory.Children.ContainsKey(entry.Name))
                {
                    continue;
                }

                var path = directory.WindowsPath == "\\" ? "\\" + entry.Name : directory.WindowsPath + "\\" + entry.Name;
                var node = new S3Node(entry.Name, entry.Key, path, entry.IsDirectory, entry.Size, entry.LastModified, directory);
                directory.Children.Add(entry.Name, node);
                _nodes.Add(path, node);
                if (!entry.IsDirectory)
                {
                    TotalFileBytes += (ulong)Math.Max(entry.Size, 0);
                }
            }
            continuationToken = page.HasMore ? page.ContinuationToken : null;
        }
        while (continuationToken is not null);
        directory.LastRefreshUtc = DateTimeOffset.UtcNow;
        diagnostics?.Invoke("LIST_DONE " + directory.RemoteKey);
    }

    /// <summary>
    /// Clears the subtree from the index only; Children links stay so UpdateTreePaths can walk
    /// them, and TotalFileBytes is untouched because the nodes stay in the tree.
    /// </summary>
    private void RemoveIndex(S3Node node)
    {
        _nodes.Remove(node.WindowsPath);
        foreach (var child in node.Children.Values)
        {
            RemoveIndex(child);
        }
    }

    /// <summary>
    /// Works depth first, so descendants are unlinked and their bytes subtracted before their
    /// parent.
    /// </summary>
    private void RemoveTree(S3Node node)
    {
        foreach (var child in node.Children.Values.ToArray())
        {
            RemoveTree(child);
        }
        node.Parent?.Children.Remove(node.Name);
        _nodes.Remove(node.WindowsPath);
        if (!node.IsDirectory)
        {
            TotalFileBytes -= (ulong)Math.Max(node.Size, 0);
        }
    }

    private void UpdateTreePaths(S3Node node, string windowsPath, string remoteKey)
    {
        node.WindowsPath = windowsPath;
        node.RemoteKey = remoteKey;
        // Add throws if the path is already indexed, which is why Rename calls RemoveIndex first.
        _nodes.Add(windowsPath, node);
        foreach (var child in node.Children.Values)
        {
            UpdateTreePaths(child, windowsPath + "\\" + child.Name, RemotePath.Combine(remoteKey, child.Name));
        }
    }

    /// <summary>
    /// Hides the reserved ".jalsalor" key and everything under it; the match is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool IsInternal(string key) =>
        key == ".jalsalor" ||
        key.StartsWith(".jalsalor/", StringComparison.Ordinal);

    /// <summary>
    /// Rejects names that Windows cannot hold: empty names, names over 255 characters, "." and
    /// "..", reserved characters, and a trailing space or dot, so "report." is hidden.
    /// </summary>
    private static bool IsValidWindowsName(string name)
    {
        var length = name.Length;
        return length > 0
            && length <= 255
            && name != "."
            && name != ".."
            && name.IndexOfAny(['<', '>', ':', '"', '/', '\\', '|', '?', '*']) < 0
            && !name.EndsWith(' ')
            && !name.EndsWith('.');
    }

    private static string NormalizeWindowsPath(string path)
    {
        // A null or empty path maps to the root.
        if (string.IsNullOrEmpty(path) || path == "\\")
        {
            return "\\";
        }
        // Outer backslashes are trimmed before slashes are converted, so "dir\\sub\\" becomes
        // "\\dir\\sub" and "a/b" becomes "\\a\\b".
        return "\\" + path.Trim('\\').Replace('/', '\\');
    }
}

internal enum S3SnapshotChangeKind
{
    Added,
    Removed,
    Modified
}

/// <summary>
/// One reported difference from RefreshDirectoryAsync, carrying the node's Windows path and whether
/// it is a directory.
/// </summary>
internal sealed record S3SnapshotChange(string WindowsPath, S3SnapshotChangeKind Kind, bool IsDirectory);
