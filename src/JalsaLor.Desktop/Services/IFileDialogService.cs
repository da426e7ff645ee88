/*
 * Abstracts the file pickers. The multi-file defaults fall back to the single-file picker and
 * return one path or an empty list.
 */
namespace JalsaLor.Desktop.Services;

public interface IFileDialogService
{
    string? SelectFileToUpload();
    IReadOnlyList<string> SelectFilesToUpload() => SelectFileToUpload() is { } file ? [file] : [];
    IReadOnlyList<string> SelectMediaFilesToUpload() => SelectFileToUpload() is { } file ? [file] : [];
    string? SelectDownloadPath(string suggestedName);
}
