/*
 * Holds the presentation state of the main desktop window and drives the connection and drive
 * workflows through injected services: settings, connection store, secret store, mount service,
 * sessions, dialogs and an optional managed-cloud connector. InitializeAsync must run first: it
 * loads settings and saved connections, mounts those marked for auto-connect, then loads and
 * starts synchronizing albums. The connection form is a set of bound properties that
 * SaveConnectionAsync validates and turns into a StorageConnection, writing the secret before the
 * connection record and undoing the secret if the record fails to save. The managed-cloud path
 * runs a device authorization, waits for tokens and stores the result the same way. The private
 * fields _connectionSetupPage and _editingConnectionId together decide which setup panel is
 * visible and whether the form edits an existing connection.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using JalsaLor.Client.Core.Albums;
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;
using JalsaLor.Domain.Transfers;
using JalsaLor.Desktop.Services;

namespace JalsaLor.Desktop.ViewModels;

/// <summary>
/// Main workspace state. The view model owns only presentation state and delegates I/O to application services.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Computed on each read from IsCardView and has no backing field of its own.
    /// </summary>
    public bool IsTableView => !IsCardView;
    private string? _mediaPreviewPath;
    public string? MediaPreviewPath
    {
        get => _mediaPreviewPath;
        private set => SetProperty(ref _mediaPreviewPath, value);
    }

    private bool _isMediaPreviewOpen;
    public bool IsMediaPreviewOpen
    {
        get => _isMediaPreviewOpen;
        private set => SetProperty(ref _isMediaPreviewOpen, value);
    }

    /// <summary>
    /// The "== true" comparison makes a null selection count as not an image, so the photo view
    /// appears only while the preview is open and an image is selected.
    /// </summary>
    public bool IsPhotoPreview => IsMediaPreviewOpen && SelectedMediaObject?.IsImage == true;

    public bool IsVideoPreview => IsMediaPreviewOpen && SelectedMediaObject?.IsVideo == true;

    public string MediaPreviewTitle => SelectedMediaObject?.Name ?? "Просмотр";

    /// <summary>
    /// Shows a one-based position in the current media list: the third of ten items gives "3 из
    /// 10".
    /// </summary>
    public string MediaPositionText
    {
        get
        {
            // IndexOf returns -1 both when nothing is selected and when the selected object is no
            // longer in MediaObjects, and either case yields an empty string.
            var index = SelectedMediaObject is null ? -1 : MediaObjects.IndexOf(SelectedMediaObject);
            return index < 0 ? string.Empty : $"{index + 1} из {MediaObjects.Count}";
        }
    }

    private bool _isMediaFolderNavigation;
    public bool IsMediaFolderNavigation
    {
        get => _isMediaFolderNavigation;
        private set
        {
            // The early return ensures that IsMediaDriveNavigation, which is always the inverse,
            // is announced only when the value really changes.
            if (!SetProperty(ref _isMediaFolderNavigation, value)) return;
            OnPropertyChanged(nameof(IsMediaDriveNavigation));
        }
    }

    public bool IsMediaDriveNavigation => !IsMediaFolderNavigation;

    public string Name
    {
        get => _name;
        // Each required form field calls NotifyCommands on change, so command availability is
        // re-evaluated while the user types.
        set { if (SetProperty(ref _name, value)) NotifyCommands(); }
    }

    public string Endpoint
    {
        get => _endpoint;
        set { if (SetProperty(ref _endpoint, value)) NotifyCommands(); }
    }

    public string Region
    {
        get => _region;
        set { if (SetProperty(ref _region, value)) NotifyCommands(); }
    }

    public string Bucket
    {
        get => _bucket;
        set { if (SetProperty(ref _bucket, value)) NotifyCommands(); }
    }

    public string Prefix
    {
        get => _prefix;
        // Prefix, DriveLetter and the toggles below do not call NotifyCommands, so editing them
        // never changes which commands are enabled.
        set => SetProperty(ref _prefix, value);
    }

    public string AccessKey
    {
        get => _accessKey;
        set { if (SetProperty(ref _accessKey, value)) NotifyCommands(); }
    }

    public string SecretKey
    {
        get => _secretKey;
        set { if (SetProperty(ref _secretKey, value)) NotifyCommands(); }
    }

    public string DriveLetter
    {
        get => _driveLetter;
        set => SetProperty(ref _driveLetter, value);
    }

    public bool ForcePathStyle
    {
        get => _forcePathStyle;
        set => SetProperty(ref _forcePathStyle, value);
    }

    public bool AutoConnect
    {
        get => _autoConnect;
        set => SetProperty(ref _autoConnect, value);
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetProperty(ref _startWithWindows, value);
    }

    public long VirtualCapacityGb
    {
        get => _virtualCapacityGb;
        // The value is clamped to 1..1,048,576 GB before it is stored, so entering 0 stores 1.
        // SaveConnectionAsync later multiplies it by 1024³ to get bytes.
        set => SetProperty(ref _virtualCapacityGb, Math.Clamp(value, 1, 1_048_576));
    }

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (!SetProperty(ref _selectedTabIndex, value)) return;
            // Indexes 2 and above clear the disk and transfer page flags. Index 2 is the tab that
            // the connection setup methods switch to.
            if (value >= 2)
            {
                IsDisksPage = false;
                IsTransfersPage = false;
            }
            NotifyWorkspacePages();
        }
    }

    public bool IsDemoMode
    {
        get => _isDemoMode;
        set
        {
            // IsLiveMode, the update state and command availability all depend on this flag, so
            // each is refreshed after a real change.
            if (!SetProperty(ref _isDemoMode, value)) return;
            OnPropertyChanged(nameof(IsLiveMode));
            NotifyDesktopUpdateState();
            NotifyCommands();
        }
    }

    /// <summary>Ordinary work with real storages: off in the offline demo, on in the interface preview.</summary>
    public bool IsLiveMode => !IsDemoMode;

    /// <summary>
    /// Editing mode is defined only by a non-null _editingConnectionId. The tab title and the save
    /// button text are derived from it.
    /// </summary>
    public bool IsEditingConnection => _editingConnectionId is not null;

    public string ConnectionFormTabTitle => IsEditingConnection ? "Редактировать S3" : "Добавить";

    public string SaveConnectionButtonText => IsEditingConnection ? "Сохранить изменения" : "Сохранить подключение";

    public string CurrentPrefix
    {
        get => _currentPrefix;
        private set
        {
            // A prefix change rebuilds the breadcrumb trail and the folder title and re-evaluates
            // commands that depend on the current folder.
            if (!SetProperty(ref _currentPrefix, value)) return;
            RebuildBreadcrumbs();
            OnPropertyChanged(nameof(FolderTitle));
            NotifyCommands();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Raised whenever SecretKey is reset by the save, new-connection and edit flows, so a
    /// subscriber can clear any separate input that holds the secret.
    /// </summary>
    public event EventHandler? SecretKeyClearRequested;

    public int ListPageSize
    {
        get => _listPageSize;
        // Clamped to 20..1000: a stored value of 5 becomes 20 and 5000 becomes 1000.
        set => SetProperty(ref _listPageSize, Math.Clamp(value, 20, 1000));
    }

    public int DirectoryRefreshSeconds
    {
        get => _directoryRefreshSeconds;
        // Clamped to 5..300 seconds, and InitializeAsync copies the clamped value into the file
        // system options.
        set => SetProperty(ref _directoryRefreshSeconds, Math.Clamp(value, 5, 300));
    }

    public string DataDirectory => _dataDirectory;
    public string LogsDirectory => Path.Combine(DataDirectory, "Logs");
    public string CacheDirectory => Path.Combine(DataDirectory, "Cache");
    /// <summary>
    /// Both texts are recomputed by their helper on every read rather than cached.
    /// </summary>
    public string CacheUsageText => GetCacheUsageText();
    public string LocalFreeSpaceText => GetLocalFreeSpaceText();

    public string ApplicationVersion => GetType().Assembly
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? GetType().Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    /// <summary>
    /// Yields one of three states: no selection, mounted with the actual mount point, or not
    /// mounted with the configured drive letter.
    /// </summary>
    public string DriveStatus => SelectedConnection is null
        ? "Выберите подключение"
        : _mounts.IsMounted(SelectedConnection.Id)
            ? $"Диск подключён: {_mounts.GetMountPoint(SelectedConnection.Id)}"
            : $"Диск не подключён ({SelectedConnection.DriveLetter}:)";

    public string SelectedAutoConnectText => SelectedConnection?.AutoConnect == true
        ? "Автоподключение включено"
        : "Автоподключение выключено";

    /// <summary>
    /// While editing, only the own-S3 form is visible, whatever the page. Otherwise page 0 shows
    /// the choice screen, page 1 the S3 form and page 2 the managed-cloud panel.
    /// </summary>
    public bool IsConnectionChoiceVisible => !IsEditingConnection && _connectionSetupPage == 0;
    public bool IsOwnS3FormVisible => IsEditingConnection || _connectionSetupPage == 1;
    public bool IsManagedCloudVisible => !IsEditingConnection && _connectionSetupPage == 2;

    /// <summary>
    /// ConnectManagedCloudAsync returns early when this is true, which keeps the list to at most
    /// one managed-cloud connection created through that method.
    /// </summary>
    public bool HasManagedCloudConnection => Connections.Any(static item =>
        item.Kind == StorageConnectionKind.JalmeTorCloud);

    public bool IsManagedCloudAvailable => !HasManagedCloudConnection;

    public string ManagedCloudApiUrl
    {
        get => _managedCloudApiUrl;
        set
        {
            if (!SetProperty(ref _managedCloudApiUrl, value)) return;
            // Editing the server address re-evaluates whether the connect command may run.
            ConnectManagedCloudCommand.NotifyCanExecuteChanged();
        }
    }

    public string ManagedCloudDeviceName
    {
        get => _managedCloudDeviceName;
        set
        {
            if (!SetProperty(ref _managedCloudDeviceName, value)) return;
            ConnectManagedCloudCommand.NotifyCanExecuteChanged();
        }
    }

    public string ManagedCloudUserCode
    {
        get => _managedCloudUserCode;
        private set
        {
            if (!SetProperty(ref _managedCloudUserCode, value)) return;
            // A code change updates the code display and the availability of the open-browser
            // command.
            NotifyManagedCloudPresentation();
        }
    }

    public bool HasManagedCloudCode => !string.IsNullOrEmpty(ManagedCloudUserCode);

    public string ManagedCloudActivationUrl
    {
        get => _managedCloudActivationUrl;
        private set => SetProperty(ref _managedCloudActivationUrl, value);
    }

    public string ManagedCloudStatus
    {
        get => _managedCloudStatus;
        private set
        {
            // HasManagedCloudStatus is derived from the status text, so it is announced together
            // with it.
            if (SetProperty(ref _managedCloudStatus, value)) OnPropertyChanged(nameof(HasManagedCloudStatus));
        }
    }

    public bool HasManagedCloudStatus => !string.IsNullOrWhiteSpace(ManagedCloudStatus);

    public bool IsManagedCloudError
    {
        get => _isManagedCloudError;
        private set => SetProperty(ref _isManagedCloudError, value);
    }

    public bool IsManagedCloudConnecting
    {
        get => _isManagedCloudConnecting;
        private set
        {
            if (!SetProperty(ref _isManagedCloudConnecting, value)) return;
            OnPropertyChanged(nameof(IsManagedCloudIdle));
            // Toggling the connecting state flips IsManagedCloudIdle and re-evaluates both the
            // connect command and the browser command.
            ConnectManagedCloudCommand.NotifyCanExecuteChanged();
            NotifyManagedCloudPresentation();
        }
    }

    public bool IsManagedCloudIdle => !IsManagedCloudConnecting;

    /// <summary>Identifiers that are represented by a mounted Windows drive.</summary>
    public IReadOnlySet<Guid> MountedConnectionIds => Connections
        .Where(connection => _mounts.IsMounted(connection.Id))
        .Select(connection => connection.Id)
        .ToHashSet();
    /// <summary>
    /// Order matters here. Settings come first so the clamped values reach the file system options,
    /// and the connection list must exist before anything is selected or mounted.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settingsStore.LoadAsync(cancellationToken);
        ListPageSize = settings.ListPageSize;
        DirectoryRefreshSeconds = settings.DirectoryRefreshSeconds;
        // The startup flag is read from the startup service, not from the settings file.
        StartWithWindows = _windowsStartup.IsEnabled();
        // Uses the clamped property rather than the raw setting, so a stored 2 becomes a 5-second
        // interval.
        _fileSystemOptions.DirectoryRefreshInterval = TimeSpan.FromSeconds(DirectoryRefreshSeconds);

        foreach (var connection in await _connections.ListAsync(cancellationToken))
            Connections.Add(connection);

        // The managed-cloud flags scan Connections, so they can only be announced after the list
        // is filled.
        NotifyManagedCloudConnectionState();
        // Selects the first saved connection, or null when there are none.
        SelectedConnection = Connections.FirstOrDefault();

        // Restore every connection that was marked for automatic drive mounting.
        foreach (var connection in Connections.Where(static value => value.AutoConnect))
        {
            // A failed auto-mount is logged and reported, but the loop continues with the
            // remaining connections. StatusMessage keeps only the last failure.
            try
            {
                await _mounts.MountAsync(connection, cancellationToken);
            }
            catch (Exception exception)
            {
                AutoConnectFailed(_logger, connection.Name, exception);
                StatusMessage = $"Автоподключение «{connection.Name}» не выполнено: {exception.Message}";
            }
        }

        // These computed properties query the mount service, so they are refreshed after every
        // mount attempt has finished.
        OnPropertyChanged(nameof(DriveStatus));
        OnPropertyChanged(nameof(MountedConnectionIds));
        OnPropertyChanged(nameof(MountStatusText));
        RefreshCacheInfo();
        // Only I/O, JSON and access errors from the album file are caught here. Any other
        // exception escapes InitializeAsync before the album synchronization starts.
        try
        {
            await LoadAlbumsAsync();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            OperationFailed(_logger, "Не удалось прочитать альбомы", exception);
            StatusMessage = "Файл альбомов недоступен. Оригиналы файлов сохранены; подробности в журнале.";
        }
        NotifyCommands();
        // Album synchronization starts even when album loading failed with one of the caught
        // exceptions.
        StartAlbumSynchronization();
    }

    /// <summary>
    /// Dropped files go through RunAsync like the other long-running actions.
    /// </summary>
    public Task UploadDroppedFilesAsync(IReadOnlyList<string> localPaths, bool mediaOnly) => RunAsync(() => UploadFilesAsync(localPaths, mediaOnly));

    /// <summary>
    /// Fills both the media preview and the ordinary preview state from a single item. The expanded
    /// view opens only when the environment variable is exactly "1".
    /// </summary>
    internal void ShowDiagnosticMediaPreview(ObjectEntry item, string localPath)
    {
        SelectedMediaObject = item;
        MediaPreviewPath = localPath;
        IsMediaPreviewOpen = Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_EXPANDED") == "1";
        SelectedObject = item;
        PreviewPath = localPath;
        NotifyPreviewProperties();
        NotifyMediaPreviewState();
    }

    private async Task SaveConnectionAsync()
    {
        // ValidateConnectionForm returns false when the address is malformed or when the user
        // declines an unencrypted http address, and the save then stops without throwing.
        if (!ValidateConnectionForm())
        {
            StatusMessage = "Сохранение подключения отменено";
            return;
        }

        // If the connection being edited was removed meanwhile, the save throws rather than
        // creating a new record.
        var editingId = _editingConnectionId;
        var existing = editingId is null ? null : Connections.FirstOrDefault(item => item.Id == editingId.Value);
        if (_editingConnectionId is not null && existing is null)
            throw new InvalidOperationException("Редактируемое подключение больше не существует.");
        // Settings of a mounted connection cannot be changed. The drive must be unmounted first.
        if (existing is not null && _mounts.IsMounted(existing.Id))
            throw new InvalidOperationException("Перед изменением параметров отключите диск.");
        var id = existing?.Id ?? Guid.NewGuid();
        // A new connection gets a credential id built from its GUID in "N" format (32 hex digits,
        // no hyphens). An edited connection keeps its existing credential id.
        var credentialId = existing?.CredentialId ?? $"local-s3-{id:N}";
        // ParseDriveLetter throws on an invalid letter and returns null for an empty field.
        // EnsureDriveLetterAvailable accepts null, so a connection may be saved without a letter.
        var letter = ParseDriveLetter();
        EnsureDriveLetterAvailable(letter, id);

        // The capacity is computed with checked arithmetic: 1024 GB becomes 1,099,511,627,776
        // bytes, and the clamp on VirtualCapacityGb keeps the product well inside the long range.
        var connection = new StorageConnection
        {
            Id = id,
            Name = Name.Trim(),
            Endpoint = Endpoint.Trim(),
            Region = Region.Trim(),
            Bucket = Bucket.Trim(),
            Prefix = RemotePath.Normalize(Prefix),
            ForcePathStyle = ForcePathStyle,
            DriveLetter = letter,
            CredentialId = credentialId,
            AutoConnect = AutoConnect,
            VirtualCapacityBytes = checked(VirtualCapacityGb * 1024L * 1024L * 1024L)
        };
        // An edited connection must already have stored credentials, otherwise the save stops
        // before anything is written.
        var previousCredentials = existing is null ? null : await _secrets.GetAsync(credentialId);
        if (existing is not null && previousCredentials is null)
            throw new InvalidOperationException("Сохранённые ключи подключения не найдены.");
        // When editing, an empty secret field keeps the stored secret. BeginEditConnectionAsync
        // always blanks that field, so the secret is replaced only when the user types a new one.
        // The session token is carried over from the stored credentials.
        var credentials = new StorageCredentials(AccessKey.Trim(), SecretKey.Length > 0 ? SecretKey : previousCredentials.SecretKey, previousCredentials?.SessionToken);
        // The secret is written before the connection record, so the catch below can undo it if
        // saving the record fails.
        await _secrets.SaveAsync(credentialId, credentials);
        try
        {
            await _connections.SaveAsync(connection);
        }
        catch
        {
            // Roll back only the secret change introduced by this save, preventing an orphaned credential.
            if (previousCredentials is null) await _secrets.DeleteAsync(credentialId);
            else await _secrets.SaveAsync(credentialId, previousCredentials);
            // Rethrows the original exception after the secret has been restored or removed.
            throw;
        }
        // An edited connection replaces its old entry at the same index, which keeps its position
        // in the list.
        if (existing is null)
        {
            Connections.Add(connection);
        }
        else
        {
            var index = Connections.IndexOf(existing);
            Connections[index] = connection;
        }
        SelectedConnection = connection;
        _editingConnectionId = null;
        NotifyConnectionFormState();
        // Clears the secret from the view model after it has been stored and asks the view to
        // clear its input as well.
        SecretKey = string.Empty;
        SecretKeyClearRequested?.Invoke(this, EventArgs.Empty);
        StatusMessage = existing is null ? $"Подключение «{connection.Name}» сохранено" : $"Подключение «{connection.Name}» обновлено";
        _dialogs.ShowInformation(existing is null ? "Подключение сохранено. Теперь нажмите «Проверить» или «Подключить диск»." : "Изменения подключения сохранены.");
    }

    /// <summary>
    /// Resets the form to defaults for a new connection: region us-east-1, path-style addressing
    /// on, 1024 GB capacity, and the highest free drive letter (or blank if none is free).
    /// </summary>
    private Task BeginNewConnectionAsync()
    {
        _editingConnectionId = null;
        _connectionSetupPage = 1;
        Name = string.Empty;
        Endpoint = string.Empty;
        Region = "us-east-1";
        Bucket = string.Empty;
        Prefix = string.Empty;
        AccessKey = string.Empty;
        SecretKey = string.Empty;
        DriveLetter = FindAvailableDriveLetter()?.ToString() ?? string.Empty;
        ForcePathStyle = true;
        AutoConnect = false;
        VirtualCapacityGb = 1024;
        DetectS3Provider(string.Empty);
        SecretKeyClearRequested?.Invoke(this, EventArgs.Empty);
        // The form state is announced before the tab switch, so the S3 form is already visible
        // when the tab appears.
        NotifyConnectionFormState();
        SelectedTabIndex = 2;
        StatusMessage = "Введите параметры нового S3-подключения";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Page 0 together with a null editing id makes only the choice screen visible.
    /// </summary>
    private Task ShowAddConnectionChoicesAsync()
    {
        _editingConnectionId = null;
        _connectionSetupPage = 0;
        NotifyConnectionFormState();
        SelectedTabIndex = 2;
        StatusMessage = "Выберите способ подключения хранилища";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Page 2 shows the managed-cloud panel. The status text reports whether such a connection
    /// already exists.
    /// </summary>
    private Task ShowManagedCloudAsync()
    {
        _editingConnectionId = null;
        _connectionSetupPage = 2;
        NotifyConnectionFormState();
        SelectedTabIndex = 2;
        StatusMessage = HasManagedCloudConnection
            ? "JalmeTor Cloud уже подключён"
            : "Подключение JalmeTor Cloud без S3-ключей";
        return Task.CompletedTask;
    }

    private Task OpenManagedCloudConnectionAsync()
    {
        // First throws when no managed-cloud connection exists, so this method may only run while
        // HasManagedCloudConnection is true, as ConnectManagedCloudAsync ensures before calling
        // it.
        SelectedConnection = Connections.First(item => item.Kind == StorageConnectionKind.JalmeTorCloud);
        SelectedTabIndex = 0;
        StatusMessage = "JalmeTor Cloud подключён";
        return Task.CompletedTask;
    }

    private async Task ConnectManagedCloudAsync()
    {
        // If a managed-cloud connection already exists, the method selects it instead of
        // authorizing again.
        if (HasManagedCloudConnection)
        {
            await OpenManagedCloudConnectionAsync();
            return;
        }

        // The connector is optional. When it is null, the feature reports itself as unavailable
        // and does nothing else.
        if (_cloudConnector is null)
        {
            IsManagedCloudError = true;
            ManagedCloudStatus = "Модуль JalmeTor Cloud недоступен в этой сборке.";
            return;
        }

        // Only absolute http or https addresses are accepted. A bare host name without a scheme
        // fails the absolute parse and shows the error text.
        if (!Uri.TryCreate(ManagedCloudApiUrl.Trim(), UriKind.Absolute, out var apiBaseUri)
            || (apiBaseUri.Scheme != Uri.UriSchemeHttps && apiBaseUri.Scheme != Uri.UriSchemeHttp))
        {
            IsManagedCloudError = true;
            ManagedCloudStatus = "Проверьте адрес сервера. Например: https://home.jalmetor.example";
            return;
        }

        // Any earlier attempt is cancelled and its source disposed before a new one is created.
        // CancelManagedCloudAsync cancels whichever source is current.
        _managedCloudCancellation?.Cancel();
        _managedCloudCancellation?.Dispose();
        _managedCloudCancellation = new CancellationTokenSource();
        var cancellationToken = _managedCloudCancellation.Token;
        IsManagedCloudError = false;
        // Clears the previous attempt's code and URLs so stale values are never shown during the
        // new request.
        _managedCloudVerificationUri = null;
        ManagedCloudUserCode = string.Empty;
        ManagedCloudActivationUrl = string.Empty;
        IsManagedCloudConnecting = true;
        ManagedCloudStatus = "Запрашиваем одноразовый код…";
        StatusMessage = "Авторизация JalmeTor Cloud";
        NotifyCommands();

        try
        {
            // The device authorization returns a user code, a plain verification URL that is
            // displayed for manual entry, and a complete URL that is opened in the browser.
            var authorization = await _cloudConnector.BeginAuthorizationAsync(
                apiBaseUri,
                ManagedCloudDeviceName.Trim(),
                cancellationToken);
            _managedCloudVerificationUri = authorization.VerificationUriComplete;
            ManagedCloudUserCode = authorization.UserCode;
            ManagedCloudActivationUrl = authorization.VerificationUri.AbsoluteUri;
            ManagedCloudStatus = "Подтвердите устройство в открывшемся браузере. Приложение ждёт подтверждение.";
            // The browser is opened before waiting. If it cannot be opened, only the status text
            // changes and the wait still proceeds.
            await OpenManagedCloudBrowserAsync();

            // Completes once the device is confirmed, or throws OperationCanceledException when
            // the attempt is cancelled.
            var tokens = await _cloudConnector.WaitForAuthorizationAsync(apiBaseUri, authorization, cancellationToken);
            var cloudState = await _cloudConnector.GetStateAsync(apiBaseUri, tokens.AccessToken, cancellationToken);

            var id = Guid.NewGuid();
            var credentialId = $"jalmetor-cloud-{id:N}";
            // This is null when every letter from Z down to D is taken, and the connection is then
            // saved without a drive letter.
            var driveLetter = FindAvailableDriveLetter();
            var connection = new StorageConnection
            {
                Id = id,
                Kind = StorageConnectionKind.JalmeTorCloud,
                Name = "JalmeTor Cloud",
                Endpoint = apiBaseUri.GetLeftPart(UriPartial.Authority),
                Region = "jalmetor",
                Bucket = "managed",
                Prefix = string.Empty,
                ForcePathStyle = false,
                DriveLetter = driveLetter,
                CredentialId = credentialId,
                AutoConnect = false,
                VirtualCapacityBytes = Math.Max(1, cloudState.QuotaBytes)
            };

            // The tokens are stored in the credential slots by position: the access token, refresh
            // token and device id go to the access key, secret key and session token positions.
            await _secrets.SaveAsync(
                credentialId,
                new StorageCredentials(tokens.AccessToken, tokens.RefreshToken, tokens.DeviceUuid),
                cancellationToken);
            try
            {
                await _connections.SaveAsync(connection, cancellationToken);
            }
            catch
            {
                // Uses CancellationToken.None so the orphaned secret is still deleted even if the
                // attempt's token was cancelled.
                await _secrets.DeleteAsync(credentialId, CancellationToken.None);
                throw;
            }

            Connections.Add(connection);
            NotifyManagedCloudConnectionState();
            SelectedConnection = connection;
            SelectedTabIndex = 0;
            ManagedCloudStatus = "Подключено.";
            StatusMessage = $"JalmeTor Cloud подключён{(driveLetter is null ? "" : $" · диск {driveLetter}:")}";
            _dialogs.ShowInformation(
                "JalmeTor Cloud подключён. Доступом этого компьютера можно управлять в настройках JalmeTor.");
        }
        catch (OperationCanceledException)
        {
            ManagedCloudStatus = "Подключение отменено.";
            StatusMessage = "Авторизация JalmeTor Cloud отменена";
        }
        catch (Exception exception)
        {
            OperationFailed(_logger, exception.Message, exception);
            IsManagedCloudError = true;
            ManagedCloudStatus = exception.Message;
            StatusMessage = "Не удалось подключить JalmeTor Cloud";
        }
        finally
        {
            // Runs on every exit path, so the connect command becomes available again after
            // success, cancellation or failure.
            IsManagedCloudConnecting = false;
            NotifyCommands();
        }
    }

    private Task CancelManagedCloudAsync()
    {
        _managedCloudCancellation?.Cancel();
        return Task.CompletedTask;
    }

    private Task OpenManagedCloudBrowserAsync()
    {
        // Does nothing until an authorization has produced a verification URL.
        if (_managedCloudVerificationUri is null) return Task.CompletedTask;
        try
        {
            // UseShellExecute lets the operating system open the URL in its default handler.
            Process.Start(new ProcessStartInfo(_managedCloudVerificationUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            OperationFailed(_logger, exception.Message, exception);
            // If the browser cannot be started, the status tells the user to open the URL and
            // enter the code manually.
            ManagedCloudStatus = $"Не удалось открыть браузер. Откройте {ManagedCloudActivationUrl} и введите код {ManagedCloudUserCode}.";
        }
        return Task.CompletedTask;
    }

    private void NotifyManagedCloudPresentation()
    {
        OnPropertyChanged(nameof(HasManagedCloudCode));
        // The null-conditional call tolerates the command not having been assigned yet.
        OpenManagedCloudBrowserCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Called whenever Connections gains or loses entries, because the managed-cloud flags and
    /// commands depend on the list's contents.
    /// </summary>
    private void NotifyManagedCloudConnectionState()
    {
        OnPropertyChanged(nameof(HasManagedCloudConnection));
        OnPropertyChanged(nameof(IsManagedCloudAvailable));
        OpenManagedCloudConnectionCommand.NotifyCanExecuteChanged();
        ConnectManagedCloudCommand.NotifyCanExecuteChanged();
    }

    private void NotifyConnectionFormState()
    {
        OnPropertyChanged(nameof(IsEditingConnection));
        OnPropertyChanged(nameof(ConnectionFormTabTitle));
        OnPropertyChanged(nameof(SaveConnectionButtonText));
        OnPropertyChanged(nameof(IsConnectionChoiceVisible));
        OnPropertyChanged(nameof(IsOwnS3FormVisible));
        OnPropertyChanged(nameof(IsManagedCloudVisible));
        SaveConnectionCommand.NotifyCanExecuteChanged();
    }

    internal void ShowDiagnosticCloudState(string state)
    {
        // Maps a named state to the presentation used by the real flow. "waiting" and "connected"
        // show a code, "requesting" and "waiting" count as connecting, and an unknown name yields
        // an empty status.
        var waiting = state is "waiting" or "connected";
        _managedCloudVerificationUri = waiting ? new Uri("https://home.cloud.example/device?code=JLSR-4821") : null;
        ManagedCloudUserCode = waiting ? "JLSR-4821" : string.Empty;
        ManagedCloudActivationUrl = waiting ? "https://home.cloud.example/device" : string.Empty;
        IsManagedCloudConnecting = state is "requesting" or "waiting";
        IsManagedCloudError = state == "error";
        ManagedCloudStatus = state switch
        {
            "requesting" => "Запрашиваем одноразовый код…",
            "waiting" => "Подтвердите устройство в открывшемся браузере. Приложение ждёт подтверждение.",
            "error" => "Проверьте адрес сервера. Например: https://home.jalmetor.example",
            "canceled" => "Подключение отменено.",
            "connected" => "Подключено.",
            _ => string.Empty
        };
        NotifyManagedCloudPresentation();
    }

    private bool ValidateConnectionForm()
    {
        var endpoint = Endpoint.Trim();
        // An empty endpoint passes validation as it is.
        if (endpoint.Length == 0) return true;
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            _dialogs.ShowError("Адрес S3 должен быть полным адресом, например https://s3.example.com.");
            return false;
        }
        // https and loopback addresses pass without a prompt. Any other http address needs the
        // user's confirmation, and declining cancels the save.
        return uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback || _dialogs.Confirm(
            "Адрес использует http:// без шифрования: ключи и файлы будут передаваться открыто. Сохранить подключение?",
            "Незащищённое подключение");
    }

    private char? ParseDriveLetter()
    {
        // Strips a trailing colon or backslash, so "s:\" becomes "s" and then the letter S.
        var value = DriveLetter.Trim().TrimEnd(':', '\\').Trim();
        if (value.Length == 0) return null;
        var letter = char.ToUpperInvariant(value[0]);
        // Rejects more than one character and any letter outside D..Z, so "C" and "AB" both throw.
        if (value.Length != 1 || letter is < 'D' or > 'Z')
            throw new InvalidOperationException("Буква диска должна быть латинской буквой от D до Z, например S.");
        return letter;
    }

    private void EnsureDriveLetterAvailable(char? letter, Guid connectionId)
    {
        if (letter is not { } value) return;
        // The comparison ignores case, and the connection being saved is excluded so it can keep
        // its own letter.
        var owner = Connections.FirstOrDefault(item => item.Id != connectionId
            && item.DriveLetter is { } used && char.ToUpperInvariant(used) == value);
        if (owner is not null)
            throw new InvalidOperationException($"Буква {value}: уже назначена подключению «{owner.Name}».");
        // The Windows drive check is skipped when this connection is already mounted, because its
        // own mount occupies the letter.
        if (_mounts.GetMountPoint(connectionId) is null && UsedWindowsDriveLetters().Contains(value))
            throw new InvalidOperationException($"Буква {value}: уже занята диском Windows. Выберите другую букву.");
    }

    private char? FindAvailableDriveLetter()
    {
        var used = UsedWindowsDriveLetters();
        foreach (var connection in Connections)
            if (connection.DriveLetter is { } letter) used.Add(char.ToUpperInvariant(letter));
        // Searches downward from Z: if Z and Y are taken, the result is X. It returns null when
        // every letter down to D is used.
        for (var letter = 'Z'; letter >= 'D'; letter--)
            if (!used.Contains(letter)) return letter;
        return null;
    }

    private static HashSet<char> UsedWindowsDriveLetters() =>
        DriveInfo.GetDrives().Select(drive => char.ToUpperInvariant(drive.Name[0])).ToHashSet();

    private async Task BeginEditConnectionAsync()
    {
        // Requires a selected connection.
        var connection = SelectedConnection!;
        if (_mounts.IsMounted(connection.Id))
            throw new InvalidOperationException("Перед изменением параметров отключите диск.");
        // Editing stops unless both conditions hold: the drive is unmounted and the stored
        // credentials exist.
        var credentials = await _secrets.GetAsync(connection.CredentialId)
            ?? throw new InvalidOperationException("Сохранённые ключи подключения не найдены.");
        _editingConnectionId = connection.Id;
        _connectionSetupPage = 1;
        Name = connection.Name;
        Endpoint = connection.Endpoint;
        Region = connection.Region;
        Bucket = connection.Bucket;
        Prefix = connection.Prefix;
        AccessKey = credentials.AccessKey;
        // The secret is left blank so that saving without typing keeps the stored secret.
        SecretKey = string.Empty;
        DriveLetter = connection.DriveLetter?.ToString() ?? string.Empty;
        ForcePathStyle = connection.ForcePathStyle;
        AutoConnect = connection.AutoConnect;
        // Integer division truncates to whole GB: 1.5 GiB becomes 1, and anything under 1 GiB
        // would be 0 and is raised to 1.
        VirtualCapacityGb = Math.Max(1, connection.VirtualCapacityBytes / 1073741824);
        DetectS3Provider(connection.Endpoint);
        SecretKeyClearRequested?.Invoke(this, EventArgs.Empty);
        NotifyConnectionFormState();
        SelectedTabIndex = 2;
        StatusMessage = $"Редактирование подключения «{connection.Name}»";
    }

    private async Task DeleteConnectionAsync()
    {
        var connection = SelectedConnection!;
        // Counts album items that point at this connection. The albums are only reported in the
        // prompt and stay unchanged.
        var affectedAlbums = Albums
            .Where(album => album.Album.Items.Any(item => item.ConnectionId == connection.Id))
            .ToArray();
        var affectedLinks = affectedAlbums.Sum(album => album.Album.Items.Count(item => item.ConnectionId == connection.Id));
        var albumNotice = affectedLinks == 0 ? string.Empty
            : $"\n\nВ альбомах останутся недоступные ссылки: {affectedLinks}, альбомов: {affectedAlbums.Length}. Их можно удалить одной кнопкой в разделе «Альбомы».";
        if (!_dialogs.Confirm($"Удалить подключение «{connection.Name}»? Объекты в S3 не удаляются.{albumNotice}", "Удаление подключения")) return;
        // Unmounts first, then deletes the record, then the secret, and only then updates the
        // in-memory list.
        await _mounts.UnmountAsync(connection.Id);
        await _connections.DeleteAsync(connection.Id);
        await _secrets.DeleteAsync(connection.CredentialId);
        Connections.Remove(connection);
        NotifyManagedCloudConnectionState();
        SelectedConnection = Connections.FirstOrDefault();
        StatusMessage = affectedLinks == 0
            ? "Подключение удалено"
            : $"Подключение удалено. В разделе «Альбомы» можно очистить недоступные ссылки: {affectedLinks}.";
    }

    private async Task ToggleAutoConnectAsync()
    {
        var existing = SelectedConnection!;
        // The record copy toggles the flag. It is persisted before the list and the selection are
        // replaced.
        var updated = existing with { AutoConnect = !existing.AutoConnect };
        await _connections.SaveAsync(updated);
        var index = Connections.IndexOf(existing);
        Connections[index] = updated;
        SelectedConnection = updated;
        // Raised explicitly in case the selection change does not announce the derived text.
        OnPropertyChanged(nameof(SelectedAutoConnectText));
        StatusMessage = updated.AutoConnect ? $"«{updated.Name}» будет подключаться автоматически" : $"Автоподключение «{updated.Name}» выключено";
    }

    private async Task TestConnectionAsync()
    {
        // Opens a full session. Disposing its storage after the listing closes it, and a
        // successful listing is the test result.
        var session = await _sessions.OpenAsync(SelectedConnection!.Id);
        await using var storage = session.Storage;
        // The reported object count comes from the first returned page only.
        var page = await storage.ListAsync(new ObjectListRequest("", null, 1, true));
        StatusMessage = $"Соединение с «{session.DisplayName}» установлено";
        _dialogs.ShowInformation($"Подключение успешно. Bucket доступен, получено объектов: {page.Entries.Count}.");
    }

    /// <summary>
    /// Loads the first page when no continuation token is given.
    /// </summary>
    private Task LoadObjectsAsync(string? continuationToken = null) => LoadWorkspaceObjectsAsync(continuationToken);
}
