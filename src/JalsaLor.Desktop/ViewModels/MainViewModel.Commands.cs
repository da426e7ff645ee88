/*
 * Keeps albums in step with remote storage in the background, shuts the view model down, and wires
 * every command to its handler. UpdateAlbumSyncSources rebuilds the source lists from Connections
 * and wakes the loop. StartAlbumSynchronization starts AlbumSynchronizationLoopAsync once. The
 * loop syncs, reports status, may reload albums, then sleeps until a wake-up signal or 30 seconds
 * pass. Dispose cancels that loop and frees the album objects only after it ends. The selection
 * setters reset dependent state and call NotifyCommands so buttons re-check whether they can run.
 */
using System.Collections.ObjectModel;
using System.IO;
using JalsaLor.Client.Core.Albums.Sync;
using System.Windows;
using JalsaLor.Client.Core;
using JalsaLor.Client.Core.Albums;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Storage;
using JalsaLor.FileSystem;
using JalsaLor.Storage.S3;
using JalsaLor.Desktop.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.IO.Packaging;
using JalsaLor.Client.Core.Workspace;

namespace JalsaLor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public ObservableCollection<AlbumCard> Albums { get; } = [];
    public ObservableCollection<AlbumMember> AlbumMembers { get; } = [];
    public ObservableCollection<ObjectEntry> SelectedFiles { get; } = [];
    /// <summary>
    /// S3 connections whose endpoint is an absolute https URI, rebuilt by UpdateAlbumSyncSources
    /// each time it runs.
    /// </summary>
    private AlbumSyncSource[] _albumSyncSources = [];
    /// <summary>
    /// JalmeTorCloud connections, taken without any endpoint check.
    /// </summary>
    private CloudAlbumSyncSource[] _cloudAlbumSources = [];
    /// <summary>
    /// Cancelled only in DisposeAlbumSynchronization; this ends the loop and stops further wake-up
    /// requests.
    /// </summary>
    private readonly CancellationTokenSource _albumSyncCancellation = new();
    /// <summary>
    /// Wake-up flag with a count of 0 or 1. Any number of requests made before the loop next waits
    /// add up to one extra pass.
    /// </summary>
    private readonly SemaphoreSlim _albumSyncSignal = new(0, 1);
    private string _albumSyncStatus = "Альбомы на этом устройстве";
    private void UpdateAlbumSyncSources()
    {
        _albumSyncSources = [.. Connections
            .Where(item => item.Kind == JalsaLor.Domain.Connections.StorageConnectionKind.S3 &&
                Uri.TryCreate(item.Endpoint, UriKind.Absolute, out var endpoint) && endpoint.Scheme == Uri.UriSchemeHttps)
            .Select(item => new AlbumSyncSource(
                item.Id,
                AlbumStorageScope.Identify(item),
                item.Name))];
        _cloudAlbumSources = [.. Connections
            .Where(item => item.Kind == JalsaLor.Domain.Connections.StorageConnectionKind.JalmeTorCloud)
            .Select(item => new CloudAlbumSyncSource(item.Id, item.Endpoint, item.Name))];
        // Wakes the loop at once instead of leaving it to its 30-second wait.
        RequestAlbumSynchronization();
    }

    /// <summary>
    /// Sets the wake-up flag only when it is clear, so at most one request is pending. Checking the
    /// count and releasing are separate steps. A release from another thread in between makes
    /// Release throw SemaphoreFullException. That is ignored because a request is already pending,
    /// which gives the same result.
    /// </summary>
    private void RequestAlbumSynchronization()
    {
        try
        {
            if (!_albumSyncCancellation.IsCancellationRequested && _albumSyncSignal.CurrentCount == 0)
            {
                _albumSyncSignal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Runs only when the repository is a SyncedAlbumRepository. Storing the task in _albumSyncTask
    /// makes later calls do nothing, so only one loop exists.
    /// </summary>
    private void StartAlbumSynchronization()
    {
        if (_albumRepository is SyncedAlbumRepository && _albumSyncTask is null)
        {
            _albumSyncTask = AlbumSynchronizationLoopAsync();
        }
    }

    /// <summary>
    /// The flag makes the next pass reload albums whatever tab or panel is open, even if nothing
    /// changed. LoadAlbumsAsync also runs at once, so the list shows current local data before the
    /// sync completes.
    /// </summary>
    private Task SynchronizeAlbumsManuallyAsync()
    {
        _albumManualRefresh = true;
        RequestAlbumSynchronization();
        return LoadAlbumsAsync();
    }

    /// <summary>
    /// Each turn checks for a repository that has sources. If there is one, it runs a pass bounded
    /// to 45 seconds and writes the outcome to AlbumSyncStatus. It then waits for a signal or 30
    /// seconds. A repository without sources is polled again every 30 seconds rather than ending
    /// the loop.
    /// </summary>
    private async Task AlbumSynchronizationLoopAsync()
    {
        // Captured once so a disposed CancellationTokenSource is not read later.
        var token = _albumSyncCancellation.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (_albumRepository is SyncedAlbumRepository repository && repository.HasSources)
                {
                    try
                    {
                        // Linked so a pass stops on either disposal or its own 45-second limit.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(45));
                        AlbumSyncStatus = "Синхронизация альбомов…";
                        var result = await repository.SynchronizeAsync(timeout.Token);
                        // Example: a pass where sources "Home" and "Work" fail shows "...Не
                        // удалось проверить: Home, Work". Changes from the sources that succeeded
                        // are still kept.
                        AlbumSyncStatus = result.Failures.Count == 0
                            ? "Альбомы синхронизированы · нажмите ↻ для обновления"
                            : "Местные альбомы сохранены. Не удалось проверить: " + string.Join(", ", result.Failures.Select(item => item.Name));
                        // Reloads when a manual refresh is pending. Otherwise it reloads only on a
                        // change while the albums tab (index 1) is showing, with no album
                        // contents, media preview or search text active. This keeps a reload from
                        // replacing what the user is viewing. Nothing reloads while IsBusy.
                        if (!IsBusy && (_albumManualRefresh || (result.Changed &&
                            SelectedTabIndex == 1 && !IsAlbumContentsOpen && !IsMediaPreviewOpen && AlbumSearchText.Length == 0)))
                        {
                            // Cleared only when the reload actually runs. A manual request made
                            // while IsBusy therefore carries over to the next pass.
                            _albumManualRefresh = false;
                            await LoadAlbumsAsync();
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        // Any failure except OutOfMemoryException is shown as a retry hint and the
                        // loop keeps running.
                        AlbumSyncStatus = "Местные альбомы сохранены. Не удалось синхронизировать; нажмите ↻, чтобы повторить.";
                    }
                }
                // Returns false after 30 seconds or true on a signal; both go round the loop
                // again. Cancellation throws and is caught at the outer handler, ending the loop.
                await _albumSyncSignal.WaitAsync(TimeSpan.FromSeconds(30), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Cancels the loop first. The repositories and the semaphore are disposed in a continuation,
    /// only after the loop task finishes, so an in-flight pass never uses disposed objects. With no
    /// loop, the continuation runs right away on Task.CompletedTask. This method returns without
    /// waiting for that cleanup.
    /// </summary>
    private void DisposeAlbumSynchronization()
    {
        _albumSyncCancellation.Cancel();
        (_albumSyncTask ?? Task.CompletedTask).ContinueWith(_ =>
        {
            (_albumRepository as IDisposable)?.Dispose();
            // The local repository is disposed alongside the repository in _albumRepository.
            _localAlbumRepository?.Dispose();
            _albumSyncCancellation.Dispose();
            _albumSyncSignal.Dispose();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Stops background work first, then cancels and disposes each pending cancellation source, the
    /// range server and every transfer, and last the thumbnail lock.
    /// </summary>
    public void Dispose()
    {
        DisposeAlbumSynchronization();
        DisposeDesktopUpdates();
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _listingCancellation?.Cancel();
        _listingCancellation?.Dispose();
        _managedCloudCancellation?.Cancel();
        _managedCloudCancellation?.Dispose();
        _albumThumbnailCancellation?.Cancel();
        _albumThumbnailCancellation?.Dispose();
        _rangeServer?.Dispose();
        foreach (var transfer in Transfers)
        {
            // Each transfer is cancelled before it is disposed so its work is told to stop first.
            transfer.Cancel();
            transfer.Dispose();
        }
        _thumbnailGeneration.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Count 1 of 1, so it works as a lock that lets one holder at a time generate thumbnails.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailGeneration = new(1, 1);
    /// <summary>
    /// Lookup order: the JALSALOR_DATA_DIRECTORY environment variable, else a "JalsaLor" folder
    /// under local application data. A dataDirectory constructor argument overrides both.
    /// </summary>
    private readonly string _dataDirectory = Environment.GetEnvironmentVariable("JALSALOR_DATA_DIRECTORY")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaLor");
    private string _name = string.Empty;
    private string _endpoint = string.Empty;
    /// <summary>
    /// Default values for the connection form fields until the user changes them.
    /// </summary>
    private string _region = "us-east-1";
    private string _bucket = string.Empty;
    private string _prefix = string.Empty;
    private string _accessKey = string.Empty;
    private string _secretKey = string.Empty;
    private string _driveLetter = "S";
    private bool _forcePathStyle = true;
    private string _currentPrefix = string.Empty;
    /// <summary>
    /// Default listing and drive settings: 200 objects per page, a 30-second directory refresh and
    /// a 1024 GB virtual capacity.
    /// </summary>
    private int _listPageSize = 200;
    private int _directoryRefreshSeconds = 30;
    private long _virtualCapacityGb = 1024;
    private string _statusMessage = "Готово";
    private string _managedCloudApiUrl = "https://home.cloud.example";
    private string _managedCloudDeviceName = Environment.MachineName;
    private string _managedCloudUserCode = string.Empty;
    private string _managedCloudActivationUrl = string.Empty;
    private string _managedCloudStatus = string.Empty;
    public ObservableCollection<StorageConnection> Connections { get; } = [];
    public ObservableCollection<ObjectEntry> Objects { get; } = [];
    public ObservableCollection<ObjectEntry> MediaObjects { get; } = [];
    public ObservableCollection<ObjectEntry> MediaFolders { get; } = [];
    /// <summary>
    /// Starts with the root crumb, whose prefix is empty, matching the empty _currentPrefix.
    /// </summary>
    public ObservableCollection<BreadcrumbItem> Breadcrumbs { get; } = [new("Облако", string.Empty)];
    private string _diskFilter = "all";
    private string _albumSearchText = string.Empty;
    private IDesktopUpdateService _desktopUpdateService = new UnmanagedDesktopUpdates();
    private string _desktopUpdateStatus = "Проверяйте и устанавливайте новые версии прямо здесь.";
    private readonly NavigationHistory _history = new();
    /// <summary>
    /// Starts as a completed task, so awaiting it before any preview has started continues at once.
    /// </summary>
    private Task _selectionPreviewTask = Task.CompletedTask;
    private string _searchText = string.Empty;
    private bool _isPreviewPaneOpen = true;
    private string _previewError = string.Empty;
    public ObservableCollection<ObjectEntry> VisibleObjects { get; } = [];
    public ObservableCollection<FolderNode> FolderRoots { get; } = [];
    public ObservableCollection<TransferItem> Transfers { get; } = [];

    /// <summary>
    /// The first seven services are required. A null optional argument is replaced with a default,
    /// except cloudConnector, which is stored as given, and albumRepository, which goes to
    /// InitializeAlbums.
    /// </summary>
    public MainViewModel(
        IConnectionRepository connections,
        ISecretStore secrets,
        IStorageSessionProvider sessions,
        IFileDialogService files,
        IUserDialogService dialogs,
        IDesktopSettingsStore settingsStore,
        IDriveMountManager mounts,
        ILogger<MainViewModel>? logger = null,
        JalsaLorFileSystemOptions? fileSystemOptions = null,
        IWindowsStartupService? windowsStartup = null,
        IJalmeTorCloudConnector? cloudConnector = null,
        IAlbumRepository? albumRepository = null,
        string? dataDirectory = null,
        IFileExplorer? explorer = null,
        IDesktopUpdateService? desktopUpdates = null)
    {
        // Applied first, so every later step in the constructor, including the Initialize calls,
        // sees the overridden directory.
        if (dataDirectory is not null) _dataDirectory = dataDirectory;
        _connections = connections;
        _secrets = secrets;
        _sessions = sessions;
        _files = files;
        _dialogs = dialogs;
        _settingsStore = settingsStore;
        _mounts = mounts;
        _explorer = explorer ?? new WindowsFileExplorer();
        _logger = logger ?? NullLogger<MainViewModel>.Instance;
        _fileSystemOptions = fileSystemOptions ?? new JalsaLorFileSystemOptions();
        _windowsStartup = windowsStartup ?? new WindowsStartupService();
        _cloudConnector = cloudConnector;

        // Many actions go through RunAsync. The second argument, where present, is the CanExecute
        // check that NotifyCommands asks the UI to re-query.
        SaveConnectionCommand = new AsyncRelayCommand(() => RunAsync(SaveConnectionAsync), CanSaveConnection);
        NewConnectionCommand = new AsyncRelayCommand(() => RunAsync(BeginNewConnectionAsync));
        ShowAddConnectionChoicesCommand = new AsyncRelayCommand(() => RunAsync(ShowAddConnectionChoicesAsync));
        ShowManagedCloudCommand = new AsyncRelayCommand(() => RunAsync(ShowManagedCloudAsync));
        // The managed cloud commands, OpenDrive, the view switches and CloseMedia call their
        // handlers directly, not through RunAsync.
        OpenManagedCloudConnectionCommand = new AsyncRelayCommand(OpenManagedCloudConnectionAsync, () => HasManagedCloudConnection);
        ConnectManagedCloudCommand = new AsyncRelayCommand(ConnectManagedCloudAsync, CanConnectManagedCloud);
        CancelManagedCloudCommand = new AsyncRelayCommand(CancelManagedCloudAsync);
        OpenManagedCloudBrowserCommand = new AsyncRelayCommand(
            OpenManagedCloudBrowserAsync,
            () => HasManagedCloudCode && _managedCloudVerificationUri is not null);
        EditConnectionCommand = new AsyncRelayCommand(() => RunAsync(BeginEditConnectionAsync), CanEditConnection);
        ToggleAutoConnectCommand = new AsyncRelayCommand(() => RunAsync(ToggleAutoConnectAsync), HasConnection);
        DeleteConnectionCommand = new AsyncRelayCommand(() => RunAsync(DeleteConnectionAsync), HasConnection);
        TestConnectionCommand = new AsyncRelayCommand(() => RunAsync(TestConnectionAsync), HasConnection);
        RefreshCommand = new AsyncRelayCommand(() => RunAsync(() => LoadObjectsAsync()), HasConnection);
        // Loads the page after _continuationToken. Enabled only while a token exists, so it greys
        // out on the last page.
        NextPageCommand = new AsyncRelayCommand(() => RunAsync(() => LoadObjectsAsync(_continuationToken)), () => HasConnection() && _continuationToken is not null);
        // Enabled only below the root; an empty CurrentPrefix means the root is showing.
        GoUpCommand = new AsyncRelayCommand(() => RunAsync(GoUpAsync), () => HasConnection() && CurrentPrefix.Length > 0);
        OpenSelectedCommand = new AsyncRelayCommand(() => RunAsync(OpenSelectedAsync), HasObjectSelection);
        UploadCommand = new AsyncRelayCommand(() => RunAsync(UploadAsync), HasConnection);
        DownloadCommand = new AsyncRelayCommand(() => RunAsync(DownloadAsync), HasFileSelection);
        DeleteObjectCommand = new AsyncRelayCommand(() => RunAsync(DeleteObjectAsync), HasObjectSelection);
        CopyObjectCommand = new AsyncRelayCommand(() => RunAsync(CopyObjectAsync), HasObjectSelection);
        PasteObjectCommand = new AsyncRelayCommand(() => RunAsync(PasteObjectAsync), CanPasteObject);
        RenameObjectCommand = new AsyncRelayCommand(() => RunAsync(RenameObjectAsync), HasObjectSelection);
        CreateFolderCommand = new AsyncRelayCommand(() => RunAsync(CreateFolderAsync), HasConnection);
        SaveSettingsCommand = new AsyncRelayCommand(() => RunAsync(SaveSettingsAsync));
        ClearCacheCommand = new AsyncRelayCommand(() => RunAsync(ClearCacheAsync));
        MountDriveCommand = new AsyncRelayCommand(() => RunAsync(MountDriveAsync), CanMountDrive);
        UnmountDriveCommand = new AsyncRelayCommand(() => RunAsync(UnmountDriveAsync), CanUnmountDrive);
        OpenDriveCommand = new AsyncRelayCommand(OpenDriveAsync, CanUnmountDrive);
        // Card commands take the connection bound to the card and run the same handler as the
        // toolbar command through RunForConnectionAsync.
        CardMountDriveCommand = new AsyncRelayCommand<StorageConnection>(
            connection => RunForConnectionAsync(connection, MountDriveAsync),
            CanMountConnection);
        CardUnmountDriveCommand = new AsyncRelayCommand<StorageConnection>(
            connection => RunForConnectionAsync(connection, UnmountDriveAsync),
            CanUnmountConnection);
        CardEditConnectionCommand = new AsyncRelayCommand<StorageConnection>(
            connection => RunForConnectionAsync(connection, BeginEditConnectionAsync),
            CanEditConnection);
        CardToggleAutoConnectCommand = new AsyncRelayCommand<StorageConnection>(
            connection => RunForConnectionAsync(connection, ToggleAutoConnectAsync),
            CanUseConnection);
        CardDeleteConnectionCommand = new AsyncRelayCommand<StorageConnection>(
            connection => RunForConnectionAsync(connection, DeleteConnectionAsync),
            CanUseConnection);
        ShowTableViewCommand = new AsyncRelayCommand(() => SetFileViewAsync(false));
        ShowCardViewCommand = new AsyncRelayCommand(() => SetFileViewAsync(true));
        OpenMediaCommand = new AsyncRelayCommand(() => RunAsync(OpenMediaAsync), CanOpenMedia);
        CloseMediaCommand = new AsyncRelayCommand(CloseMediaAsync);
        NavigateBreadcrumbCommand = new AsyncRelayCommand<BreadcrumbItem>(item => RunAsync(() => NavigateBreadcrumbAsync(item)), _ => HasConnection());
        RefreshMediaCommand = new AsyncRelayCommand(() => RunAsync(() => LoadObjectsAsync()), HasConnection);
        ShowMediaDrivesCommand = new AsyncRelayCommand(() => SetMediaNavigationAsync(false));
        ShowMediaFoldersCommand = new AsyncRelayCommand(() => SetMediaNavigationAsync(true));
        // The argument is a step through the media list: -1 goes back, 1 goes forward.
        PreviousMediaCommand = new AsyncRelayCommand(() => RunAsync(() => MoveMediaAsync(-1)), CanMoveMedia);
        NextMediaCommand = new AsyncRelayCommand(() => RunAsync(() => MoveMediaAsync(1)), CanMoveMedia);
        UploadMediaCommand = new AsyncRelayCommand(() => RunAsync(UploadMediaAsync), HasConnection);
        // These run after every command above exists, so commands they create later can be
        // notified alongside these.
        InitializeS3ProviderPresets();
        InitializeWorkspace();
        InitializeAlbums(albumRepository);
        InitializePreviewChoices();
        InitializeDesktopUpdates(desktopUpdates);
    }
    public AsyncRelayCommand SaveConnectionCommand { get; }
    public AsyncRelayCommand NewConnectionCommand { get; }
    public AsyncRelayCommand ShowAddConnectionChoicesCommand { get; }
    public AsyncRelayCommand ShowManagedCloudCommand { get; }
    public AsyncRelayCommand OpenManagedCloudConnectionCommand { get; }
    public AsyncRelayCommand ConnectManagedCloudCommand { get; }
    public AsyncRelayCommand CancelManagedCloudCommand { get; }
    public AsyncRelayCommand OpenManagedCloudBrowserCommand { get; }
    public AsyncRelayCommand EditConnectionCommand { get; }
    public AsyncRelayCommand ToggleAutoConnectCommand { get; }
    public AsyncRelayCommand DeleteConnectionCommand { get; }
    public AsyncRelayCommand TestConnectionCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand NextPageCommand { get; }
    public AsyncRelayCommand GoUpCommand { get; }
    public AsyncRelayCommand OpenSelectedCommand { get; }
    public AsyncRelayCommand UploadCommand { get; }
    public AsyncRelayCommand DownloadCommand { get; }
    public AsyncRelayCommand DeleteObjectCommand { get; }
    public AsyncRelayCommand CopyObjectCommand { get; }
    public AsyncRelayCommand PasteObjectCommand { get; }
    public AsyncRelayCommand RenameObjectCommand { get; }
    public AsyncRelayCommand CreateFolderCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand ClearCacheCommand { get; }
    public AsyncRelayCommand MountDriveCommand { get; }
    public AsyncRelayCommand UnmountDriveCommand { get; }
    public AsyncRelayCommand OpenDriveCommand { get; }
    public AsyncRelayCommand<StorageConnection> CardMountDriveCommand { get; }
    public AsyncRelayCommand<StorageConnection> CardUnmountDriveCommand { get; }
    public AsyncRelayCommand<StorageConnection> CardEditConnectionCommand { get; }
    public AsyncRelayCommand<StorageConnection> CardToggleAutoConnectCommand { get; }
    public AsyncRelayCommand<StorageConnection> CardDeleteConnectionCommand { get; }
    public AsyncRelayCommand ShowTableViewCommand { get; }
    public AsyncRelayCommand ShowCardViewCommand { get; }
    public AsyncRelayCommand OpenMediaCommand { get; }
    public AsyncRelayCommand CloseMediaCommand { get; }
    public AsyncRelayCommand<BreadcrumbItem> NavigateBreadcrumbCommand { get; }
    public AsyncRelayCommand RefreshMediaCommand { get; }
    public AsyncRelayCommand ShowMediaDrivesCommand { get; }
    public AsyncRelayCommand ShowMediaFoldersCommand { get; }
    public AsyncRelayCommand PreviousMediaCommand { get; }
    public AsyncRelayCommand NextMediaCommand { get; }
    public AsyncRelayCommand UploadMediaCommand { get; }

    /// <summary>
    /// Re-queries CanExecute for commands whose enabled state follows the selected connection,
    /// selection or paging. Called from the SelectedConnection and SelectedObject setters.
    /// </summary>
    private void NotifyCommands()
    {
        SaveConnectionCommand.NotifyCanExecuteChanged();
        ConnectManagedCloudCommand.NotifyCanExecuteChanged();
        EditConnectionCommand.NotifyCanExecuteChanged();
        ToggleAutoConnectCommand.NotifyCanExecuteChanged();
        DeleteConnectionCommand.NotifyCanExecuteChanged();
        TestConnectionCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        GoUpCommand.NotifyCanExecuteChanged();
        OpenSelectedCommand.NotifyCanExecuteChanged();
        UploadCommand.NotifyCanExecuteChanged();
        DownloadCommand.NotifyCanExecuteChanged();
        DeleteObjectCommand.NotifyCanExecuteChanged();
        CopyObjectCommand.NotifyCanExecuteChanged();
        PasteObjectCommand.NotifyCanExecuteChanged();
        RenameObjectCommand.NotifyCanExecuteChanged();
        CreateFolderCommand.NotifyCanExecuteChanged();
        MountDriveCommand.NotifyCanExecuteChanged();
        UnmountDriveCommand.NotifyCanExecuteChanged();
        OpenDriveCommand.NotifyCanExecuteChanged();
        CardMountDriveCommand.NotifyCanExecuteChanged();
        CardUnmountDriveCommand.NotifyCanExecuteChanged();
        CardEditConnectionCommand.NotifyCanExecuteChanged();
        CardToggleAutoConnectCommand.NotifyCanExecuteChanged();
        CardDeleteConnectionCommand.NotifyCanExecuteChanged();
        OpenMediaCommand.NotifyCanExecuteChanged();
        NavigateBreadcrumbCommand.NotifyCanExecuteChanged();
        RefreshMediaCommand.NotifyCanExecuteChanged();
        PreviousMediaCommand.NotifyCanExecuteChanged();
        NextMediaCommand.NotifyCanExecuteChanged();
        UploadMediaCommand.NotifyCanExecuteChanged();
        // Null-conditional because these commands are created outside this constructor and may not
        // exist yet when a setter fires.
        UseYandexCloudCommand?.NotifyCanExecuteChanged();
        UseCustomS3Command?.NotifyCanExecuteChanged();
        OpenExternalCommand?.NotifyCanExecuteChanged();
        OpenLargePreviewCommand?.NotifyCanExecuteChanged();
        AddToAlbumCommand?.NotifyCanExecuteChanged();
        DownloadPreviewCommand?.NotifyCanExecuteChanged();
        CleanupAlbumLinksCommand?.NotifyCanExecuteChanged();
        InstallDesktopUpdateCommand?.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// On a real change, resets everything tied to the old connection. Setting the same connection
    /// again returns early and clears nothing.
    /// </summary>
    public StorageConnection? SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            if (!SetProperty(ref _selectedConnection, value))
            {
                return;
            }

            // The prefix and continuation token are reset before the lists are cleared. A reload
            // then starts at the new connection's root, first page.
            CurrentPrefix = string.Empty;
            _continuationToken = null;
            Objects.Clear();
            MediaObjects.Clear();
            MediaFolders.Clear();
            SelectedFiles.Clear();
            SelectedObject = null;
            SelectedMediaObject = null;
            CloseMediaPreview();
            ResetWorkspaceSelection();
            OnPropertyChanged(nameof(DriveStatus));
            OnPropertyChanged(nameof(SelectedAutoConnectText));
            NotifyCommands();
        }
    }
    /// <summary>
    /// Refreshes command states on every change. The workspace callback is skipped while
    /// _updatingFileSelection is set.
    /// </summary>
    public ObjectEntry? SelectedObject
    {
        get => _selectedObject;
        set
        {
            if (SetProperty(ref _selectedObject, value))
            {
                NotifyCommands();
                if (!_updatingFileSelection)
                {
                    OnWorkspaceSelectionChanged();
                }
            }
        }
    }
    /// <summary>
    /// Refreshes only the media preview properties and the three media commands, not the full
    /// NotifyCommands set.
    /// </summary>
    public ObjectEntry? SelectedMediaObject
    {
        get => _selectedMediaObject;
        set
        {
            if (!SetProperty(ref _selectedMediaObject, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsPhotoPreview));
            OnPropertyChanged(nameof(IsVideoPreview));
            OnPropertyChanged(nameof(MediaPreviewTitle));
            OnPropertyChanged(nameof(MediaPositionText));
            OpenMediaCommand.NotifyCanExecuteChanged();
            PreviousMediaCommand.NotifyCanExecuteChanged();
            NextMediaCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Only this class can change the view. IsTableView is raised here too because it depends on
    /// this value.
    /// </summary>
    public bool IsCardView
    {
        get => _isCardView;
        private set
        {
            if (!SetProperty(ref _isCardView, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsTableView));
        }
    }
}
