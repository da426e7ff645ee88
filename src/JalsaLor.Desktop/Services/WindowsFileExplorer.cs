/*
 * Maps a storage key under a mount point to a Windows path and opens Explorer with an item
 * selected. GetMountedItemPath checks each '/'-separated segment and joins them under the full
 * mount point path. ShowAndSelectAsync runs the shell calls on a dedicated STA background thread,
 * sets up COM there, and completes its task with success or with a wrapping IOException.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace JalsaLor.Desktop.Services;

public sealed class WindowsFileExplorer : IFileExplorer
{
    [DllImport("ole32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CoInitializeEx(nint reserved, uint flags);

    [DllImport("ole32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void CoUninitialize();

    [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SHParseDisplayName(string name, nint bindContext, out nint item, uint attributes, out uint returnedAttributes);

    [DllImport("shell32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int SHOpenFolderAndSelectItems(nint item, uint count, nint children, uint flags);

    /// <summary>
    /// Spaces and Unicode are allowed; Windows traversal and names with trailing dots or spaces stay rejected.
    /// </summary>
    public static string GetMountedItemPath(string mountPoint, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mountPoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // Trailing slashes are removed first, so "photos/2020/" maps to a folder, while empty
        // segments from "a//b" or a leading slash fail the length check.
        string[] parts = key.TrimEnd('/').Split('/');
        // Each segment must be 1 to 255 characters, must not be "." or "..", must contain no
        // invalid file-name character, and must not end in a space or a dot.
        if (parts.Any(static part => part.Length is 0 or > 255
            || part is "." or ".."
            || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || part.EndsWith(' ') || part.EndsWith('.')))
        {
            throw new IOException("Имя этого объекта нельзя отобразить на диске Windows.");
        }
        // Example: mount "X:" and key "photos/a.jpg" give "X:\photos\a.jpg". Trailing backslashes
        // are trimmed and one is added back, so the mount point is always treated as a directory.
        return Path.Combine(Path.GetFullPath(mountPoint.TrimEnd('\\') + '\\'), Path.Combine(parts));
    }

    public Task ShowAndSelectAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Continuations run asynchronously, so awaiting code does not resume on the shell thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            bool initialized = false;
            nint item = 0;
            try
            {
                // Flag 2 requests the apartment-threaded model, matching the STA thread set below.
                Marshal.ThrowExceptionForHR(CoInitializeEx(0, 2));
                initialized = true;
                // The item ID list returned here belongs to this thread and is freed in the
                // finally block.
                Marshal.ThrowExceptionForHR(SHParseDisplayName(path, 0, out item, 0, out _));
                // With a count of 0 and no children, the parent folder opens with the parsed item
                // itself selected.
                Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(item, 0, 0, 0));
                completion.SetResult();
            }
            catch (Exception exception)
            {
                // Any failure, including COM setup, reaches the caller as an IOException that
                // wraps the original exception.
                completion.SetException(new IOException("Не удалось показать файл в Проводнике. Проверьте подключение диска и наличие оригинала.", exception));
            }
            finally
            {
                if (item != 0)
                {
                    Marshal.FreeCoTaskMem(item);
                }
                // CoUninitialize is called only after a successful CoInitializeEx, so the two stay
                // balanced.
                if (initialized)
                {
                    CoUninitialize();
                }
            }
        })
        {
            // A background thread does not keep the process alive if Explorer hangs.
            IsBackground = true,
            Name = "JalsaLor Explorer selection"
        };
        // The apartment state must be set before Start, and the shell calls need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
