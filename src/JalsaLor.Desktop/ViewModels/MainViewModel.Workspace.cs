/*
 * Drives the main window's file workspace. It wires the commands for history navigation, page
 * switching, previews and transfers, and keeps the filtered object list and the folder tree in
 * step with their source collections. It also copies remote objects to local disk so they can be
 * opened by the shell. Page commands go through ShowWorkspacePage, whose notifications rebuild the
 * visible list and re-evaluate the selection. A selection change computes an identity string for
 * the preview entry and starts a new preview load only when that identity differs from the last
 * one, and ResetWorkspaceSelection cancels listing and preview work and clears that identity. The
 * null-conditional command calls in the selection handler tolerate commands that have not been
 * created yet.
 */
using System.Collections.Specialized;
using System.Windows;
using JalsaLor.Desktop.Services;
using JalsaLor.Client.Core.Albums;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using JalsaLor.Client.Core.Albums.Sync;
using JalsaLor.Client.Core.Media;
using JalsaLor.Client.Core.Workspace;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Precompiled LoggerMessage delegates avoid parsing the template on each call; event ids 2001
    /// and 2002 keep the interface error apart from the auto-connect warning.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> OperationFailed =
        LoggerMessage.Define<string>(
            LogLevel.Error,
            new EventId(2001, nameof(OperationFailed)),
            "Операция интерфейса завершилась ошибкой: {Message}");

    private static readonly Action<ILogger, string, Exception?> AutoConnectFailed =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(2002, nameof(AutoConnectFailed)),
            "Автоподключение {ConnectionName} не выполнено");

    private IReadOnlyList<AlbumSyncSource> SyncSources()
    {
        return _albumSyncSources;
    }
    /// <summary>
    /// Only the session's storage is returned and the session object itself is not kept;
    /// ConfigureAwait(false) lets the continuation run off the calling context.
    /// </summary>
    private async Task<IObjectStorage> OpenSyncStorageAsync(Guid id, CancellationToken ct)
    {
        StorageSession session = await _sessions.OpenAsync(id, ct).ConfigureAwait(false);
        return session.Storage;
    }
    private IReadOnlyList<CloudAlbumSyncSource> CloudSyncSources()
    {
        return _cloudAlbumSources;
    }

    private Task RunCreateAlbum()
    {
        return RunAsync(CreateAlbumAsync);
    }
    private Task RunRenameSelectedAlbum()
    {
        return RunAsync(RenameAlbumAsync);
    }
    private bool CanRenameSelectedAlbum()
    {
        return SelectedAlbum is not null;
    }
    private Task RunDeleteSelectedAlbum()
    {
        return RunAsync(DeleteAlbumAsync);
    }
    private bool CanDeleteSelectedAlbum()
    {
        return SelectedAlbum is not null;
    }
    private Task RunAddFilesToSelectedAlbum()
    {
        return RunAsync(AddFilesToAlbumAsync);
    }
    /// <summary>
    /// Enabled when any of the multi-selected files is media or when the single selected object is
    /// media; with nothing selected both sides are false.
    /// </summary>
    private bool CanAddFilesToSelectedAlbum()
    {
        return SelectedFiles.Any(item => item.IsMedia) || (SelectedObject?.IsMedia ?? false);
    }
    private Task RunRemoveSelectedAlbumMember()
    {
        return RunAsync(RemoveAlbumMemberAsync);
    }
    private bool CanRemoveSelectedAlbumMember()
    {
        return SelectedAlbum is not null && SelectedAlbumMember is not null;
    }
    private Task RunDownloadPreview()
    {
        return RunAsync(DownloadPreviewAsync);
    }
    private Task RunCleanupAlbumLinks()
    {
        return RunAsync(CleanupAlbumLinksAsync);
    }
    /// <summary>
    /// Blocked while IsBusy is set, so a cleanup cannot start during another operation even if
    /// missing links exist.
    /// </summary>
    private bool CanCleanupAlbumLinks()
    {
        return !IsBusy && HasMissingAlbumLinks;
    }
    /// <summary>
    /// Album count feeds several derived properties, so each is raised again, and missing-link
    /// state is re-evaluated.
    /// </summary>
    private void OnAlbumsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAlbums));
        OnPropertyChanged(nameof(HasNoAlbums));
        OnPropertyChanged(nameof(AlbumCountText));
        OnPropertyChanged(nameof(VisibleAlbums));
        NotifyMissingAlbumLinks();
    }
    private void OnConnectionsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateAlbumSyncSources();
        RefreshAlbumSources();
    }
    private void OnPlayerAlbumsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        AddToAlbumCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// The album repository is disposed only when its runtime type implements IDisposable, and the
    /// local repository may be null; the cancellation source and signal are disposed
    /// unconditionally.
    /// </summary>
    private void DisposeAlbumResources(Task task)
    {
        (_albumRepository as IDisposable)?.Dispose();
        _localAlbumRepository?.Dispose();
        _albumSyncCancellation.Dispose();
        _albumSyncSignal.Dispose();
    }

    public bool HasTransfers => Transfers.Count > 0;

    private void InitializeWorkspace()
    {
        // Back and Forward enablement comes straight from the history's CanGoBack and
        // CanGoForward.
        BackCommand = new AsyncRelayCommand(() => TraverseHistoryAsync(false), () => _history.CanGoBack);
        ForwardCommand = new AsyncRelayCommand(() => TraverseHistoryAsync(true), () => _history.CanGoForward);
        TogglePreviewCommand = new AsyncRelayCommand(() =>
        {
            IsPreviewPaneOpen = !IsPreviewPaneOpen;
            return Task.CompletedTask;
        });
        ToggleMediaFilterCommand = new AsyncRelayCommand(() =>
        {
            IsMediaOnlyFilter = !IsMediaOnlyFilter;
            return Task.CompletedTask;
        });
        OpenLargePreviewCommand = new AsyncRelayCommand(() => RunAsync(() => OpenLargePreviewAsync(PreviewEntry!)), () => HasPreviewSource && PreviewEntry?.IsMedia == true);
        OpenExternalCommand = new AsyncRelayCommand(() => RunAsync(OpenExternalAsync), () => HasFileSelection());
        BrowseFolderCommand = new AsyncRelayCommand<FolderNode>(node => NavigateWorkspaceAsync(node.ConnectionId, node.Prefix), null, true);
        BrowseConnectionCommand = new AsyncRelayCommand<StorageConnection>(connection =>
        {
            // Browsing a connection switches to the files tab and opens the empty prefix, the
            // connection's root.
            ShowWorkspacePage(0);
            return NavigateWorkspaceAsync(connection.Id, string.Empty);
        }, null, true);
        CancelTransferCommand = new AsyncRelayCommand<TransferItem>(item =>
        {
            item.Cancel();
            return Task.CompletedTask;
        }, item => item.CanCancel, false);
        ShowFilesCommand = new AsyncRelayCommand(async () =>
        {
            ShowWorkspacePage(0);
            // A listing is only started when a connection is selected, nothing is listed yet and
            // no listing is running, so returning to the tab keeps the current folder.
            if (SelectedConnection is not null && Objects.Count == 0 && !IsListing)
                await NavigateWorkspaceAsync(SelectedConnection.Id, CurrentPrefix);
        });
        ShowDisksCommand = new AsyncRelayCommand(() =>
        {
            ShowWorkspacePage(0);
            IsDisksPage = true;
            NotifyWorkspacePages();
            return Task.CompletedTask;
        });
        ShowAlbumsCommand = new AsyncRelayCommand(async () =>
        {
            // The album view is reset to all albums and loaded before synchronization is
            // requested, so the sync request follows the load.
            ShowWorkspacePage(1);
            ShowAllAlbums();
            await LoadAlbumsAsync();
            RequestAlbumSynchronization();
        });
        ShowTransfersCommand = new AsyncRelayCommand(() =>
        {
            ShowWorkspacePage(0);
            IsTransfersPage = true;
            NotifyWorkspacePages();
            return Task.CompletedTask;
        });
        ShowSettingsPageCommand = new AsyncRelayCommand(() =>
        {
            ShowWorkspacePage(3);
            return Task.CompletedTask;
        });
        // Objects and MediaObjects changes are ignored while _updatingWorkspace is set, so batch
        // updates do not rebuild the view per item.
        Connections.CollectionChanged += (_, _) => RebuildFolderRoots();
        Objects.CollectionChanged += (_, _) => { if (!_updatingWorkspace) RebuildVisibleObjects(); };
        MediaObjects.CollectionChanged += (_, _) => { if (!_updatingWorkspace) NotifyPreviewChoices(); };
        Transfers.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTransfers));
    }

    /// <summary>
    /// Disks and transfers are flags layered on tab 0; every switch clears both, which is why the
    /// disks and transfers commands set their flag after calling this and notify again. The
    /// commands here use 0 for files, 1 for albums and 3 for settings.
    /// </summary>
    void ShowWorkspacePage(int index)
    {
        IsDisksPage = false;
        IsTransfersPage = false;
        SelectedTabIndex = index;
        NotifyWorkspacePages();
    }

    void NotifyWorkspacePages()
    {
        OnPropertyChanged(nameof(IsFilesPage));
        OnPropertyChanged(nameof(IsAlbumsPage));
        OnPropertyChanged(nameof(IsFileWorkspace));
        OnPropertyChanged(nameof(IsSettingsPage));
        OnPropertyChanged(nameof(FolderTitle));
        RebuildVisibleObjects();
        OnWorkspaceSelectionChanged();
    }

    /// <summary>
    /// Reconciles VisibleObjects in place instead of clearing it. Per position it keeps an equal
    /// item, moves an existing one, replaces an item with the same Key, or inserts, then trims the
    /// tail. Example: visible [A,B,C], filtered [B,C]: B moves to 0 giving [B,A,C], C moves to 1
    /// giving [B,C,A], and trimming removes A.
    /// </summary>
    void RebuildVisibleObjects()
    {
        var filtered = FilePresentation.Filter(Objects, SearchText, IsMediaOnlyFilter).ToArray();
        for (var index = 0; index < filtered.Length; index++)
        {
            if (index < VisibleObjects.Count && VisibleObjects[index] == filtered[index])
                continue;

            var existing = VisibleObjects.IndexOf(filtered[index]);
            if (existing >= 0)
                VisibleObjects.Move(existing, index);
            else if (index < VisibleObjects.Count && VisibleObjects[index].Key == filtered[index].Key)
                VisibleObjects[index] = filtered[index];
            else
                VisibleObjects.Insert(index, filtered[index]);
        }
        while (VisibleObjects.Count > filtered.Length)
            VisibleObjects.RemoveAt(VisibleObjects.Count - 1);
        OnPropertyChanged(nameof(ObjectCountText));
        OnPropertyChanged(nameof(HasObjects));
        OnPropertyChanged(nameof(HasNoObjects));
    }

    /// <summary>
    /// Existing roots are reused by connection id so loaded subtrees survive. ToDictionary requires
    /// at most one root per connection id and throws on a duplicate. New connections get an
    /// unloaded node named like "Photos  D:" when a drive letter exists.
    /// </summary>
    void RebuildFolderRoots()
    {
        OnPropertyChanged(nameof(FilteredConnections));
        var existingRoots = FolderRoots.ToDictionary(node => node.ConnectionId);
        FolderRoots.Clear();
        foreach (var connection in Connections)
        {
            FolderRoots.Add(existingRoots.GetValueOrDefault(connection.Id) ?? new FolderNode(
                connection.Id,
                connection.DriveLetter is { } letter ? $"{connection.Name}  {letter}:" : connection.Name,
                string.Empty,
                LoadFolderChildrenAsync,
                false));
        }
    }

    /// <summary>
    /// "s3" and "cloud" each keep one connection kind; any other value shows every connection.
    /// </summary>
    public IEnumerable<StorageConnection> FilteredConnections => _diskFilter switch
    {
        "s3" => Connections.Where(connection => connection.Kind == StorageConnectionKind.S3),
        "cloud" => Connections.Where(connection => connection.Kind == StorageConnectionKind.JalmeTorCloud),
        _ => Connections
    };

    public void SetDiskFilter(string filter)
    {
        _diskFilter = filter;
        OnPropertyChanged(nameof(FilteredConnections));
    }

    /// <summary>
    /// Lazy loader given to every FolderNode. IsLoading stops re-entry and HasLoaded stops repeat
    /// loads. On failure HasLoaded stays false, so a later expansion retries, and the error goes to
    /// StatusMessage.
    /// </summary>
    async Task LoadFolderChildrenAsync(FolderNode node)
    {
        if (node.IsLoading || node.HasLoaded) return;
        node.IsLoading = true;
        try
        {
            var session = await _sessions.OpenAsync(node.ConnectionId);
            await using var storage = session.Storage;
            string? token = null;
            var children = new List<FolderNode>();
            do
            {
                // Pages through the listing 200 entries at a time, keeping only directories whose
                // keys are not internal preview keys.
                var page = await storage.ListAsync(new ObjectListRequest(node.Prefix, token, 200, true));
                children.AddRange(page.Entries
                    .Where(item => item.IsDirectory && !VideoPreviewCatalog.IsInternal(item.Key))
                    .Select(item => new FolderNode(
                        node.ConnectionId,
                        item.Name,
                        item.Key,
                        LoadFolderChildrenAsync,
                        false)));
                // The loop ends when a page reports no more entries; a page with HasMore but a
                // null token also ends it.
                token = page.HasMore ? page.ContinuationToken : null;
            } while (token is not null);
            // Children are replaced only after every page has loaded, so a failure part-way leaves
            // the previous children in place.
            node.Children.Clear();
            foreach (var child in children.OrderBy(child => child.Name, StringComparer.OrdinalIgnoreCase))
                node.Children.Add(child);
            node.HasLoaded = true;
        }
        catch (Exception exception)
        {
            StatusMessage = $"Не удалось открыть дерево папок: {exception.Message}";
        }
        finally
        {
            node.IsLoading = false;
        }
    }

    private async Task TraverseHistoryAsync(bool forward)
    {
        var location = forward ? _history.GoForward() : _history.GoBack();
        // The location comes from the history itself, so false is passed where other callers rely
        // on NavigateWorkspaceAsync's default.
        if (location is not null) await NavigateWorkspaceAsync(location.ConnectionId, location.Prefix, false);
    }

    void ResetWorkspaceSelection()
    {
        // Cancels running listing and preview work and advances _listingVersion. Clearing
        // _previewIdentity makes the next selection change reload the preview even for the same
        // entry.
        _listingCancellation?.Cancel();
        _previewCancellation?.Cancel();
        _listingVersion++;
        _workspaceLocation = null;
        IsListing = false;
        _previewIdentity = null;
        PreviewPath = null;
        PreviewError = string.Empty;
        OnPropertyChanged(nameof(SelectedConnectionName));
        OnPropertyChanged(nameof(SelectedConnectionLetter));
        OnPropertyChanged(nameof(SelectedConnectionKind));
        OnPropertyChanged(nameof(MountStatusText));
        NotifyPreviewProperties();
        // While an album's contents are open on tab 1, the selection is re-evaluated at once.
        if (SelectedTabIndex == 1 && IsAlbumContentsOpen)
            OnWorkspaceSelectionChanged();
    }

    void OnWorkspaceSelectionChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(PreviewTitle));
        OnPropertyChanged(nameof(PreviewMetadata));
        OnPropertyChanged(nameof(PreviewModified));
        OpenLargePreviewCommand?.NotifyCanExecuteChanged();
        OpenExternalCommand?.NotifyCanExecuteChanged();
        // Notifications and command refreshes always run, but the preview load below is skipped
        // when the identity is unchanged. A null identity (no entry or no connection id) after a
        // non-null one starts a load with a null item.
        var item = PreviewEntry;
        var identity = item is not null && PreviewConnectionId is Guid connectionId
            ? PreviewIdentity(connectionId, item)
            : null;
        OnPropertyChanged(nameof(PreviewItems));
        OnPropertyChanged(nameof(PreviewPositionText));
        PreviousPreviewCommand?.NotifyCanExecuteChanged();
        NextPreviewCommand?.NotifyCanExecuteChanged();
        DownloadPreviewCommand?.NotifyCanExecuteChanged();
        OpenPreviewExternalCommand?.NotifyCanExecuteChanged();
        RevealPreviewSourceCommand?.NotifyCanExecuteChanged();
        ShowPreviewInExplorerCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PreviewSourceText));
        AddToAlbumCommand?.NotifyCanExecuteChanged();
        if (_previewIdentity == identity) return;
        _previewIdentity = identity;
        // The task is kept so OpenLargePreviewAsync can wait for the load of the current
        // selection.
        _selectionPreviewTask = LoadSelectionPreviewAsync(item);
    }

    /// <summary>
    /// A changed object under the same key gives a new identity through its ETag, size or ticks; a
    /// missing LastModified leaves an empty last segment, as in "id:a.jpg:e1:1024:".
    /// </summary>
    static string PreviewIdentity(Guid connectionId, ObjectEntry item) =>
        $"{connectionId}:{item.Key}:{item.ETag}:{item.Size}:{item.LastModified?.UtcTicks}";

    void NotifyPreviewProperties()
    {
        OnPropertyChanged(nameof(IsPreviewImage));
        OnPropertyChanged(nameof(IsPreviewVideo));
        OnPropertyChanged(nameof(PreviewVideoPath));
        OnPropertyChanged(nameof(IsPreviewPlaceholder));
        OnPropertyChanged(nameof(PreviewGlyph));
        OnPropertyChanged(nameof(PreviewOrientation));
    }

    private async Task OpenLargePreviewAsync(ObjectEntry item)
    {
        // Outside the albums tab the item also becomes the selected object. Awaiting the pending
        // preview makes MediaPreviewPath take the path loaded for the current selection.
        if (SelectedTabIndex != 1) SelectedObject = item;
        IsPreviewPaneOpen = true;
        IsMediaPreviewOpen = true;
        NotifyMediaPreviewState();
        await _selectionPreviewTask;
        MediaPreviewPath = PreviewPath;
    }

    private async Task OpenExternalAsync()
    {
        // Directories and an empty selection are ignored; UseShellExecute opens the cached file
        // with the shell's default handler.
        if (SelectedObject is null || SelectedObject.IsDirectory)
            return;
        var file = await CacheFileAsync(
            SelectedConnection!.Id,
            SelectedObject,
            Path.Combine(CacheDirectory, "OpenFiles"),
            CancellationToken.None);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    async Task<string> CacheFileAsync(
        Guid connectionId,
        ObjectEntry item,
        string directory,
        CancellationToken cancellationToken)
    {
        // A matching local original is used only if the file exists and its length equals the
        // recorded size. The index is created on first use at local-originals.json in
        // DataDirectory.
        var connection = Connections.FirstOrDefault(source => source.Id == connectionId);
        if (connection is not null)
        {
            _localOriginals ??= new LocalOriginalIndex(
                Path.Combine(DataDirectory, "local-originals.json"));
            var local = await _localOriginals.FindAsync(connection, item, cancellationToken);
            if (local is not null
                && File.Exists(local.Location)
                && new FileInfo(local.Location).Length == local.Size)
            {
                return local.Location;
            }
        }

        Directory.CreateDirectory(directory);
        // The cache name depends on connection, key, size, ETag and ticks, so a changed object
        // gets a new file. The extension is lowercased, for example ".JPG" becomes ".jpg".
        var identity = $"{connectionId:N}:{item.Key}:{item.Size}:{item.ETag}:{item.LastModified?.UtcTicks}";
        var path = Path.Combine(directory, GetStableFileName(identity) + item.Extension.ToLowerInvariant());
        // A cached file is reused only at the exact expected size; a 5 MB object with a 3 MB
        // cached file is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length == item.Size) return path;

        // Data goes to a uniquely named .part file opened with CreateNew. After the copy, the
        // length is checked against item.Size and cancellation is checked. Only then does the file
        // replace the final path, so a partial download never takes the cache name.
        var temporary = path + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".part";
        try
        {
            var session = await _sessions.OpenAsync(connectionId, cancellationToken);
            await using var storage = session.Storage;
            await using (var source = await storage.OpenReadAsync(item.Key, cancellationToken))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
                await source.CopyToAsync(target, cancellationToken);
            if (new FileInfo(temporary).Length != item.Size)
                throw new IOException("Файл получен не полностью. Повторите попытку.");
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
            return path;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only deletes
            // leftovers from a failed or cancelled download.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public AsyncRelayCommand PreviousPreviewCommand { get; private set; } = null!;
    public AsyncRelayCommand NextPreviewCommand { get; private set; } = null!;
    public AsyncRelayCommand OpenPreviewExternalCommand { get; private set; } = null!;
    public AsyncRelayCommand RevealPreviewSourceCommand { get; private set; } = null!;
    public AsyncRelayCommand ShowPreviewInExplorerCommand { get; private set; } = null!;

    private void InitializePreviewChoices()
    {
        // Previous and next move by -1 and +1 and are enabled only when more than one preview item
        // exists.
        PreviousPreviewCommand = new AsyncRelayCommand(ShowPreviousPreview, CanShowPreviousPreview);
        NextPreviewCommand = new AsyncRelayCommand(ShowNextPreview, CanShowNextPreview);
        OpenPreviewExternalCommand = new AsyncRelayCommand(RunOpenPreviewExternal,
            () => !IsPreviewLoading && HasPreviewSource && PreviewEntry is { IsDirectory: false } && PreviewConnectionId is not null);
        RevealPreviewSourceCommand = new AsyncRelayCommand(RevealPreviewSourceAsync, CanRevealPreviewSource);
        ShowPreviewInExplorerCommand = new AsyncRelayCommand(RunShowPreviewInExplorer, CanShowPreviewInExplorer);
    }

    private Task ShowPreviousPreview() => MovePreviewAsync(-1);

    private bool CanShowPreviousPreview() => PreviewItems.Count > 1;

    private Task ShowNextPreview() => MovePreviewAsync(1);

    private bool CanShowNextPreview() => PreviewItems.Count > 1;

    private Task RunShowPreviewInExplorer() => RunAsync(ShowPreviewInExplorerAsync);

    private bool CanRevealPreviewSource() =>
        PreviewEntry is not null && Connections.Any(item => item.Id == PreviewConnectionId);

    private async Task RevealPreviewSourceAsync()
    {
        var entry = PreviewEntry;
        if (entry is null || PreviewConnectionId is not Guid connectionId) return;
        // The parent prefix is everything before the last '/': "a/b/c.jpg" gives "a/b", and a key
        // without '/' gives the root prefix.
        var separator = entry.Key.LastIndexOf('/');
        var prefix = separator < 0 ? string.Empty : entry.Key[..separator];
        ShowWorkspacePage(0);
        await NavigateWorkspaceAsync(connectionId, prefix);
        // After navigation the entry is selected by key, or the selection becomes null if the
        // listing does not contain it.
        SelectedObject = Objects.FirstOrDefault(item => item.Key == entry.Key);
    }

    private bool CanShowPreviewInExplorer() =>
        PreviewEntry is not null && Connections.Any(item => item.Id == PreviewConnectionId);

    /// <summary>
    /// Same cache-and-open path as OpenExternalAsync, but for the preview entry and its own
    /// connection, run through RunAsync.
    /// </summary>
    private Task RunOpenPreviewExternal() => RunAsync(async () =>
    {
        var entry = PreviewEntry;
        if (entry is null || entry.IsDirectory || PreviewConnectionId is not Guid connectionId) return;
        var file = await CacheFileAsync(connectionId, entry, Path.Combine(CacheDirectory, "OpenFiles"), CancellationToken.None);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    });

    private sealed partial class UnmanagedDesktopUpdates : IDesktopUpdateService
    {
        /// <summary>
        /// Reports a non-managed installation and completes synchronously with no release.
        /// </summary>
        public bool IsManagedInstallation => false;

        public Task<DesktopUpdateRelease?> CheckAsync(CancellationToken cancellationToken) =>
            Task.FromResult<DesktopUpdateRelease?>(null);
    }
}
