/*
 * Manages the album side of the main view model. It loads albums from a repository into card
 * objects, tracks the selected album and its members, and keeps thumbnails, covers, source labels
 * and command availability in step with the current connections. InitializeAlbums has to run
 * first, because it chooses or builds the repository and creates the commands that later setters
 * notify. Selecting an album rebuilds the member list and starts a cancellable thumbnail pass, and
 * RefreshAlbumSources relabels members and restarts that pass. Rename, delete, member removal,
 * link cleanup and reference relocation each save through the repository and then rebuild every
 * card with LoadAlbumsAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using JalsaLor.Client.Core.Albums;
using JalsaLor.Client.Core.Albums.Sync;
using JalsaLor.Client.Core.Media;
using JalsaLor.Client.Core.Workspace;
using JalsaLor.Desktop.Services;
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;
using JalsaLor.FileSystem;

namespace JalsaLor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The active album store, either supplied by the caller or the synced wrapper built in
    /// InitializeAlbums. Album operations reach it with null-forgiving access, so InitializeAlbums
    /// must have run before any of them.
    /// </summary>
    private IAlbumRepository? _albumRepository;
    /// <summary>
    /// Set only when no repository is supplied. It is the JSON file store that the synced
    /// repository wraps.
    /// </summary>
    private JsonAlbumRepository? _localAlbumRepository;
    private AlbumCard? _selectedAlbum;
    private AlbumMember? _selectedAlbumMember;
    /// <summary>
    /// Token source for the current thumbnail pass. It is cancelled, disposed and replaced on each
    /// album selection or source refresh, so an older pass stops before it writes into a newer
    /// member list.
    /// </summary>
    private CancellationTokenSource? _albumThumbnailCancellation;
    private Task? _albumSyncTask;
    private bool _albumManualRefresh;
    private readonly IConnectionRepository _connections;
    private readonly ISecretStore _secrets;
    private readonly IStorageSessionProvider _sessions;
    private readonly IFileDialogService _files;
    private readonly IUserDialogService _dialogs;
    private readonly IDesktopSettingsStore _settingsStore;
    private readonly IDriveMountManager _mounts;
    private readonly IFileExplorer _explorer;
    private readonly ILogger<MainViewModel> _logger;
    private readonly JalsaLorFileSystemOptions _fileSystemOptions;
    private readonly IWindowsStartupService _windowsStartup;
    private readonly IJalmeTorCloudConnector? _cloudConnector;
    private StorageConnection? _selectedConnection;
    private JalsaLor.Domain.Storage.ObjectEntry? _selectedObject;
    private bool _autoConnect;
    private string? _continuationToken;
    private bool _startWithWindows;
    private bool _isBusy;
    private Guid? _editingConnectionId;
    private int _selectedTabIndex;
    private int _connectionSetupPage;
    private JalsaLor.Domain.Storage.ObjectEntry? _copiedObject;
    private Guid? _copiedFromConnectionId;
    private bool _isCardView;
    private JalsaLor.Domain.Storage.ObjectEntry? _selectedMediaObject;
    private bool _isManagedCloudConnecting;
    private CancellationTokenSource? _managedCloudCancellation;
    private bool _isDemoMode;
    private bool _isManagedCloudError;
    private Uri? _managedCloudVerificationUri;
    private bool _isAlbumContentsOpen;
    /// <summary>
    /// Id of the album waiting for media picked in the workspace. A non-null value means pick mode
    /// is on, and IsPickingAlbumMedia and PendingAlbumText are derived from it.
    /// </summary>
    private Guid? _pendingAlbumId;
    private bool _isYandexConnectionForm;
    private LocalOriginalIndex? _localOriginals;
    private CancellationTokenSource? _desktopUpdateCancellation;
    private DesktopUpdateRelease? _desktopRelease;
    private bool _desktopUpdateBusy;
    private bool _desktopUpdateReady;
    private bool _desktopUpdateError;
    private int _desktopUpdatePercent;
    private CancellationTokenSource? _listingCancellation;
    private CancellationTokenSource? _previewCancellation;
    private MediaRangeServer? _rangeServer;
    private int _listingVersion;
    private WorkspaceLocation? _workspaceLocation;
    private string? _previewPath;
    private string? _previewIdentity;
    private bool _isListing;
    private bool _isPreviewLoading;
    private bool _isDisksPage;
    private bool _isTransfersPage;
    private int _activeOperations;
    private bool _updatingWorkspace;
    private bool _isMediaOnlyFilter;
    private bool _updatingFileSelection;
    public AlbumCard? SelectedAlbum
    {
        get => _selectedAlbum;
        set
        {
            // On a real change, the member list is rebuilt from the album's items. Each member
            // gets its connection's name, or a placeholder label when that connection no longer
            // exists. A cached thumbnail is attached only if the connection exists and the file is
            // on disk. The first member is then selected, dependents are notified, and thumbnails
            // for the rest load on the new token.
            if (!SetProperty(ref _selectedAlbum, value)) return;
            // Clearing the selection closes the contents view and any preview, so no stale media
            // stays on screen.
            if (value == null) { IsAlbumContentsOpen = false; CloseMediaPreview(); }
            // The previous pass is cancelled before its source is disposed and replaced, so it
            // ends at its next cancellation check instead of running on.
            _albumThumbnailCancellation?.Cancel();
            _albumThumbnailCancellation?.Dispose();
            _albumThumbnailCancellation = new CancellationTokenSource();
            AlbumMembers.Clear();
            foreach (var item in value?.Album.Items ?? [])
            {
                var connectionName = Connections.FirstOrDefault(connection => connection.Id == item.ConnectionId)?.Name;
                var member = new AlbumMember(item, connectionName ?? "Подключение удалено");
                member.UpdateSource(connectionName);
                var thumbnailPath = GetThumbnailPath(item.ConnectionId, member.Entry);
                if (!member.IsConnectionMissing && File.Exists(thumbnailPath)) member.ThumbnailPath = thumbnailPath;
                AlbumMembers.Add(member);
            }
            SelectedAlbumMember = AlbumMembers.FirstOrDefault();
            OnPropertyChanged(nameof(HasAlbumMembers));
            OnPropertyChanged(nameof(HasNoAlbumMembers));
            OnPropertyChanged(nameof(VisibleAlbumMembers));
            OnPropertyChanged(nameof(AlbumPageTitle));
            // Search text is reset only while contents are already open, so the member filter does
            // not hide items of the newly chosen album.
            if (value != null && IsAlbumContentsOpen) AlbumSearchText = string.Empty;
            RenameAlbumCommand.NotifyCanExecuteChanged();
            DeleteAlbumCommand.NotifyCanExecuteChanged();
            // Not awaited. Per-member failures are logged inside the method and cancellation ends
            // its loop.
            _ = LoadAlbumThumbnailsAsync(_albumThumbnailCancellation.Token);
        }
    }

    public bool IsAlbumContentsOpen
    {
        get => _isAlbumContentsOpen;
        set
        {
            if (!SetProperty(ref _isAlbumContentsOpen, value)) return;
            OnPropertyChanged(nameof(AlbumPageTitle));
            // Opening or closing the contents changes which entry the preview uses, so the
            // workspace selection is recomputed.
            OnWorkspaceSelectionChanged();
        }
    }

    public string AlbumSearchText
    {
        get => _albumSearchText;
        set
        {
            // One search text filters both the album list and the member list, so both views are
            // notified.
            if (!SetProperty(ref _albumSearchText, value)) return;
            OnPropertyChanged(nameof(VisibleAlbums));
            OnPropertyChanged(nameof(VisibleAlbumMembers));
        }
    }

    /// <summary>
    /// Whitespace-only text counts as no filter and returns the live collection. Otherwise the
    /// result is an array snapshot of culture-aware, case-insensitive name matches. For example, "
    /// sea " trims to "sea" and matches "Seaside".
    /// </summary>
    public IEnumerable<AlbumCard> VisibleAlbums => AlbumSearchText.Trim() is { Length: > 0 } search
        ? Albums.Where(album => album.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToArray()
        : Albums;
    public IEnumerable<AlbumMember> VisibleAlbumMembers => AlbumSearchText.Trim() is { Length: > 0 } search
        ? AlbumMembers.Where(member => member.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToArray()
        : AlbumMembers;
    /// <summary>
    /// The album's name is shown only while its contents are open. Otherwise the generic heading is
    /// shown.
    /// </summary>
    public string AlbumPageTitle => IsAlbumContentsOpen && SelectedAlbum is { } album ? album.Name : "Альбомы";
    public bool IsPickingAlbumMedia => _pendingAlbumId is not null;
    /// <summary>
    /// Empty when pick mode is off, or when the pending album is no longer in Albums.
    /// </summary>
    public string PendingAlbumText => _pendingAlbumId is { } pendingId && Albums.FirstOrDefault(album => album.Id == pendingId) is { } pending
        ? $"Добавление в альбом «{pending.Name}»: выделите фото и видео и нажмите «Готово»"
        : string.Empty;

    public void ShowAllAlbums()
    {
        IsAlbumContentsOpen = false;
        CloseMediaPreview();
        OnPropertyChanged(nameof(AlbumPageTitle));
        OnPropertyChanged(nameof(VisibleAlbums));
        OnPropertyChanged(nameof(FolderTitle));
    }

    public void OpenSelectedAlbum()
    {
        // Without a selection this does nothing. The search is cleared before opening so every
        // member is visible, and then the first member is selected.
        if (SelectedAlbum is null) return;
        AlbumSearchText = string.Empty;
        IsAlbumContentsOpen = true;
        OnPropertyChanged(nameof(AlbumPageTitle));
        OnPropertyChanged(nameof(VisibleAlbumMembers));
        SelectedAlbumMember = AlbumMembers.FirstOrDefault();
        OnWorkspaceSelectionChanged();
    }

    public void BeginAddAlbumFiles()
    {
        if (SelectedAlbum?.Album is not { } album) return;
        _pendingAlbumId = album.Id;
        OnPropertyChanged(nameof(IsPickingAlbumMedia));
        OnPropertyChanged(nameof(PendingAlbumText));
        // The connection is chosen in order: the album's local connection, then the sync source
        // whose scope matches the album's storage scope, then the currently selected connection.
        var connectionId = album.LocalConnectionId
            ?? _albumSyncSources.FirstOrDefault(item => item.ScopeId == album.StorageScopeId)?.ConnectionId
            ?? SelectedConnection?.Id;
        CloseMediaPreview();
        ShowWorkspacePage(0);
        StatusMessage = $"Выберите фото и видео для альбома «{album.Name}» и нажмите «Готово»";
        // Navigation happens only when the target differs from the selected connection or the
        // listing is empty. The current connection keeps its prefix, and another connection starts
        // at its root.
        if (connectionId is { } id && (id != SelectedConnection?.Id || Objects.Count == 0))
            _ = NavigateWorkspaceAsync(id, id == SelectedConnection?.Id ? CurrentPrefix : string.Empty);
        AddToAlbumCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// This is async void and returns at once when pick mode is off. After the awaited add, it
    /// clears pick mode and switches to the albums page. It then reselects the pending album by id,
    /// keeping the current selection if that album vanished, and opens it.
    /// </summary>
    public async void FinishAlbumSelection()
    {
        if (_pendingAlbumId is not { } albumId) return;
        await RunAsync(AddFilesToAlbumAsync);
        _pendingAlbumId = null;
        OnPropertyChanged(nameof(IsPickingAlbumMedia));
        OnPropertyChanged(nameof(PendingAlbumText));
        ShowWorkspacePage(1);
        SelectedAlbum = Albums.FirstOrDefault(album => album.Id == albumId) ?? SelectedAlbum;
        OpenSelectedAlbum();
    }

    /// <summary>
    /// Replaces Albums with three generated albums of 12, 7 and 3 items, bound to the first
    /// connection or to Guid.Empty when there is none. Covers and member thumbnails point at the
    /// given image only when that file exists; otherwise they are null.
    /// </summary>
    internal void ShowDiagnosticAlbums(string? mediaPreviewPath)
    {
        var cover = !string.IsNullOrWhiteSpace(mediaPreviewPath) && File.Exists(mediaPreviewPath) ? mediaPreviewPath : null;
        var connectionId = Connections.FirstOrDefault()?.Id ?? Guid.Empty;
        var connectionIds = Connections.Select(connection => connection.Id).ToHashSet();
        Albums.Clear();
        foreach (var (name, count) in new[] { ("Отпуск на море", 12), ("Семья", 7), ("Проекты", 3) })
        {
            // Item dates fall index days before now, and index is zero-padded to two digits. For
            // example, index 3 gives "03" in both the key and the name.
            var items = Enumerable.Range(1, count).Select(index => new MediaReference(
                Guid.NewGuid(), connectionId, $"Photos/{name}/Кадр {index:00}.jpg", $"Кадр {index:00}.jpg",
                2_508_118, DateTimeOffset.Now.AddDays(-index), "diagnostic")).ToArray();
            var card = new AlbumCard(new MediaAlbum(Guid.NewGuid(), name, DateTimeOffset.Now.AddDays(-count), items) { LocalConnectionId = connectionId });
            card.StorageName = AlbumStorageName(card.Album);
            card.CoverPath = cover;
            card.RefreshSources(connectionIds);
            Albums.Add(card);
        }
        ShowWorkspacePage(1);
        ShowAllAlbums();
        // Selecting the first album builds AlbumMembers. Their thumbnails are overwritten
        // afterwards, because the setter only attaches thumbnails found in the cache.
        SelectedAlbum = Albums[0];
        foreach (var member in AlbumMembers)
            member.ThumbnailPath = cover;
        OnPropertyChanged(nameof(PreviewItems));
    }

    public AlbumMember? SelectedAlbumMember
    {
        get => _selectedAlbumMember;
        set
        {
            if (!SetProperty(ref _selectedAlbumMember, value)) return;
            OnWorkspaceSelectionChanged();
            // Null-conditional because this setter can run before InitializeAlbums has created the
            // command.
            RemoveFromAlbumCommand?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// On the albums page (index 1), the preview uses the selected member only while contents are
    /// open. On other pages it uses the selected workspace object.
    /// </summary>
    private JalsaLor.Domain.Storage.ObjectEntry? PreviewEntry => SelectedTabIndex == 1 ? (IsAlbumContentsOpen ? SelectedAlbumMember?.Entry : null) : SelectedObject;
    private Guid? PreviewConnectionId => SelectedTabIndex == 1 ? (IsAlbumContentsOpen ? SelectedAlbumMember?.Reference.ConnectionId : null) : SelectedConnection?.Id;
    public string AlbumCountText => $"{Albums.Count} альбомов";
    /// <summary>
    /// On the albums page, a preview source exists only for a member whose connection still exists.
    /// Other pages always report true.
    /// </summary>
    private bool HasPreviewSource => SelectedTabIndex == 1 ? SelectedAlbumMember is { IsConnectionMissing: false } : true;
    public AsyncRelayCommand CreateAlbumCommand { get; private set; }
    public AsyncRelayCommand RenameAlbumCommand { get; private set; }
    public AsyncRelayCommand DeleteAlbumCommand { get; private set; }
    public AsyncRelayCommand AddToAlbumCommand { get; private set; }
    public AsyncRelayCommand RemoveFromAlbumCommand { get; private set; }
    public AsyncRelayCommand DownloadPreviewCommand { get; private set; }

    public AsyncRelayCommand CleanupAlbumLinksCommand { get; private set; }
    /// <summary>
    /// Total missing references across all cards. It drives the cleanup text and the cleanup
    /// command.
    /// </summary>
    public int MissingAlbumLinkCount => Albums.Sum(album => album.MissingSourceCount);
    public bool HasMissingAlbumLinks => MissingAlbumLinkCount > 0;
    public string MissingAlbumLinksText => $"Ссылок на удалённые подключения: {MissingAlbumLinkCount}. Альбомов: {Albums.Count(album => album.HasMissingSources)}. Очистка сохранит оригиналы фото и видео.";
    public bool HasAlbums => Albums.Count > 0;
    public bool HasNoAlbums => !HasAlbums;
    public bool HasAlbumMembers => AlbumMembers.Count > 0;
    public bool HasNoAlbumMembers => !HasAlbumMembers;
    /// <summary>
    /// Uses a supplied repository as it is. Otherwise it builds a JSON store in the data directory
    /// and wraps it in a synced repository. That wrapper gets accessors for the sync and cloud
    /// sources, plus a session opener shown as busy. Its LocalChanged event requests
    /// synchronization. The album commands and collection handlers are then set up.
    /// </summary>
    private void InitializeAlbums(IAlbumRepository? repository)
    {
        if (repository != null)
        {
            _albumRepository = repository;
        }
        else
        {
            _localAlbumRepository = new JsonAlbumRepository(Path.Combine(_dataDirectory, "albums.json"));
            // The lambdas read the source fields at call time, so later changes to those lists
            // reach the repository without rebuilding it.
            var syncedRepository = new SyncedAlbumRepository(_localAlbumRepository, _dataDirectory, () => _albumSyncSources, (id, cancellationToken) => BusyAsync("Открываем хранилище для синхронизации альбома…", () => _sessions.OpenAsync(id, cancellationToken), cancellationToken: cancellationToken), () => _cloudAlbumSources);
            syncedRepository.LocalChanged += RequestAlbumSynchronization;
            _albumRepository = syncedRepository;
        }
        SynchronizeAlbumsCommand = new AsyncRelayCommand(SynchronizeAlbumsManuallyAsync);
        CreateAlbumCommand = new AsyncRelayCommand(RunCreateAlbum);
        RenameAlbumCommand = new AsyncRelayCommand(RunRenameSelectedAlbum, () => _selectedAlbum != null);
        DeleteAlbumCommand = new AsyncRelayCommand(RunDeleteSelectedAlbum, () => _selectedAlbum != null);
        // Adding is enabled only outside demo mode and cloud connecting, with an album selected
        // and at least one selected media file that is not a folder.
        AddToAlbumCommand = new AsyncRelayCommand(RunAddFilesToSelectedAlbum, () => !IsDemoMode && !_isManagedCloudConnecting && _selectedAlbum != null && SelectedFiles.Any(item => item.IsMedia && !item.IsFolder));
        RemoveFromAlbumCommand = new AsyncRelayCommand(RunRemoveSelectedAlbumMember, () => _selectedAlbumMember != null);
        // A null preview entry counts as a folder through the ?? true, which disables downloading.
        DownloadPreviewCommand = new AsyncRelayCommand(RunDownloadPreview, () => !IsDemoMode && !_isManagedCloudConnecting && !IsPreviewLoading && !(PreviewEntry?.IsFolder ?? true) && HasPreviewSource);
        CleanupAlbumLinksCommand = new AsyncRelayCommand(RunCleanupAlbumLinks, () => !IsDemoMode && !_isManagedCloudConnecting && Albums.Any(album => album.HasMissingSources));
        Albums.CollectionChanged += OnAlbumsCollectionChanged;
        Connections.CollectionChanged += OnConnectionsCollectionChanged;
        // Any change in file selection re-evaluates add availability and the preview choices.
        SelectedFiles.CollectionChanged += (_, _) => { AddToAlbumCommand.NotifyCanExecuteChanged(); NotifyPreviewChoices(); };
    }

    public async Task LoadAlbumsAsync()
    {
        if (_albumRepository == null) return;
        // Rebuilds every card from the repository, sorted by name with ordinal case-insensitive
        // comparison. The cover is the cached thumbnail of the first item whose connection exists,
        // but only when that file is on disk. The previous selection is restored by id, or the
        // first album is used. With no albums the selection becomes null, which closes the
        // contents view.
        var selectedId = SelectedAlbum?.Id;
        var albums = await _albumRepository.ListAsync();
        // Read before the cards are rebuilt and the selection is reassigned, because those steps
        // can change the open state.
        var wasOpen = IsAlbumContentsOpen;
        Albums.Clear();
        foreach (var album in albums.OrderBy(album => album.Name, StringComparer.OrdinalIgnoreCase))
        {
            var card = new AlbumCard(album);
            card.StorageName = AlbumStorageName(album);
            var cover = album.Items.FirstOrDefault(item => Connections.Any(connection => connection.Id == item.ConnectionId));
            if (cover != null && Connections.Any(connection => connection.Id == cover.ConnectionId))
            {
                var path = GetThumbnailPath(cover.ConnectionId, AlbumCard.Entry(cover));
                if (File.Exists(path)) card.CoverPath = path;
            }
            card.RefreshSources(Connections.Select(connection => connection.Id).ToHashSet());
            Albums.Add(card);
        }
        SelectedAlbum = Albums.FirstOrDefault(album => album.Id == selectedId) ?? Albums.FirstOrDefault();
        // Contents reopen only when the same album id is selected again, so a removed album does
        // not leave an empty contents view open.
        if (wasOpen && SelectedAlbum?.Id == selectedId) IsAlbumContentsOpen = true;
        // Pick mode is dropped when the pending album no longer exists after the reload.
        if (_pendingAlbumId is { } pendingId && Albums.All(album => album.Id != pendingId)) { _pendingAlbumId = null; OnPropertyChanged(nameof(IsPickingAlbumMedia)); OnPropertyChanged(nameof(PendingAlbumText)); }
    }

    private void NotifyMissingAlbumLinks()
    {
        OnPropertyChanged(nameof(MissingAlbumLinkCount));
        OnPropertyChanged(nameof(HasMissingAlbumLinks));
        OnPropertyChanged(nameof(MissingAlbumLinksText));
        CleanupAlbumLinksCommand?.NotifyCanExecuteChanged();
    }

    private void RefreshAlbumSources()
    {
        // Covers, storage names and missing flags are recomputed against the current connection
        // ids. The cover becomes the first existing cached thumbnail among items with live
        // connections, or null.
        var connectionIds = Connections.Select(connection => connection.Id).ToHashSet();
        // Captured before relabelling, so a change in the member's missing state can be detected
        // afterwards.
        var wasMissingSource = SelectedAlbumMember?.IsConnectionMissing;
        foreach (var album in Albums)
        {
            album.StorageName = AlbumStorageName(album.Album);
            album.RefreshSources(connectionIds);
            album.CoverPath = album.Album.Items.Where(item => connectionIds.Contains(item.ConnectionId)).Select(item => GetThumbnailPath(item.ConnectionId, AlbumCard.Entry(item))).FirstOrDefault(File.Exists);
        }
        foreach (var member in AlbumMembers)
            member.UpdateSource(Connections.FirstOrDefault(connection => connection.Id == member.Reference.ConnectionId)?.Name);
        _albumThumbnailCancellation?.Cancel();
        _albumThumbnailCancellation?.Dispose();
        _albumThumbnailCancellation = new CancellationTokenSource();
        // On the albums page, a member whose connection appeared or disappeared gets its preview
        // closed and its selection recomputed.
        if (SelectedTabIndex == 1 && wasMissingSource != SelectedAlbumMember?.IsConnectionMissing)
        {
            CloseMediaPreview();
            _previewIdentity = null;
            OnWorkspaceSelectionChanged();
        }
        _ = LoadAlbumThumbnailsAsync(_albumThumbnailCancellation.Token);
        // Preview-related commands and texts are re-evaluated because source availability may have
        // changed.
        NotifyMissingAlbumLinks();
        NotifyPreviewChoices();
        DownloadPreviewCommand?.NotifyCanExecuteChanged();
        OpenLargePreviewCommand?.NotifyCanExecuteChanged();
        OpenPreviewExternalCommand?.NotifyCanExecuteChanged();
        ShowPreviewInExplorerCommand?.NotifyCanExecuteChanged();
        RevealPreviewSourceCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PreviewSourceText));
    }


    private async Task CleanupAlbumLinksAsync()
    {
        var connectionIds = Connections.Select(connection => connection.Id).ToHashSet();
        // The plan is built from a fresh repository list. When it removes no references, only a
        // reload runs and no dialog appears.
        var plan = AlbumLinks.PlanMissingConnectionCleanup(await _albumRepository!.ListAsync(), connectionIds);
        if (plan.RemovedReferences == 0) {await LoadAlbumsAsync(); return;}
        // Declining the confirmation leaves the albums untouched and skips the reload.
        if (!_dialogs.Confirm($"Удалить ссылки на удалённые подключения: {plan.RemovedReferences}?\nАльбомов с такими ссылками: {plan.AffectedAlbums}. Опустевших альбомов будет удалено: {plan.RemovedAlbums}.\n\nОригиналы фото и видео останутся в S3. Ссылки действующих подключений и ранее созданные пустые альбомы сохранятся.", "Очистить недоступные ссылки")) return;
        var result = await _albumRepository!.RemoveMissingConnectionsAsync(connectionIds);
        await LoadAlbumsAsync();
        // The status message reports the repository's actual result, not the earlier plan.
        StatusMessage = $"Очистка альбомов: удалено ссылок {result.RemovedReferences}, опустевших альбомов {result.RemovedAlbums}. Оригиналы сохранены.";
    }

    private async Task RenameAlbumAsync()
    {
        var album = SelectedAlbum!.Album;
        // When different devices proposed different names, the prompt lists them, joined with " /
        // ", so the user can pick a shared one.
        var title = album.ConflictingNames.Count == 0 ? "Новое название альбома" : "Названия с разных устройств: " + string.Join(" / ", album.ConflictingNames) + ". Укажите общее название.";
        var name = _dialogs.Prompt(title, "Переименовать альбом", album.Name);
        // A blank or cancelled prompt aborts without saving.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The name is trimmed and conflicts are cleared. For example, "  Trip " is saved as "Trip"
        // with an empty conflict list.
        await _albumRepository!.SaveAsync(album with { Name = name.Trim(), ConflictingNames = [] });
        await LoadAlbumsAsync();
    }

    private async Task DeleteAlbumAsync()
    {
        var album = SelectedAlbum!.Album;
        if (!_dialogs.Confirm($"Удалить альбом «{album.Name}»? Оригиналы фото и видео останутся на своих местах.", "Удалить альбом")) return;
        // Only the album record is deleted. The confirmation states that the originals stay in
        // place.
        await _albumRepository!.DeleteAsync(album.Id);
        await LoadAlbumsAsync();
    }

    private async Task RemoveAlbumMemberAsync()
    {
        var album = SelectedAlbum!.Album;
        var referenceId = SelectedAlbumMember!.Reference.Id;
        // Saves the album with every item except the selected reference id. Other items keep their
        // order.
        await _albumRepository!.SaveAsync(album with { Items = album.Items.Where(item => item.Id != referenceId).ToArray() });
        await LoadAlbumsAsync();
    }
    private async Task LoadAlbumThumbnailsAsync(CancellationToken cancellationToken)
    {
        // Thumbnails are skipped entirely when this environment variable equals "1".
        if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC") == "1") return;
        var album = SelectedAlbum;
        if (album == null) return;
        // The limit is 26,214,400 bytes. Items with an unknown, zero or larger size are skipped.
        const long maxOriginalBytes = 25L * 1024 * 1024;
        // At most 24 members per pass are handled. Each must have a live connection, be an image,
        // lack a thumbnail and have a size within the limit.
        var pending = AlbumMembers.Where(member => !member.IsConnectionMissing && member.Entry.IsImage && member.ThumbnailPath == null && member.Reference.Size is > 0 and <= maxOriginalBytes).Take(24).ToArray();
        foreach (var member in pending)
        {
            try
            {
                var thumbnailPath = GetThumbnailPath(member.Reference.ConnectionId, member.Entry);
                if (!File.Exists(thumbnailPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(thumbnailPath)!);
                    cancellationToken.ThrowIfCancellationRequested();
                    await using var storage = (await _sessions.OpenAsync(member.Reference.ConnectionId, cancellationToken)).Storage;
                    await using var stream = await storage.OpenReadAsync(member.Reference.Key, cancellationToken);
                    // The original is streamed from storage, and the thumbnail is written on the
                    // thread pool so the UI thread is not blocked.
                    await Task.Run(() => CreateThumbnailAsync(stream, thumbnailPath!), cancellationToken);
                }
                // Checked after the possibly long download, so a thumbnail is not attached once
                // another album is selected. The file stays cached for later.
                if (SelectedAlbum?.Id != album.Id || cancellationToken.IsCancellationRequested) break;
                member.ThumbnailPath = thumbnailPath;
                // The first thumbnail that finishes becomes the cover only if the album had none.
                album.CoverPath ??= thumbnailPath;
                OnPropertyChanged(nameof(PreviewItems));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error) { OperationFailed(_logger, "Обложка альбома: " + error.Message, error); }
        }
    }

    private async Task DownloadPreviewAsync()
    {
        // Both an entry and a connection are required. Cancelling the save dialog ends the method
        // without downloading.
        if (PreviewEntry is not { } entry || PreviewConnectionId is not { } connectionId) return;
        var path = _files.SelectDownloadPath(entry.Name); if (path == null) return;
        await DownloadFileAsync(connectionId, entry, path);
        StatusMessage = $"Файл сохранён: {entry.Name}";
    }

    /// <summary>
    /// Rewrites stored references for a moved key, with the directory flag covering moves of a
    /// whole prefix, and then reloads the cards.
    /// </summary>
    private async Task UpdateAlbumReferencesAsync(Guid connectionId, string sourceKey, string destinationKey, bool directory) { await _albumRepository!.RelocateObjectReferencesAsync(connectionId, sourceKey, destinationKey, directory); await LoadAlbumsAsync(); }

    public string AlbumSyncStatus { get => _albumSyncStatus; private set => SetProperty(ref _albumSyncStatus, value); }
    public AsyncRelayCommand SynchronizeAlbumsCommand { get; private set; }
    private string AlbumStorageName(MediaAlbum album)
    {
        // Without a local connection, the label is the matching sync source's name or an on-device
        // label.
        if (album.LocalConnectionId is not { } localId) return _albumSyncSources.FirstOrDefault(item => item.ScopeId == album.StorageScopeId)?.Name ?? "На этом устройстве";
        // A missing local connection gets a deleted label. A connection that is not the managed
        // cloud kind gets its name plus an on-device suffix.
        var connection = Connections.FirstOrDefault(item => item.Id == localId); if (connection == null) return "Подключение удалено"; if (connection.Kind != StorageConnectionKind.JalmeTorCloud) return connection.Name + " · на устройстве";
        // A cloud album with no tracking or a version of 0 or less shows a pending-sync suffix.
        // Otherwise it shows just the connection name.
        var tracking = album.CloudTracking; return tracking == null || tracking.Version <= 0 ? connection.Name + " · ожидает синхронизации" : connection.Name;
    }
}
