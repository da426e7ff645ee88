/*
 * Handles folder navigation, paged listing, thumbnail generation and file uploads for the main
 * window's remote workspace. NavigateWorkspaceAsync sets the connection and prefix, then calls
 * LoadWorkspaceObjectsAsync. That method cancels any earlier listing, stamps the new one with a
 * version number and only applies a page if no newer listing has started. After a page is applied,
 * it starts LoadThumbnailsAsync without awaiting it, passing the same cancellation token, so the
 * next listing also stops thumbnail work. UploadFilesAsync sends files one at a time and reloads
 * the listing only if the user is still in the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using JalsaLor.Client.Core.Media;
using JalsaLor.Client.Core.Workspace;
using JalsaLor.Desktop.Services;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.ViewModels;

/// <summary>
/// Breadcrumb entry: the text shown for a path segment and the prefix to open when it is chosen.
/// </summary>
public sealed record BreadcrumbItem(string Label, string Prefix)
{
    /// <summary>
    /// The root crumb has an empty prefix, so it gets no trailing slash; every deeper crumb gets
    /// "/".
    /// </summary>
    public string Separator => Prefix.Length == 0 ? string.Empty : "/";
}

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds thumbnail files in the cache for each image and reports each one to the view as soon
    /// as it is ready. Per-image failures are logged and skipped, so one bad file does not stop the
    /// rest.
    /// </summary>
    private async Task LoadThumbnailsAsync(
        ObjectEntry[] images,
        Guid connectionId,
        CancellationToken cancellationToken)
    {
        if (images.Length == 0)
        {
            return;
        }

        try
        {
            // The semaphore keeps generation passes from running at the same time. If the wait is
            // cancelled, the semaphore was never taken, so the method returns before the
            // try/finally that releases it.
            await _thumbnailGeneration.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var thumbnailDirectory = Path.Combine(CacheDirectory, "Thumbnails");
        Directory.CreateDirectory(thumbnailDirectory);
        try
        {
            var opened = await _sessions.OpenAsync(connectionId, cancellationToken);
            await using (var storage = opened.Storage)
            {
                // Only images larger than 0 and at most 25 MiB (26,214,400 bytes) are decoded;
                // empty or larger objects keep no thumbnail.
                foreach (var image in images.Where(image => image.Size is > 0 and <= 25 * 1024 * 1024))
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var thumbnailPath = GetThumbnailPath(connectionId, image);
                        // A thumbnail already in the cache is reused without downloading the
                        // object again.
                        if (!File.Exists(thumbnailPath))
                        {
                            await using (var source = await storage.OpenReadAsync(image.Key, cancellationToken))
                            {
                                // Decoding runs on a thread-pool thread so the UI stays
                                // responsive. The source stream is disposed only after that work
                                // finishes.
                                await Task.Run(() => CreateThumbnailAsync(source, thumbnailPath), cancellationToken);
                            }
                        }

                        // If the user has switched connections or started a new listing in the
                        // meantime, the result is not pushed into the now-different view.
                        if (SelectedConnection?.Id != connectionId || cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        UpdateThumbnail(image.Key, thumbnailPath);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception exception)
                    {
                        OperationFailed(_logger, $"Миниатюра «{image.Name}» не создана: {exception.Message}", exception);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Открытие папки отменено пользователем.
        }
        catch (Exception exception)
        {
            OperationFailed(_logger, $"Не удалось создать миниатюры: {exception.Message}", exception);
        }
        finally
        {
            _thumbnailGeneration.Release();
        }
    }

    /// <summary>
    /// Does nothing when connectionId matches no known connection. With pushHistory false (as for
    /// back/forward moves), the location is not recorded again at this step.
    /// </summary>
    private async Task NavigateWorkspaceAsync(Guid connectionId, string prefix, bool pushHistory = true)
    {
        if (Connections.FirstOrDefault(item => item.Id == connectionId) is { } connection)
        {
            if (SelectedConnection?.Id != connectionId)
            {
                SelectedConnection = connection;
            }

            CurrentPrefix = RemotePath.Normalize(prefix);
            SearchText = string.Empty;
            if (pushHistory)
            {
                _history.Visit(new WorkspaceLocation(connectionId, CurrentPrefix));
            }

            try
            {
                // A cancellation here means a newer navigation replaced this one, so it is
                // swallowed. Other errors become a status message instead of propagating.
                await LoadWorkspaceObjectsAsync(null);
            }
            catch (OperationCanceledException)
            {
                // Последнее действие пользователя заменяет предыдущее загружаемое место.
            }
            catch (Exception exception)
            {
                StatusMessage = $"Не удалось открыть папку: {exception.Message}";
            }
            BackCommand.NotifyCanExecuteChanged();
            ForwardCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// A null continuationToken loads the first page and replaces the contents. A token appends the
    /// next page to what is already shown.
    /// </summary>
    private async Task LoadWorkspaceObjectsAsync(string? continuationToken)
    {
        if (SelectedConnection is not { } connection)
        {
            return;
        }

        // Cancels the previous listing and any thumbnail pass tied to its token before replacing
        // the source.
        _listingCancellation?.Cancel();
        _listingCancellation?.Dispose();
        _listingCancellation = new CancellationTokenSource();
        var cancellationToken = _listingCancellation.Token;
        // Stale-result guard. For example, if listing A gets version 5 and the user then opens B
        // (version 6), A's page arrives with 5 != 6 and is dropped.
        var version = ++_listingVersion;
        var prefix = CurrentPrefix;
        _workspaceLocation = new WorkspaceLocation(connection.Id, prefix);
        IsListing = true;
        StatusMessage = continuationToken is null ? "Загружаем список файлов…" : "Загружаем следующую страницу…";
        try
        {
            var opened = await _sessions.OpenAsync(connection.Id, cancellationToken);
            ObjectPage page;
            await using (var storage = opened.Storage)
            {
                page = await storage.ListAsync(new ObjectListRequest(prefix, continuationToken, ListPageSize, true), cancellationToken);
            }

            if (version != _listingVersion)
            {
                return;
            }

            // Internal video-preview objects are hidden from every collection.
            var entries = page.Entries.Where(item => !VideoPreviewCatalog.IsInternal(item.Key)).ToArray();
            var selectedKey = SelectedObject?.Key;
            // Set while the collections are being filled, so code that checks this flag can tell
            // bulk updates apart from user changes.
            _updatingWorkspace = true;
            try
            {
                if (continuationToken is null)
                {
                    Objects.Clear();
                    MediaObjects.Clear();
                    MediaFolders.Clear();
                }

                foreach (var item in entries)
                {
                    Objects.Add(item);
                    if (item.IsDirectory)
                    {
                        MediaFolders.Add(item);
                    }
                    else if (item.IsMedia)
                    {
                        MediaObjects.Add(item);
                    }
                }
            }
            finally
            {
                _updatingWorkspace = false;
            }

            // The token is kept only when the page says more entries remain, which controls
            // whether the status offers another page.
            _continuationToken = page.HasMore ? page.ContinuationToken : null;
            RebuildVisibleObjects();
            if (continuationToken is null)
            {
                // Selection is restored by key, because the old instances were cleared with the
                // collections.
                SelectedObject = Objects.FirstOrDefault(item => item.Key == selectedKey);
                SelectedMediaObject = MediaObjects.FirstOrDefault(item => item.Key == SelectedMediaObject?.Key);
                _history.Visit(_workspaceLocation);
                BackCommand.NotifyCanExecuteChanged();
                ForwardCommand.NotifyCanExecuteChanged();
            }

            NotifyPreviewChoices();
            OnPropertyChanged(nameof(MediaPositionText));
            StatusMessage = _continuationToken is null
                ? $"{FolderTitle}: {ObjectCountText}"
                : $"{FolderTitle}: {ObjectCountText}, в папке есть ещё — загрузите следующую страницу";
            // Not awaited. It shares this listing's token, so starting the next listing cancels
            // it.
            _ = LoadThumbnailsAsync(entries.Where(item => item.IsImage).ToArray(), connection.Id, cancellationToken);
        }
        finally
        {
            // Only the newest listing clears the busy flag. A stale one leaves it set while the
            // newer request is still running.
            if (version == _listingVersion)
            {
                IsListing = false;
            }

            OnPropertyChanged(nameof(HasNoObjects));
            NotifyCommands();
        }
    }

    private async Task UploadFilesAsync(IReadOnlyList<string> localPaths, bool mediaOnly)
    {
        // Missing paths are dropped and duplicates are removed case-insensitively. For example, 5
        // paths with one missing, one differing only by case and one non-media file give 3 paths,
        // 2 uploads and a skipped count of 1.
        var paths = localPaths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var uploadPaths = mediaOnly ? paths.Where(IsMediaFile).ToArray() : paths;
        var skippedCount = paths.Length - uploadPaths.Length;
        if (uploadPaths.Length == 0)
        {
            throw new InvalidOperationException(mediaOnly
                ? "Во вкладку «Медиа» можно перетаскивать только фотографии и видео."
                : "Не найдено файлов для загрузки.");
        }

        // Requires a selected connection. The connection and folder are captured here so that
        // navigating away mid-upload does not change the destination.
        var connectionId = SelectedConnection!.Id;
        var folder = CurrentPrefix;
        for (var index = 0; index < uploadPaths.Length; index++)
        {
            var path = uploadPaths[index];
            var fileName = Path.GetFileName(path);
            var transfer = new TransferItem(fileName, true, new FileInfo(path).Length);
            // Newest transfers appear at the top of the list.
            Transfers.Insert(0, transfer);
            var fileNumber = index + 1;
            // Progress<T> posts callbacks to the context it was created on, so the transfer and
            // status can be updated from here.
            var progress = new Progress<TransferProgress>(value =>
            {
                transfer.UpdateProgress(value);
                StatusMessage = $"Загружаем {fileNumber} из {uploadPaths.Length}: {transfer.Name} ({transfer.PercentDisplay})";
            });
            try
            {
                var opened = await _sessions.OpenAsync(connectionId, transfer.CancellationToken);
                await using (var storage = opened.Storage)
                {
                    // Opened with a 256 KiB buffer and asynchronous I/O for streaming large files.
                    await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, useAsync: true))
                    {
                        await storage.UploadAsync(
                            RemotePath.Combine(folder, fileName),
                            stream,
                            progress: progress,
                            cancellationToken: transfer.CancellationToken);
                        transfer.Complete();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                transfer.Fail("Отменено");
                // Rethrowing stops the remaining files; files uploaded before the failure stay
                // uploaded.
                throw;
            }
            catch (Exception)
            {
                transfer.Fail("Ошибка загрузки");
                throw;
            }
        }
        // Refresh only when the user is still viewing the folder that received the files.
        if (SelectedConnection?.Id == connectionId && CurrentPrefix == folder)
        {
            await LoadObjectsAsync(null);
        }

        StatusMessage = $"Загружено файлов: {uploadPaths.Length}" +
            (skippedCount > 0 ? $"; пропущено не-медиа: {skippedCount}" : string.Empty);
    }
}
