/*
 * Implements the file-picker abstraction with modal WPF open and save dialogs. A cancelled dialog
 * gives null or an empty list.
 */
using Microsoft.Win32;

namespace JalsaLor.Desktop.Services;

public sealed class WpfFileDialogService : IFileDialogService
{
    public IReadOnlyList<string> SelectFilesToUpload()
    {
        var dialog = new OpenFileDialog { Title = "Выберите файлы для загрузки", CheckFileExists = true, Multiselect = true };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public string? SelectFileToUpload()
    {
        var dialog = new OpenFileDialog { Title = "Выберите файл для загрузки", CheckFileExists = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> SelectMediaFilesToUpload()
    {
        // The filter shows common photo and video extensions by default. "All files" is the second
        // choice, so the user can still pick any file.
        var dialog = new OpenFileDialog
        {
            Title = "Выберите фото и видео", CheckFileExists = true, Multiselect = true,
            Filter = "Фото и видео|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.tif;*.tiff;*.heic;*.avif;*.mp4;*.m4v;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.mpeg;*.mpg|Все файлы|*.*"
        };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public string? SelectDownloadPath(string suggestedName)
    {
        // OverwritePrompt makes the dialog ask before an existing file is chosen, so callers
        // receive a path the user agreed to replace.
        var dialog = new SaveFileDialog { Title = "Сохранить файл", FileName = suggestedName, OverwritePrompt = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
