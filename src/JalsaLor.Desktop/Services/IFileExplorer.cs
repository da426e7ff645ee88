/*
 * Contract for showing a path in the system file browser with that item selected.
 */
namespace JalsaLor.Desktop.Services;

public interface IFileExplorer
{
    Task ShowAndSelectAsync(string path);
}
