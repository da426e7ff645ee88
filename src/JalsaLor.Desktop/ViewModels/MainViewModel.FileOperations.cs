/*
 * Backs the file-browser part of the main window: view mode, media preview and its previous/next
 * navigation, cached PNG thumbnails, prefix navigation with breadcrumbs, and upload, download,
 * delete, copy/paste, rename and folder creation against remote object storage. Each storage
 * change opens a session, uses its Storage for the whole method, then reloads the listing through
 * LoadObjectsAsync. Folder copy and delete list every entry under a prefix page by page and act on
 * each entry, carrying video preview copies along. Copy only records an entry and its connection,
 * and paste reads both back later. RunAsync keeps a count of running operations behind IsBusy, and
 * the Can* predicates read that state to enable or disable commands.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using JalsaLor.Client.Core.Media;
using JalsaLor.Desktop.Services;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;
namespace JalsaLor.Desktop.ViewModels;
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private Task SetFileViewAsync(bool useCards)
    {
        IsCardView = useCards;
        StatusMessage = useCards ? "Режим отображения: карточки" : "Режим отображения: таблица";
        return Task.CompletedTask;
    }
    private Task OpenMediaAsync()
    {
        // With nothing selected this completes at once, so the command does nothing.
        return SelectedMediaObject is null ? Task.CompletedTask : OpenLargePreviewAsync(SelectedMediaObject);
    }
    private Task CloseMediaAsync() { CloseMediaPreview(); return Task.CompletedTask; }
    /// <summary>
    /// The flag and path are cleared before notifying, so the derived properties and the
    /// previous/next commands are re-read against the closed state.
    /// </summary>
    private void CloseMediaPreview()
    {
        IsMediaPreviewOpen = false;
        MediaPreviewPath = null;
        NotifyMediaPreviewState();
    }
    /// <summary>
    /// These values depend on preview state, so bindings are told explicitly to re-read them, and
    /// both navigation commands re-check CanMoveMedia.
    /// </summary>
    private void NotifyMediaPreviewState()
    {
        OnPropertyChanged(nameof(IsPhotoPreview));
        OnPropertyChanged(nameof(IsVideoPreview));
        OnPropertyChanged(nameof(MediaPreviewTitle));
        OnPropertyChanged(nameof(MediaPositionText));
        PreviousMediaCommand.NotifyCanExecuteChanged();
        NextMediaCommand.NotifyCanExecuteChanged();
    }
    private Task SetMediaNavigationAsync(bool showFolders)
    {
        IsMediaFolderNavigation = showFolders;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Tab index 1 steps through album members and any other tab steps through MediaObjects. Adding
    /// Count before the modulo keeps the index non-negative when stepping back: at index 0 of 5
    /// with offset -1, (0 - 1 + 5) % 5 = 4, the last item.
    /// </summary>
    private async Task MoveMediaAsync(int offset)
    {
        if (SelectedTabIndex == 1)
        {
            // With fewer than two members there is nowhere to move.
            if (SelectedAlbumMember is null || AlbumMembers.Count < 2) return;
            var albumIndex = AlbumMembers.IndexOf(SelectedAlbumMember);
            SelectedAlbumMember = AlbumMembers[(albumIndex + offset + AlbumMembers.Count) % AlbumMembers.Count];
            await OpenLargePreviewAsync(SelectedAlbumMember.Entry);
            return;
        }

        if (SelectedMediaObject is null || MediaObjects.Count < 2) return;
        var index = MediaObjects.IndexOf(SelectedMediaObject);
        // If the selected item is no longer in the list, counting starts from the first item, so
        // offset +1 opens the second.
        if (index < 0) index = 0;
        var nextIndex = (index + offset + MediaObjects.Count) % MediaObjects.Count;
        SelectedMediaObject = MediaObjects[nextIndex];
        // OpenMediaAsync reads the SelectedMediaObject just assigned.
        await OpenMediaAsync();
    }
    private async Task UploadMediaAsync()
    {
        var paths = _files.SelectMediaFilesToUpload();
        // An empty list means the picker was cancelled, and nothing is uploaded.
        if (paths.Count == 0) return;
        // The second argument is true here and false in UploadAsync.
        await UploadFilesAsync(paths, true);
    }
    /// <summary>
    /// Builds a throwaway entry from the file name alone, so media detection uses the same rule as
    /// ObjectEntry.IsMedia.
    /// </summary>
    private static bool IsMediaFile(string path) => new ObjectEntry(
        string.Empty,
        Path.GetFileName(path),
        false,
        0,
        null,
        null).IsMedia;
    /// <summary>
    /// Lower-case hex of the SHA-256 of the UTF-8 text: always 64 characters. The same input always
    /// yields the same name, and any slashes or other characters in the input become file-name-safe
    /// hex.
    /// </summary>
    private static string GetStableFileName(string value) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    /// <summary>
    /// The hash covers connection, key, size, ETag and last-modified ticks, so an object that
    /// changes in any of these gets a new cache file instead of a stale one. A null LastModified
    /// contributes an empty field. The v3 marker is part of the hash input, so changing it renames
    /// every cached thumbnail.
    /// </summary>
    private string GetThumbnailPath(Guid connectionId, ObjectEntry entry) => Path.Combine(
        CacheDirectory,
        "Thumbnails",
        GetStableFileName($"v3:{connectionId:N}:{entry.Key}:{entry.Size}:{entry.ETag}:{entry.LastModified?.UtcTicks}") + ".png");
    private static async Task CreateThumbnailAsync(Stream source, string thumbnailPath)
    {
        // The whole source is buffered so the decoder gets a seekable stream, and OnLoad decodes
        // the pixels before the buffer is disposed.
        await using var memory = new MemoryStream();
        await source.CopyToAsync(memory);
        memory.Position = 0;
        // Only the first frame is used, so a multi-frame image yields a thumbnail of its first
        // frame.
        BitmapSource frame = BitmapDecoder.Create(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        var longEdge = Math.Max(frame.PixelWidth, frame.PixelHeight);
        // A long edge above 420 pixels is scaled down to exactly 420 with the aspect ratio kept:
        // 4200x2800 gives scale 0.1 and 420x280. Smaller images keep their size.
        if (longEdge > 420)
        {
            var scale = 420d / longEdge;
            frame = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
        }
        // The path always lies under CacheDirectory\Thumbnails, so it has a parent folder to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(thumbnailPath)!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        // Encoding goes to a uniquely named temporary file that is then moved over the target, so
        // a reader never sees a half-written PNG and parallel writers cannot clash on the
        // temporary name.
        var temporaryPath = thumbnailPath + "." + Guid.NewGuid().ToString("N") + ".part";
        // If encoding or the move fails, the finally removes the leftover temporary file. After a
        // successful move it no longer exists and nothing is deleted.
        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                encoder.Save(output);
            File.Move(temporaryPath, thumbnailPath, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
    /// <summary>
    /// Only images are handled, and only with a connection selected. An existing cached thumbnail
    /// is reused, otherwise the local file is decoded on the thread pool. Either way the list items
    /// are then pointed at the thumbnail.
    /// </summary>
    private async Task EnsureThumbnailFromLocalFileAsync(ObjectEntry item, string localPath)
    {
        if (!item.IsImage || SelectedConnection is null) return;
        var thumbnailPath = GetThumbnailPath(SelectedConnection.Id, item);
        if (!File.Exists(thumbnailPath))
        {
            await using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            await Task.Run(() => CreateThumbnailAsync(source, thumbnailPath));
        }
        UpdateThumbnail(item.Key, thumbnailPath);
    }
    /// <summary>
    /// Entries are records, so a thumbnail change replaces the list item with a new instance.
    /// Selection is therefore captured by key first and rebuilt from the new items afterwards.
    /// </summary>
    private void UpdateThumbnail(string key, string thumbnailPath)
    {
        var selectedKeys = SelectedFiles.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        var selectedKey = SelectedObject?.Key;
        var file = Objects.FirstOrDefault(item => item.Key == key);
        // The entry is looked up in Objects first, then in MediaObjects. The updated copy is
        // written into whichever collections hold that key.
        var mediaItem = file ?? MediaObjects.FirstOrDefault(item => item.Key == key);
        if (mediaItem is null) return;
        var updated = mediaItem with { ThumbnailPath = thumbnailPath };
        // The flag stays set for the whole swap and reselection and is reset in finally even on
        // failure. OnWorkspaceSelectionChanged then runs once, with the final selection.
        _updatingFileSelection = true;
        try
        {
            if (file is not null)
            {
                var containerIndex = Objects.IndexOf(file);
                if (containerIndex >= 0) Objects[containerIndex] = updated;
            }
            var mediaContainer = MediaObjects.FirstOrDefault(item => item.Key == key);
            if (mediaContainer is not null)
            {
                // The selected media item is re-pointed to the new instance only when it is the
                // one being replaced.
                var preserveSelection = SelectedMediaObject?.Key == key;
                var mediaIndex = MediaObjects.IndexOf(mediaContainer);
                if (mediaIndex >= 0) MediaObjects[mediaIndex] = updated;
                if (preserveSelection) SelectedMediaObject = updated;
            }
            SelectedFiles.Clear();
            // SelectedFiles is refilled in Objects order from the saved keys, so keys no longer
            // listed simply drop out.
            foreach (var item in Objects.Where(item => selectedKeys.Contains(item.Key))) SelectedFiles.Add(item);
            FileSelectionRefreshRequested?.Invoke(this, EventArgs.Empty);
            // SelectedObject becomes null if its key is gone.
            SelectedObject = Objects.FirstOrDefault(item => item.Key == selectedKey);
        }
        finally { _updatingFileSelection = false; }
        OnWorkspaceSelectionChanged();
    }
    /// <summary>
    /// Reads SelectedObject and SelectedConnection without null checks, so both must be set. A
    /// folder is opened with a history entry, media in the large preview, and anything else
    /// externally.
    /// </summary>
    private async Task OpenSelectedAsync()
    {
        var item = SelectedObject;
        if (item.IsDirectory) await NavigateWorkspaceAsync(SelectedConnection.Id, item.Key, pushHistory: true);
        else if (item.IsMedia) await OpenLargePreviewAsync(item);
        else await OpenExternalAsync();
    }
    /// <summary>
    /// Drops the last segment of the normalized prefix: a/b/c becomes a/b, and a prefix with no
    /// slash becomes the root, the empty string.
    /// </summary>
    private async Task GoUpAsync()
    {
        var normalized = RemotePath.Normalize(CurrentPrefix);
        var separator = normalized.LastIndexOf('/');
        CurrentPrefix = separator < 0 ? string.Empty : normalized[..separator];
        await LoadObjectsAsync();
    }
    private async Task NavigateBreadcrumbAsync(BreadcrumbItem item)
    {
        // A crumb for the folder already shown causes no reload.
        if (string.Equals(CurrentPrefix, item.Prefix, StringComparison.Ordinal)) return;
        CurrentPrefix = item.Prefix;
        await LoadObjectsAsync();
    }
    /// <summary>
    /// The root crumb has an empty prefix, and each later crumb carries the running prefix. For a/b
    /// the crumbs are root, then a with prefix a, then b with prefix a/b. Empty segments from
    /// doubled slashes add no crumb.
    /// </summary>
    private void RebuildBreadcrumbs()
    {
        Breadcrumbs.Clear();
        Breadcrumbs.Add(new BreadcrumbItem("Облако", string.Empty));
        var current = string.Empty;
        foreach (var segment in RemotePath.Normalize(CurrentPrefix).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = RemotePath.Combine(current, segment);
            Breadcrumbs.Add(new BreadcrumbItem(segment, current));
        }
    }
    private async Task UploadAsync()
    {
        var paths = _files.SelectFilesToUpload();
        if (paths.Count == 0) return;
        await UploadFilesAsync(paths, false);
    }
    private async Task DownloadAsync()
    {
        var item = SelectedObject;
        var localPath = _files.SelectDownloadPath(item.Name);
        // Null means the save dialog was cancelled.
        if (localPath is null) return;
        await DownloadFileAsync(SelectedConnection.Id, item, localPath);
        StatusMessage = $"Файл сохранён: {localPath}";
    }
    private async Task DeleteObjectAsync()
    {
        var item = SelectedObject;
        // Nothing is removed unless the user confirms.
        if (!_dialogs.Confirm($"Удалить {(item.IsDirectory ? "папку" : "файл")} «{item.Name}» из S3? Это действие необратимо.", "Удаление объекта")) return;
        var session = await _sessions.OpenAsync(SelectedConnection.Id);
        // The storage handle is disposed when the method ends, after the reload.
        await using var storage = session.Storage;
        if (item.IsDirectory)
        {
            await DeleteDirectoryTreeAsync(storage, item.Key);
        }
        else
        {
            await storage.DeleteAsync(item.Key);
            // A deleted video also loses its entry in VideoPreviewCatalog.
            if (item.IsVideo) await VideoPreviewCatalog.DeleteAsync(storage, item.Key);
        }
        StatusMessage = $"«{item.Name}» удалён";
        await LoadObjectsAsync();
    }
    /// <summary>
    /// Only records the entry and its connection, with no storage call. NotifyCommands lets the
    /// paste command re-check CanPasteObject.
    /// </summary>
    private Task CopyObjectAsync()
    {
        _copiedObject = SelectedObject;
        _copiedFromConnectionId = SelectedConnection.Id;
        StatusMessage = $"«{_copiedObject.Name}» скопирован в буфер JalsaLor";
        NotifyCommands();
        return Task.CompletedTask;
    }
    private async Task PasteObjectAsync()
    {
        var source = _copiedObject;
        // Folders take no extension, so a dotted folder name is not split. For a file the copy
        // suffix goes between base name and extension, so photo.jpg keeps its .jpg.
        var extension = source.IsDirectory ? string.Empty : Path.GetExtension(source.Name);
        var baseName = source.IsDirectory ? source.Name : Path.GetFileNameWithoutExtension(source.Name);
        var defaultName = $"{baseName} — копия{extension}";
        var newName = _dialogs.Prompt("Введите имя копии", "Вставить", defaultName);
        // Null means the prompt was cancelled. A name that fails validation throws before any
        // storage call.
        if (newName is null) return; ValidateObjectName(newName);
        var destinationKey = RemotePath.Combine(CurrentPrefix, newName);
        // A case-insensitive check against the loaded listing comes first. A second check against
        // storage follows once a session is open.
        if (Objects.Any(item => string.Equals(item.Name, newName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");
        // A folder cannot be pasted into its own subtree. Both keys are compared in directory
        // form, so a destination under the source prefix is rejected.
        if (source.IsDirectory && RemotePath.NormalizeDirectory(destinationKey).StartsWith(RemotePath.NormalizeDirectory(source.Key), StringComparison.Ordinal))
            throw new InvalidOperationException("Нельзя вставить папку внутрь неё самой.");
        var session = await _sessions.OpenAsync(SelectedConnection.Id);
        await using var storage = session.Storage;
        // Folders are checked by their directory-form key and files by their plain key.
        if (await storage.ObjectExistsAsync(source.IsDirectory ? RemotePath.NormalizeDirectory(destinationKey) : destinationKey)) throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");
        if (source.IsDirectory) await CopyDirectoryTreeAsync(storage, source.Key, destinationKey);
        else
        {
            await storage.CopyAsync(source.Key, destinationKey);
            if (source.IsVideo) await VideoPreviewCatalog.CopyAsync(storage, source, destinationKey);
        }
        StatusMessage = $"Создана копия «{newName}»"; await LoadObjectsAsync();
    }
    /// <summary>
    /// Files are moved with MoveAsync. Folders are copied in full and then deleted, so a failure
    /// partway leaves the copy in place. Album references are updated before the listing reloads.
    /// </summary>
    private async Task RenameObjectAsync()
    {
        var item = SelectedObject;
        var newName = _dialogs.Prompt("Введите новое имя", "Переименовать", item.Name);
        // An unchanged name or a cancelled prompt ends the method without storage access.
        if (newName is null || string.Equals(newName, item.Name, StringComparison.Ordinal)) return; ValidateObjectName(newName);
        // The item itself is excluded, so a rename that only changes letter case passes this
        // check.
        if (Objects.Any(existing => existing != item && string.Equals(existing.Name, newName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");
        var destinationKey = RemotePath.Combine(CurrentPrefix, newName);
        var connectionId = SelectedConnection.Id;
        var session = await _sessions.OpenAsync(connectionId);
        await using var storage = session.Storage;
        if (await storage.ObjectExistsAsync(item.IsDirectory ? RemotePath.NormalizeDirectory(destinationKey) : destinationKey)) throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");
        if (item.IsDirectory)
        {
            await CopyDirectoryTreeAsync(storage, item.Key, destinationKey);
            await DeleteDirectoryTreeAsync(storage, item.Key);
        }
        else await storage.MoveAsync(item.Key, destinationKey);
        await UpdateAlbumReferencesAsync(connectionId, item.Key, destinationKey, item.IsDirectory);
        StatusMessage = $"«{item.Name}» переименован в «{newName}»"; await LoadObjectsAsync();
        // The video preview is moved last. If that fails, an IOException reports that the rename
        // and album updates already succeeded.
        if (item.IsVideo)
            try { await VideoPreviewCatalog.CopyAsync(storage, item, destinationKey); await VideoPreviewCatalog.DeleteAsync(storage, item.Key); }
            catch (Exception exception) { throw new IOException("Файл переименован, ссылки альбомов обновлены. Не удалось перенести служебную копию 720p.", exception); }
    }
    private async Task CreateFolderAsync()
    {
        var name = _dialogs.Prompt("Введите имя папки", "Создать папку");
        // Re-prompts at most three times while the name matches an entry in the listing. A name
        // that still collides after that is rejected by the check below.
        for (var attempt = 0; attempt < 3 && NewFolderNameAlreadyExists(name); attempt++)
            name = _dialogs.Prompt("Объект с таким именем уже существует. Введите другое имя", "Создать папку");
        if (name is null) return; ValidateObjectName(name);
        var session = await _sessions.OpenAsync(SelectedConnection.Id);
        await using var storage = session.Storage;
        if (NewFolderNameAlreadyExists(name)) throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");
        var destinationKey = RemotePath.Combine(CurrentPrefix, name);
        if (await storage.ObjectExistsAsync(RemotePath.NormalizeDirectory(destinationKey))) throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");
        await storage.CreateDirectoryAsync(destinationKey);
        StatusMessage = $"Папка «{name}» создана"; await LoadObjectsAsync();
    }
    /// <summary>
    /// Rejects blank names, ., .., .jalsalor and any name containing a forward or back slash.
    /// </summary>
    private static void ValidateObjectName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." or ".jalsalor" || name.IndexOfAny(['/', '\\']) >= 0)
            throw new InvalidOperationException("Имя не должно быть пустым или содержать / и \\.");
    }
    /// <summary>
    /// The name is trimmed before a case-insensitive comparison, so " Docs " matches an existing
    /// docs.
    /// </summary>
    private bool NewFolderNameAlreadyExists(string? name) =>
        name is not null && Objects.Any(item => string.Equals(item.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The target folder is created first. Each listed entry is then recreated under the
    /// destination by its path relative to the source prefix: with prefix a/, entry a/x/y.jpg and
    /// destination b, the copy goes to b/x/y.jpg.
    /// </summary>
    private static async Task CopyDirectoryTreeAsync(IObjectStorage storage, string sourcePath, string destinationPath)
    {
        var sourcePrefix = RemotePath.NormalizeDirectory(sourcePath);
        await storage.CreateDirectoryAsync(destinationPath);
        foreach (var entry in await ListDirectoryTreeAsync(storage, sourcePath))
        {
            // An entry outside the prefix falls back to its own name. An entry equal to the prefix
            // gives an empty relative path and is skipped, since it is the folder created above.
            var relativePath = entry.Key.StartsWith(sourcePrefix, StringComparison.Ordinal) ? entry.Key[sourcePrefix.Length..] : entry.Name;
            if (relativePath.Length == 0) continue;
            var destinationKey = RemotePath.Combine(destinationPath, relativePath);
            if (entry.IsDirectory) await storage.CreateDirectoryAsync(destinationKey);
            else
            {
                await storage.CopyAsync(entry.Key, destinationKey);
                if (entry.IsVideo) await VideoPreviewCatalog.CopyAsync(storage, entry, destinationKey);
            }
        }
    }

    /// <summary>
    /// Files go first, then subfolders from the longest key to the shortest, so a/b/c/ is removed
    /// before a/b/, and the folder itself last.
    /// </summary>
    private static async Task DeleteDirectoryTreeAsync(IObjectStorage storage, string directoryPath)
    {
        var entries = await ListDirectoryTreeAsync(storage, directoryPath);
        foreach (var entry in entries.Where(item => !item.IsDirectory))
        {
            await storage.DeleteAsync(entry.Key);
            if (entry.IsVideo) await VideoPreviewCatalog.DeleteAsync(storage, entry.Key);
        }
        foreach (var entry in entries.Where(item => item.IsDirectory).OrderByDescending(item => item.Key.Length))
            await storage.DeleteDirectoryAsync(entry.Key);
        await storage.DeleteDirectoryAsync(directoryPath);
    }
    /// <summary>
    /// Requests pages of 1000 and follows the continuation token until HasMore is false, so the
    /// whole listing is held in memory. CancellationToken.None means the listing cannot be
    /// cancelled.
    /// </summary>
    private static async Task<IReadOnlyList<ObjectEntry>> ListDirectoryTreeAsync(IObjectStorage storage, string directoryPath)
    {
        var result = new List<ObjectEntry>();
        string? continuationToken = null;
        do
        {
            var page = await storage.ListAsync(new ObjectListRequest(RemotePath.NormalizeDirectory(directoryPath), continuationToken, PageSize: 1000), CancellationToken.None);
            result.AddRange(page.Entries);
            continuationToken = page.HasMore ? page.ContinuationToken : null;
        } while (continuationToken is not null);
        return result;
    }

    private async Task SaveSettingsAsync()
    {
        // Settings are saved first, then applied to startup registration and to the running
        // file-system options' refresh interval.
        await _settingsStore.SaveAsync(new DesktopSettings { ListPageSize = ListPageSize, DirectoryRefreshSeconds = DirectoryRefreshSeconds, StartWithWindows = StartWithWindows });
        _windowsStartup.SetEnabled(StartWithWindows);
        _fileSystemOptions.DirectoryRefreshInterval = TimeSpan.FromSeconds(DirectoryRefreshSeconds);
        StatusMessage = "Настройки сохранены";
    }
    /// <summary>
    /// Deletes every file under the cache folder and all its subfolders, and leaves the folders
    /// themselves. Files that cannot be deleted are skipped. Each size is read before deleting and
    /// added only after success, so the totals count only freed files.
    /// </summary>
    private Task ClearCacheAsync()
    {
        var deleted = 0L;
        var files = 0;
        if (Directory.Exists(CacheDirectory))
            foreach (var file in Directory.EnumerateFiles(CacheDirectory, "*", SearchOption.AllDirectories))
                try { var length = new FileInfo(file).Length; File.Delete(file); deleted += length; files++; } catch (IOException) { } catch (UnauthorizedAccessException) { }
        RefreshCacheInfo();
        StatusMessage = $"Кэш очищен: файлов {files}, освобождено {FormatBytes(deleted)}";
        return Task.CompletedTask;
    }
    /// <summary>
    /// Makes bindings re-read the cache-usage and free-space text.
    /// </summary>
    private void RefreshCacheInfo()
    {
        OnPropertyChanged(nameof(CacheUsageText));
        OnPropertyChanged(nameof(LocalFreeSpaceText));
    }
    private string GetCacheUsageText()
    {
        // An error on one file skips that file. An error while enumerating ends the count with the
        // totals reached so far.
        long total = 0;
        var files = 0;
        try
        {
            if (Directory.Exists(CacheDirectory))
                foreach (var file in Directory.EnumerateFiles(CacheDirectory, "*", SearchOption.AllDirectories))
                    try { total += new FileInfo(file).Length; files++; } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return $"Кэш занимает {FormatBytes(total)}, файлов: {files}";
    }
    private string GetLocalFreeSpaceText()
    {
        try
        {
            // Reports the drive that holds DataDirectory. The trailing backslash is trimmed, so
            // C:\ is shown as C:.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DataDirectory))!);
            return $"Свободно на диске {drive.Name.TrimEnd('\\')}: {FormatBytes(drive.AvailableFreeSpace)}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "Свободное место на диске неизвестно";
        }
    }
    /// <summary>
    /// Reuses ObjectEntry.SizeDisplay, so sizes read the same here as in the file list.
    /// </summary>
    private static string FormatBytes(long bytes) => new ObjectEntry(string.Empty, string.Empty, false, bytes, null, null).SizeDisplay;
    private async Task MountDriveAsync()
    {
        // Only a cancellation caused by this 30-second timer becomes a TimeoutException. Any other
        // cancellation passes through unchanged.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        string driveLetter;
        try
        {
            driveLetter = await _mounts.MountAsync(SelectedConnection, timeout.Token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException("Подключение диска не завершилось за 30 секунд. Проверьте доступность S3 и повторите попытку.");
        }
        OnPropertyChanged(nameof(DriveStatus));
        OnPropertyChanged(nameof(MountedConnectionIds));
        OnPropertyChanged(nameof(MountStatusText));
        StatusMessage = "Диск " + driveLetter + " подключён с полным доступом";
        _dialogs.ShowInformation(
            "Диск " + driveLetter + " подключён. Его можно открыть в Проводнике.");
    }
    private async Task UnmountDriveAsync()
    {
        await _mounts.UnmountAsync(SelectedConnection.Id);
        OnPropertyChanged(nameof(DriveStatus));
        OnPropertyChanged(nameof(MountedConnectionIds));
        OnPropertyChanged(nameof(MountStatusText));
        StatusMessage = "Диск отключён";
    }
    private Task OpenDriveAsync()
    {
        // Fails with a message when the connection has no mount point. A backslash is appended so
        // Explorer opens the root of the mount.
        var mountPoint = _mounts.GetMountPoint(SelectedConnection.Id) ?? throw new InvalidOperationException("Сначала подключите диск.");
        Process.Start(new ProcessStartInfo("explorer.exe", mountPoint + "\\") { UseShellExecute = true });
        return Task.CompletedTask;
    }
    /// <summary>
    /// The counter allows overlapping operations: with two running and one done it is 1, so IsBusy
    /// stays true until the last one ends. Cancellation only sets a status. Other exceptions are
    /// logged, shown in a dialog and not rethrown. NotifyCommands runs at start and end so command
    /// guards re-check IsBusy.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _activeOperations++;
        IsBusy = true;
        NotifyCommands();
        try { await action(); }
        catch (OperationCanceledException) { StatusMessage = "Операция отменена"; }
        catch (Exception exception)
        {
            OperationFailed(_logger, exception.Message, exception);
            StatusMessage = "Операция завершилась ошибкой";
            _dialogs.ShowError(exception.Message);
        }
        finally { _activeOperations--; IsBusy = _activeOperations > 0; NotifyCommands(); }
    }
    /// <summary>
    /// Throws before touching the status if already cancelled. The earlier status is restored only
    /// if the message is still the one set here, so a status written by the action survives.
    /// </summary>
    private async Task<T> BusyAsync<T>(string message, Func<Task<T>> action, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var previous = StatusMessage;
        StatusMessage = message;
        try { return await action(); }
        finally { if (StatusMessage == message) StatusMessage = previous; }
    }

    private async Task RunForConnectionAsync(StorageConnection connection, Func<Task> action)
    {
        // The connection is looked up again by Id in the current list. If it has been removed, the
        // exception is thrown before RunAsync and is not handled there.
        SelectedConnection = Connections.FirstOrDefault(item => item.Id == connection.Id)
            ?? throw new InvalidOperationException("Подключение больше не существует.");
        await RunAsync(action);
    }
    
    /// <summary>
    /// Every file command needs a connection and no listing or other operation in progress.
    /// </summary>
    private bool HasConnection() => !IsBusy && !IsListing && SelectedConnection is not null;
    private bool HasFileSelection() => HasConnection() && SelectedObject is { IsDirectory: false };
    private bool HasObjectSelection() => HasConnection() && SelectedObject is not null;
    /// <summary>
    /// Paste needs the clipboard entry to come from the current connection, because paste copies
    /// within one storage session.
    /// </summary>
    private bool CanPasteObject() => HasConnection() && _copiedObject is not null && _copiedFromConnectionId == SelectedConnection!.Id;
    private bool CanSaveConnection() => !IsBusy
        && !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Region) && !string.IsNullOrWhiteSpace(Bucket)
        && !string.IsNullOrWhiteSpace(AccessKey) && (IsEditingConnection || SecretKey.Length > 0);
    private bool CanConnectManagedCloud() => !IsManagedCloudConnecting
        && !string.IsNullOrWhiteSpace(ManagedCloudApiUrl) && !string.IsNullOrWhiteSpace(ManagedCloudDeviceName);
    private bool CanEditConnection() => SelectedConnection is { } connection && CanEditConnection(connection);
    /// <summary>
    /// Only S3 connections that are not mounted can be edited.
    /// </summary>
    private bool CanEditConnection(StorageConnection connection) =>
        !IsBusy && connection.Kind == StorageConnectionKind.S3 && !_mounts.IsMounted(connection.Id);
    private bool CanMountDrive() => HasConnection() && !_mounts.IsMounted(SelectedConnection!.Id);
    private bool CanUnmountDrive() => SelectedConnection is { } connection && _mounts.IsMounted(connection.Id);
    private bool CanMountConnection(StorageConnection connection) => !IsBusy && !_mounts.IsMounted(connection.Id);
    private bool CanUnmountConnection(StorageConnection connection) => !IsBusy && _mounts.IsMounted(connection.Id);
    private bool CanUseConnection(StorageConnection connection) => !IsBusy;
    private bool CanOpenMedia() => SelectedMediaObject is not null;
    /// <summary>
    /// Uses the same tab split as MoveMediaAsync: album members on tab 1, media objects otherwise.
    /// </summary>
    private bool CanMoveMedia() => SelectedTabIndex == 1 ? AlbumMembers.Count > 1 : MediaObjects.Count > 1;
}
