/*
 * Checks for and reads the list of file paths in a drag-and-drop data object. A read that fails
 * with one of the exceptions in IsDataUnavailable counts as no files.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace JalsaLor.Desktop.Services;

/// <summary>
/// Reads Explorer HDROP through WPF's FileDrop seam.
/// </summary>
public static class ShellFileDrop
{
    public static bool HasFiles(IDataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);
        try
        {
            // autoConvert is off, so only the native file-drop format counts and no conversion
            // from other formats is attempted.
            return data.GetDataPresent(DataFormats.FileDrop, autoConvert: false);
        }
        catch (Exception exception) when (IsDataUnavailable(exception))
        {
            return false;
        }
    }

    public static bool TryRead(IDataObject data, out IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(data);
        paths = Array.Empty<string>();
        try
        {
            if (data.GetData(DataFormats.FileDrop, autoConvert: false) is not string[] values)
            {
                return false;
            }
            // Blank entries are dropped, and the result is true only when at least one path
            // remains.
            paths = values.Where(static path => !string.IsNullOrWhiteSpace(path)).ToArray();
            return paths.Count > 0;
        }
        catch (Exception exception) when (IsDataUnavailable(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// These exception types mean the data could not be read and map to false; any other exception
    /// propagates to the caller.
    /// </summary>
    private static bool IsDataUnavailable(Exception exception) => exception
        is ExternalException
        or IOException
        or InvalidOperationException
        or UnauthorizedAccessException
        or ArgumentException;
}
