/*
 * Adds media files to virtual albums and creates new albums, saving each album through the album
 * repository and then reloading the album list. An album is bound either to the sync scope that
 * _albumSyncSources maps to a connection or, when that connection has no scope, to the connection
 * id itself, and the same binding rule decides which albums accept files. A nested update service
 * refuses downloads and installs and only opens an installer download through the shell, and a
 * helper wraps a FileStream as an offset-based reader delegate.
 */
using JalsaLor.Client.Core.Albums;
using JalsaLor.Client.Core.Albums.Sync;
using JalsaLor.Desktop.Services;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JalsaLor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private sealed partial class UnmanagedDesktopUpdates : IDesktopUpdateService
    {
        /// <summary>
        /// Both download and scheduled install throw InvalidOperationException, so callers must
        /// expect failure here.
        /// </summary>
        public Task DownloadAsync(IProgress<int> progress, CancellationToken cancellationToken)
            => throw new InvalidOperationException("Установите сборку с обновлениями.");

        public void ScheduleInstallAndRestart()
            => throw new InvalidOperationException("Установите сборку с обновлениями.");

        /// <summary>
        /// UseShellExecute lets the operating system open the address with its default handler
        /// instead of starting it as an executable.
        /// </summary>
        public void OpenInstallerDownload()
            => Process.Start(new ProcessStartInfo("https://updates.example/downloads/jalsalor/windows/JalsaLor-Setup.exe")
            {
                UseShellExecute = true
            });
    }

    private async Task AddFilesToAlbumAsync()
    {
        if (SelectedConnection is null) return;
        // Multi-selection wins; with none, the single selected object is used, otherwise nothing,
        // and non-media entries are dropped next.
        var selection = SelectedFiles.Count > 0
            ? SelectedFiles.ToArray()
            : SelectedObject is not null ? new ObjectEntry[] { SelectedObject } : Array.Empty<ObjectEntry>();
        var media = selection.Where(item => item.IsMedia).ToArray();
        if (media.Length == 0) return;

        var scope = _albumSyncSources
            .FirstOrDefault(item => item.ConnectionId == SelectedConnection!.Id)?.ScopeId;
        // An album bound to a local connection matches only that connection; otherwise it matches
        // when it has no scope or the scope of the selected connection.
        var available = Albums.Where(item => item.Album.LocalConnectionId is { } localConnectionId
                ? localConnectionId == SelectedConnection!.Id
                : string.IsNullOrEmpty(item.Album.StorageScopeId) || item.Album.StorageScopeId == scope)
            .ToArray();
        var pendingAlbum = _pendingAlbumId is { } pending
            ? Albums.FirstOrDefault(item => item.Id == pending)?.Album
            : null;

        // A pending album skips the name dialog, so its binding must match the current connection
        // or the call aborts.
        if (pendingAlbum?.StorageScopeId is { Length: > 0 } albumScope && albumScope != scope)
            throw new InvalidOperationException("Выберите диск, к которому привязан альбом.");
        if (pendingAlbum?.LocalConnectionId is { } albumConnectionId && albumConnectionId != SelectedConnection.Id)
            throw new InvalidOperationException("Выберите диск, к которому привязан альбом.");

        var name = pendingAlbum?.Name
            ?? _dialogs.SelectAlbumName(available.Select(album => album.Name).ToArray());
        if (string.IsNullOrWhiteSpace(name)) return;

        var matches = available
            .Where(album => album.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Names compare trimmed and case-insensitively; ambiguity is only an error when no pending
        // album identifies the target.
        if (pendingAlbum is null && matches.Length > 1)
            throw new InvalidOperationException(
                "Найдено несколько альбомов с этим именем. Откройте нужный альбом и нажмите «Добавить файлы».");

        // Order of preference: pending album, the sole name match, then a new album bound like
        // CreateAlbumAsync binds one.
        var album = pendingAlbum
            ?? matches.FirstOrDefault()?.Album
            ?? new MediaAlbum(Guid.NewGuid(), name.Trim(), DateTimeOffset.UtcNow, Array.Empty<MediaReference>())
            {
                StorageScopeId = scope,
                LocalConnectionId = scope is null ? SelectedConnection.Id : null
            };

        var references = media.Select(item => new MediaReference(
            Guid.NewGuid(), SelectedConnection!.Id, item.Key, item.Name, item.Size, item.LastModified, item.ETag));
        // DistinctBy keeps the first occurrence, so an existing entry for the same connection and
        // key is kept and the new duplicate is dropped.
        var items = album.Items
            .Concat(references)
            .DistinctBy(item => (item.ConnectionId, item.Key))
            .ToArray();
        await _albumRepository.SaveAsync(album with { Items = items }, default);
        await LoadAlbumsAsync();
        // The count is new items only: 3 existing plus 2 picked, one already present, gives 4
        // items and reports 1.
        StatusMessage = $"Добавлено в альбом «{album.Name}»: {items.Length - album.Items.Count}";
    }

    private async Task CreateAlbumAsync()
    {
        var sourceId = _dialogs.SelectAlbumStorage(Connections.ToArray(), SelectedConnection?.Id);
        // A null choice cancels only when connections exist; with none, the album is created with
        // no scope and no connection.
        if (sourceId is null && Connections.Count > 0) return;

        var scope = _albumSyncSources.FirstOrDefault(item => item.ConnectionId == sourceId)?.ScopeId;
        var name = _dialogs.Prompt("Название виртуального альбома", "Создать альбом", "Новый альбом");
        if (string.IsNullOrWhiteSpace(name)) return;

        var album = new MediaAlbum(Guid.NewGuid(), name.Trim(), DateTimeOffset.UtcNow, Array.Empty<MediaReference>())
        {
            StorageScopeId = scope,
            LocalConnectionId = scope is null ? sourceId : null
        };
        await _albumRepository.SaveAsync(album, default);
        await LoadAlbumsAsync();
        // First throws if the reload did not return the saved album.
        SelectedAlbum = Albums.First(item => item.Id == album.Id);
        ShowWorkspacePage(1);
        OpenSelectedAlbum();
    }

    /// <summary>Offset-aware random-access reader over a local file.</summary>
    private static RandomAccessReader CreateReaderFor(FileStream file)
        => async (offset, buffer, ct) =>
        {
            // Each call seeks the shared stream to the offset before reading and returns the byte
            // count ReadAsync reports.
            file.Position = offset;
            return await file.ReadAsync(buffer, ct);
        };
}
