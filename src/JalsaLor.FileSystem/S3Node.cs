/*
 * Mutable tree node that holds one storage entry under both its remote key and its Windows path,
 * with case-insensitive children and a per-node lock for refreshes.
 */
namespace JalsaLor.FileSystem;

internal sealed class S3Node(string name, string remoteKey, string windowsPath, bool isDirectory, long size, DateTimeOffset? lastModified, S3Node? parent)
{
    public string Name { get; set; } = name;
    public string RemoteKey { get; set; } = remoteKey;
    public string WindowsPath { get; set; } = windowsPath;
    public bool IsDirectory { get; } = isDirectory;
    public long Size { get; set; } = size;
    public DateTimeOffset? LastModified { get; set; } = lastModified;
    public S3Node? Parent { get; set; } = parent;
    /// <summary>
    /// Directories start at MinValue, which marks them as never listed; files are stamped when the
    /// node is created.
    /// </summary>
    public DateTimeOffset LastRefreshUtc { get; set; } = isDirectory ? DateTimeOffset.MinValue : DateTimeOffset.UtcNow;
    public SortedDictionary<string, S3Node> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
    public SemaphoreSlim RefreshLock { get; } = new(1, 1);
}
