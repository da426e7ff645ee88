/*
 * Mount settings with defaults: cache and recovery folders under the user's local application
 * data, and a 30-second directory refresh interval.
 */
namespace JalsaLor.FileSystem;

public sealed class JalsaLorFileSystemOptions
{
    public string CacheRootDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaLor", "Cache");
    public string RecoveryRootDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaLor", "Recovery");
    public TimeSpan DirectoryRefreshInterval { get; set; } = TimeSpan.FromSeconds(30);
}
