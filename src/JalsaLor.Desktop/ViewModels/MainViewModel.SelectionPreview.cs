/*
 * Creates folders in remote storage and loads previews for the selected media item, opening a
 * storage session per operation. Previews prefer a local copy recorded in a workstation index.
 * Otherwise videos stream through a local range server and other media are downloaded to a cache.
 * Each preview request cancels the previous one through a shared cancellation source, and results
 * are published only while the selection still matches, so overlapping requests cannot overwrite
 * newer state.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Forms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using JalsaLor.Client.Core.Media;
using JalsaLor.Desktop.Services;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private async Task CreateDirectoryAsync()
    {
        // A null result means the prompt was dismissed, so nothing is created.
        var name = _dialogs.Prompt("Введите имя новой папки", "Новая папка", "");
        if (name is null) return;
        ValidateObjectName(name);
        // The duplicate check ignores case under the current culture and covers only the objects
        // already listed, so "Photos" conflicts with "photos" here.
        if (Objects.Any(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException("Объект с таким именем уже существует в этой папке.");

        // Connection and prefix are captured before the awaits. After creation, the listing
        // reloads only if the user is still on the same connection and folder, so a stale reload
        // cannot replace another folder's view.
        var connectionId = SelectedConnection!.Id;
        var currentPrefix = CurrentPrefix;
        var key = RemotePath.Combine(currentPrefix, name);
        var session = await _sessions.OpenAsync(connectionId);
        await using var storage = session.Storage;
        await storage.CreateDirectoryAsync(key);
        StatusMessage = $"Папка «{name}» создана";
        if (SelectedConnection?.Id == connectionId && CurrentPrefix == currentPrefix)
            await LoadObjectsAsync();
    }
    private async Task LoadSelectionPreviewAsync(ObjectEntry? item)
    {
        // Cancelling the previous token tells an older, still-running request that it is stale.
        // Its publishing, error and finally branches then stay silent.
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = new CancellationTokenSource();
        var cancellationToken = _previewCancellation.Token;
        // State is reset before the early returns, so selecting a non-media item or nothing clears
        // the previous preview.
        PreviewPath = null;
        PreviewOrientation = null;
        PreviewError = string.Empty;
        IsPreviewLoading = false;
        NotifyPreviewProperties();
        if (item?.IsMedia != true || PreviewConnectionId is not { } connectionId) return;
        // On tab 1 the selection is an album member whose connection may have been removed. In
        // that case an explanatory error is shown instead of attempting a load.
        if (SelectedTabIndex == 1 && !Connections.Any(c => c.Id == connectionId))
        {
            PreviewError = "Подключение этого файла удалено. Уберите ссылку из альбома или очистите недоступные ссылки в разделе «Альбомы». Оригинал в S3 не удалён.";
            NotifyPreviewProperties();
            return;
        }
        IsPreviewLoading = true;
        var albumMember = SelectedTabIndex == 1 ? SelectedAlbumMember : null;
        try
        {
            string? previewPath;
            var diagnosticImagePath = Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_MEDIA_PREVIEW");
            // Diagnostic override: when JALSALOR_UI_DIAGNOSTIC is "1" and the second variable
            // names an existing file, that file is shown without contacting storage.
            if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC") == "1" && File.Exists(diagnosticImagePath))
            {
                previewPath = diagnosticImagePath;
            }
            else
            {
                if (albumMember is not null)
                {
                    var session = await _sessions.OpenAsync(connectionId, cancellationToken);
                    await using (var storage = session.Storage)
                    {
                        // Metadata is refreshed for album members. A missing object throws, and
                        // its message ends up in PreviewError.
                        var metadata = await storage.GetMetadataAsync(item.Key, cancellationToken)
                            ?? throw new FileNotFoundException("Оригинал недоступен. Проверьте его расположение и подключение хранилища.");
                        // After the await, the album selection or tab may have changed. This
                        // request then stops without touching the entry.
                        if (cancellationToken.IsCancellationRequested || SelectedAlbumMember?.Reference.Id != albumMember.Reference.Id || SelectedTabIndex != 1)
                            return;
                        albumMember.UpdateMetadata(metadata);
                        item = albumMember.Entry;
                        // The identity is recomputed because the album member's entry was just
                        // replaced with refreshed metadata.
                        _previewIdentity = PreviewIdentity(connectionId, item);
                        OnPropertyChanged(nameof(PreviewMetadata));
                        OnPropertyChanged(nameof(PreviewModified));
                        OnPropertyChanged(nameof(PreviewItems));
                    }
                }
                var connection = Connections.First(candidate => candidate.Id == connectionId);
                _localOriginals ??= new LocalOriginalIndex(Path.Combine(DataDirectory, "local-originals.json"));
                var workstationOriginal = await _localOriginals.FindAsync(connection, item, cancellationToken);
                // A local copy is used only if it still exists and its length equals the recorded
                // size. Any mismatch falls through to remote loading.
                if (workstationOriginal is not null
                    && File.Exists(workstationOriginal.Location)
                    && new FileInfo(workstationOriginal.Location).Length == workstationOriginal.Size)
                {
                    var originalPath = workstationOriginal.Location;
                    previewPath = originalPath;
                    if (item.IsVideo)
                    {
                        await using var localStream = File.OpenRead(originalPath);
                        // Orientation is read through a callback that seeks the local stream to
                        // each requested offset before reading.
                        PreviewOrientation = await Mp4Orientation.ReadAsync(localStream.Length, async (offset, destination, token) =>
                        {
                            localStream.Position = offset;
                            return await localStream.ReadAsync(destination, token);
                        }, cancellationToken);
                    }
                }
                else if (item.IsVideo)
                {
                    var session = await _sessions.OpenAsync(connectionId, cancellationToken);
                    await using var storage = session.Storage;
                    // Playback may resolve to a different entry than the selected item. That entry
                    // is what gets served and inspected.
                    var playback = await VideoPreviewCatalog.ResolveAsync(storage, item, cancellationToken);
                    // The range server is created once and reused. Registering returns the path
                    // the player opens.
                    _rangeServer ??= new MediaRangeServer(_sessions);
                    previewPath = _rangeServer.Register(connectionId, playback.Entry);
                    // The reader opens its own session through the factory, separate from the
                    // session disposed at the end of this block.
                    await using var reader = new RemoteRandomAccessReader(
                        async ct => (await _sessions.OpenAsync(connectionId, ct)).Storage,
                        playback.Entry.Key,
                        playback.Entry.Size,
                        false);
                    PreviewOrientation = await Mp4Orientation.ReadAsync(
                        reader.Size,
                        reader.ReadAtAsync,
                        cancellationToken);
                }
                else
                {
                    // Non-video media are downloaded into the MediaPreview cache folder, and the
                    // cached file path is shown.
                    previewPath = await CacheFileAsync(connectionId, item, Path.Combine(CacheDirectory, "MediaPreview"), cancellationToken);
                }
            }
            // A newer selection may have replaced this request, so re-check that the visible file still
            // belongs to this task before publishing.
            if (!cancellationToken.IsCancellationRequested && PreviewConnectionId == connectionId && PreviewEntry?.Key == item.Key)
            {
                PreviewPath = previewPath;
                // Outside tab 1, the selection is synced to the matching instance in MediaObjects
                // by ordinal key comparison. If none matches, the item itself is used.
                if (SelectedTabIndex != 1)
                    SelectedMediaObject = MediaObjects.FirstOrDefault(candidate => string.Equals(candidate.Key, item.Key, StringComparison.Ordinal)) ?? item;
            }
        }
        catch (OperationCanceledException) { /* A newer selection owns the preview state. */ }
        catch (Exception exception)
        {
            // Errors from a request that has since been superseded are dropped, so they cannot
            // appear against a newer selection.
            if (!cancellationToken.IsCancellationRequested)
                PreviewError = exception.Message;
        }
        finally
        {
            // A preview may outlast the selection that requested it. If an album selection made this task stale,
            // that newer task owns the loading indicator and must not be reset by this older task.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsPreviewLoading = false;
                NotifyPreviewProperties();
            }
        }
    }
}
