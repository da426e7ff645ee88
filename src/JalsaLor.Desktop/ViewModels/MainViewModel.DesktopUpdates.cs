/*
 * Backs several parts of the main window: revealing the previewed object in Explorer, stepping
 * through preview choices, S3 provider presets for the connection form, saving an object to a
 * local file, and the in-app desktop update workflow. Update state lives in a few flags and fields
 * (_desktopRelease, busy, ready, error, percent) that NotifyDesktopUpdateState republishes
 * together, along with the availability of all five update commands. The Transfers collection
 * feeds into that state: handlers attached in InitializeDesktopUpdates follow each transfer's
 * state, so installing stays blocked while any transfer can still be cancelled.
 * DisposeDesktopUpdates detaches those handlers. The remaining members are bindable properties for
 * pages, the preview pane, search, and the selected connection summary.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalsaLor.Client.Core.Media;
using JalsaLor.Client.Core.Workspace;
using JalsaLor.Desktop.Services;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    // Preview opens/focuses the item explicitly. Launching or refreshing
    // Explorer never executes an arbitrary S3 object.
    private async Task ShowPreviewInExplorerAsync()
    {
        // Both the previewed entry and its connection id must be set; otherwise the method returns
        // quietly without an error.
        if (PreviewEntry is not { } entry || PreviewConnectionId is not { } connectionId)
            return;
        // The connection may have been removed after the preview opened, so a missing id becomes a
        // user-facing InvalidOperationException.
        var connection = Connections.FirstOrDefault(item => item.Id == connectionId)
            ?? throw new InvalidOperationException("Хранилище оригинала больше не подключено к приложению.");
        // A null mount point means the storage is not mounted yet. It is mounted on demand, which
        // needs an assigned drive letter.
        var mount = _mounts.GetMountPoint(connectionId);
        if (mount is null)
        {
            if (connection.DriveLetter is null)
                throw new InvalidOperationException("Задайте букву диска в разделе «Диски», чтобы открыть оригинал в Проводнике.");
            StatusMessage = $"Подключение диска {connection.DriveLetter}: для Проводника…";
            // MountAsync gets a token that cancels after 30 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                mount = await _mounts.MountAsync(connection, timeout.Token);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                // The catch filter converts only the timeout's own cancellation into a
                // TimeoutException; any other cancellation propagates unchanged.
                throw new TimeoutException("Подключение диска не завершилось за 30 секунд. Проверьте доступность хранилища.");
            }
            // Drive bindings are refreshed only after a fresh mount; the already-mounted path
            // skips this.
            OnPropertyChanged(nameof(DriveStatus));
            OnPropertyChanged(nameof(MountedConnectionIds));
            OnPropertyChanged(nameof(MountStatusText));
        }
        // The Explorer path is built from the mount point and the object key, so Explorer selects
        // the item on the mounted drive.
        await _explorer.ShowAndSelectAsync(WindowsFileExplorer.GetMountedItemPath(mount, entry.Key));
        StatusMessage = "Выделено в Проводнике: " + entry.Name;
    }
    /// <summary>
    /// Re-reads the derived choice list and position text and re-queries previous/next; the
    /// null-conditional calls tolerate commands that are not yet assigned.
    /// </summary>
    private void NotifyPreviewChoices()
    {
        OnPropertyChanged(nameof(PreviewItems));
        OnPropertyChanged(nameof(PreviewPositionText));
        PreviousPreviewCommand?.NotifyCanExecuteChanged();
        NextPreviewCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Does not load anything itself. It changes the selection: on tab 1 it matches an album member
    /// by both connection id and key, otherwise an object by key alone. An unmatched choice sets
    /// the selection to null. It then returns whatever task _selectionPreviewTask holds after the
    /// assignment.
    /// </summary>
    private Task SelectPreviewAsync(PreviewChoice choice)
    {
        if (SelectedTabIndex == 1)
        {
            SelectedAlbumMember = AlbumMembers.FirstOrDefault(member =>
                member.Reference.ConnectionId == choice.ConnectionId &&
                member.Reference.Key == choice.Entry.Key);
        }
        else
        {
            SelectedObject = Objects.FirstOrDefault(entry => entry.Key == choice.Entry.Key);
        }

        return _selectionPreviewTask;
    }

    private async Task MovePreviewAsync(int offset)
    {
        var choices = PreviewItems;
        // With zero or one choice there is nowhere to move.
        if (choices.Count < 2) return;
        int current = choices.ToList().FindIndex(item => item.IsSelected);
        // Wraps around the list. With 5 choices, current 4 and offset +1 gives (4+1+5)%5 = 0. With
        // no selection, current -1 is treated as 0, so offset -1 gives (0-1+5)%5 = 4. Adding Count
        // keeps the left operand non-negative for offset -1.
        int next = (Math.Max(0, current) + offset + choices.Count) % choices.Count;
        await SelectPreviewAsync(choices[next]);
    }

    /// <summary>
    /// Clearing PreviewPath makes the image and video flags false, so the placeholder shows with
    /// the error. NotifyPreviewProperties then republishes the preview bindings.
    /// </summary>
    internal void ReportPreviewError(string message)
    {
        PreviewPath = null;
        PreviewError = message;
        IsPreviewLoading = false;
        NotifyPreviewProperties();
    }

    public AsyncRelayCommand UseYandexCloudCommand { get; private set; } = null!;
    public AsyncRelayCommand UseCustomS3Command { get; private set; } = null!;

    /// <summary>
    /// Read-only for bindings; it changes only through SetYandexConnectionForm.
    /// </summary>
    public bool IsYandexConnectionForm
    {
        get => _isYandexConnectionForm;
    }

    public bool IsCustomS3ConnectionForm => !IsYandexConnectionForm;

    /// <summary>
    /// The three hint texts follow the form flag and are re-raised by SetYandexConnectionForm when
    /// it changes.
    /// </summary>
    public string S3EndpointHint => IsYandexConnectionForm
        ? "Для нашего клиента: https://s3.yandexcloud.net. Регион: ru-central1."
        : "Полный HTTPS-адрес из настроек вашего провайдера. Для Amazon AWS S3 можно оставить пустым.";

    public string S3AccessKeyHint => IsYandexConnectionForm
        ? "Идентификатор статического ключа сервисного аккаунта Yandex Cloud."
        : "Идентификатор ключа доступа к S3.";

    public string S3SecretKeyHint => IsYandexConnectionForm
        ? "Секрет статического ключа. Яндекс показывает его только при создании."
        : "Секретный ключ доступа к S3.";

    private void InitializeS3ProviderPresets()
    {
        // The Yandex preset overwrites endpoint, region and path-style addressing. It sets the
        // name only when it is blank, so a name the user typed is kept. Both preset commands are
        // disabled while IsBusy.
        UseYandexCloudCommand = new AsyncRelayCommand(() =>
        {
            SetYandexConnectionForm(true);
            Endpoint = "https://s3.yandexcloud.net";
            Region = "ru-central1";
            ForcePathStyle = true;
            if (string.IsNullOrWhiteSpace(Name))
                Name = "Yandex Cloud";
            return Task.CompletedTask;
        }, () => !IsBusy);

        // Switching to a custom provider only flips the form; endpoint, region and the other
        // fields keep their current values.
        UseCustomS3Command = new AsyncRelayCommand(() =>
        {
            SetYandexConnectionForm(false);
            return Task.CompletedTask;
        }, () => !IsBusy);
    }

    private void DetectS3Provider(string endpoint)
    {
        // An empty or relative endpoint fails to parse and leaves uri null, which selects the
        // custom form.
        var uri = Uri.TryCreate(endpoint, UriKind.Absolute, out var parsed) ? parsed : null;
        bool isYandex = uri is not null &&
            (string.Equals(uri.Host, "s3.yandexcloud.net", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(uri.Host, "storage.yandexcloud.net", StringComparison.OrdinalIgnoreCase));
        SetYandexConnectionForm(isYandex);
    }

    private void SetYandexConnectionForm(bool value)
    {
        // SetProperty returns false when the value is unchanged, so the dependent notifications
        // fire only on a real switch.
        if (!SetProperty(ref _isYandexConnectionForm, value, nameof(IsYandexConnectionForm))) return;
        OnPropertyChanged(nameof(IsCustomS3ConnectionForm));
        OnPropertyChanged(nameof(S3EndpointHint));
        OnPropertyChanged(nameof(S3AccessKeyHint));
        OnPropertyChanged(nameof(S3SecretKeyHint));
    }

    public VideoOrientation? PreviewOrientation { get; private set; }

    /// <summary>
    /// Streams an object to a local file while showing progress as a new transfer at the top of the
    /// list. It writes to a temporary file, verifies the byte count, moves the file over the
    /// destination, records it in the local-originals index, and refreshes the preview if it shows
    /// the same object. Failures mark the transfer and rethrow.
    /// </summary>
    private async Task DownloadFileAsync(Guid connectionId, ObjectEntry entry, string destination)
    {
        var transfer = new TransferItem(entry.Name, false, entry.Size);
        Transfers.Insert(0, transfer);
        // The unique suffix lets FileMode.CreateNew succeed beside an existing file. For example,
        // "C:\a.jpg" becomes "C:\a.jpg.<32 hex digits>.part", and the destination is untouched
        // until the move.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            var session = await _sessions.OpenAsync(connectionId, transfer.CancellationToken);
            // Disposes the session's storage when the method exits, after the source stream
            // (declared later) is disposed.
            await using var _ = session.Storage;
            await using var source = await session.Storage.OpenReadAsync(entry.Key, transfer.CancellationToken);
            // The explicit using block closes the file before File.Move; the handle is opened with
            // FileShare.None, so it must be released first.
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                byte[] buffer = new byte[128 * 1024];
                long received = 0;
                // Progress is reported at most once per 100 ms of TickCount64, not on every 128 KB
                // chunk.
                long reportAt = Environment.TickCount64;
                int read;
                while ((read = await source.ReadAsync(buffer, transfer.CancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), transfer.CancellationToken);
                    received += read;
                    if (Environment.TickCount64 - reportAt >= 100)
                    {
                        transfer.Report(received);
                        reportAt = Environment.TickCount64;
                    }
                }
                // Any length other than the listed size, shorter or longer, is rejected; the
                // finally block then removes the partial file.
                if (received != entry.Size)
                    throw new IOException("Файл получен не полностью. Повторите скачивание.");
            }
            // A cancellation that arrives after the last read still stops the download before the
            // destination is replaced.
            transfer.CancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite: true);
            // Предпросмотры не должны заново скачивать файл, который уже
            // сохранён пользователем.
            _localOriginals ??= new LocalOriginalIndex(Path.Combine(DataDirectory, "local-originals.json"));
            // The local copy is remembered only if the connection still exists.
            if (Connections.FirstOrDefault(item => item.Id == connectionId) is { } connection)
                await _localOriginals.RememberAsync(connection, entry, destination, transfer.CancellationToken);
            transfer.Complete();
            // If the saved object is the one being previewed, the preview is reloaded, and an open
            // media viewer is pointed at the new path.
            if (PreviewConnectionId == connectionId && PreviewEntry?.Key == entry.Key)
            {
                await LoadSelectionPreviewAsync(entry);
                if (IsMediaPreviewOpen)
                    MediaPreviewPath = PreviewPath;
            }
        }
        catch (OperationCanceledException)
        {
            // Both catch blocks mark the transfer as failed with a short status and rethrow, so
            // the caller still sees the exception.
            transfer.Fail("Отменено");
            throw;
        }
        catch (Exception)
        {
            transfer.Fail("Ошибка скачивания");
            throw;
        }
        finally
        {
            // After a successful move the temporary file no longer exists; in every other outcome
            // this removes it.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    public AsyncRelayCommand CheckDesktopUpdatesCommand { get; private set; } = null!;
    public AsyncRelayCommand DownloadDesktopUpdateCommand { get; private set; } = null!;
    public AsyncRelayCommand InstallDesktopUpdateCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelDesktopUpdateCommand { get; private set; } = null!;
    public AsyncRelayCommand OpenDesktopInstallerCommand { get; private set; } = null!;
    /// <summary>
    /// Raised at the end of InstallDesktopUpdateAsync, after the install has been scheduled.
    /// </summary>
    public event EventHandler? UpdateRestartRequested;

    public string DesktopUpdateCurrentVersion =>
        GetType().Assembly.GetName().Version?.ToString(3) + " beta";
    /// <summary>
    /// Preview mode is detected by the service's runtime type.
    /// </summary>
    public bool IsDesktopUpdatePreview => _desktopUpdateService is DiagnosticDesktopUpdates;
    public bool IsDesktopBootstrapRequired => IsLiveMode && !_desktopUpdateService.IsManagedInstallation;

    /// <summary>
    /// The busy and ready setters republish the whole update state on change; the error setter
    /// raises only its own property.
    /// </summary>
    public bool IsDesktopUpdateBusy
    {
        get => _desktopUpdateBusy;
        private set { if (SetProperty(ref _desktopUpdateBusy, value)) NotifyDesktopUpdateState(); }
    }

    public bool IsDesktopUpdateReady
    {
        get => _desktopUpdateReady;
        private set { if (SetProperty(ref _desktopUpdateReady, value)) NotifyDesktopUpdateState(); }
    }

    public bool IsDesktopUpdateError
    {
        get => _desktopUpdateError;
        private set => SetProperty(ref _desktopUpdateError, value);
    }

    /// <summary>
    /// Download is offered only when a release is known and is neither downloaded nor being
    /// processed.
    /// </summary>
    public bool HasDesktopUpdateDownload => _desktopRelease is not null && !IsDesktopUpdateReady && !IsDesktopUpdateBusy;
    public bool ShowDesktopUpdateProgress => IsDesktopUpdateBusy || IsDesktopUpdateReady;
    /// <summary>
    /// The progress bar is indeterminate while busy with no known release, as during a check that
    /// started without one.
    /// </summary>
    public bool IsDesktopUpdateIndeterminate => IsDesktopUpdateBusy && _desktopRelease is null;
    public string DesktopUpdateStatus { get => _desktopUpdateStatus; private set => SetProperty(ref _desktopUpdateStatus, value); }
    public string DesktopUpdateNotes => _desktopRelease?.Notes ?? string.Empty;
    public bool HasDesktopUpdateNotes => !string.IsNullOrWhiteSpace(DesktopUpdateNotes);
    public int DesktopUpdatePercent { get => _desktopUpdatePercent; private set => SetProperty(ref _desktopUpdatePercent, value); }
    /// <summary>
    /// Checked in priority order: preview mode first, then any cancellable transfer, then the
    /// normal restart notice.
    /// </summary>
    public string DesktopUpdateInstallHint => IsDesktopUpdatePreview
        ? "Это предпросмотр интерфейса. Установка обновлений здесь недоступна."
        : Transfers.Any(item => item.CanCancel)
            ? "Дождитесь завершения передач перед установкой."
            : "Обновление установится с перезапуском. Подключения и настройки сохранятся.";

    /// <summary>
    /// A null service keeps the one already in the field. The install command runs through RunAsync
    /// and requires a ready update with no busy state and no cancellable transfers. Subscribing to
    /// Transfers keeps that last condition current.
    /// </summary>
    private void InitializeDesktopUpdates(IDesktopUpdateService? service)
    {
        if (service is not null) _desktopUpdateService = service;
        CheckDesktopUpdatesCommand = new AsyncRelayCommand(CheckDesktopUpdatesAsync, () =>
            IsLiveMode && !IsDesktopUpdateBusy && _desktopUpdateService.IsManagedInstallation);
        DownloadDesktopUpdateCommand = new AsyncRelayCommand(DownloadDesktopUpdateAsync, () => IsLiveMode && HasDesktopUpdateDownload);
        InstallDesktopUpdateCommand = new AsyncRelayCommand(() => RunAsync(InstallDesktopUpdateAsync),
            () => !IsDesktopUpdatePreview && IsLiveMode && IsDesktopUpdateReady && !IsDesktopUpdateBusy && !IsBusy &&
                  !Transfers.Any(item => item.CanCancel));
        CancelDesktopUpdateCommand = new AsyncRelayCommand(() =>
        {
            _desktopUpdateCancellation?.Cancel();
            return Task.CompletedTask;
        }, () => IsDesktopUpdateBusy);
        OpenDesktopInstallerCommand = new AsyncRelayCommand(() => RunAsync(() =>
        {
            _desktopUpdateService.OpenInstallerDownload();
            return Task.CompletedTask;
        }), () => IsLiveMode);
        Transfers.CollectionChanged += UpdateTransfersChanged;
    }

    public Task CheckDesktopUpdatesOnStartupAsync()
    {
        // Demo mode and unmanaged installations skip the automatic check entirely.
        if (IsDemoMode || !_desktopUpdateService.IsManagedInstallation)
            return Task.CompletedTask;
        return CheckDesktopUpdatesCommand.ExecuteAsync(null);
    }

    private void UpdateTransfersChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Handlers move with the items: removed transfers are detached and added ones attached, so
        // later state changes of each listed transfer reach the update commands.
        if (args.OldItems is not null)
            foreach (TransferItem item in args.OldItems) item.PropertyChanged -= UpdateTransferStateChanged;
        if (args.NewItems is not null)
            foreach (TransferItem item in args.NewItems) item.PropertyChanged += UpdateTransferStateChanged;
        NotifyDesktopUpdateState();
    }

    private void UpdateTransferStateChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only State and CanCancel trigger a refresh; other property changes, such as progress, do
        // not.
        if (args.PropertyName is nameof(TransferItem.State) or nameof(TransferItem.CanCancel))
            NotifyDesktopUpdateState();
    }

    /// <summary>
    /// Central refresh for everything derived from update or transfer state. The null-conditional
    /// calls tolerate use before InitializeDesktopUpdates assigns the commands.
    /// </summary>
    private void NotifyDesktopUpdateState()
    {
        OnPropertyChanged(nameof(HasDesktopUpdateDownload));
        OnPropertyChanged(nameof(ShowDesktopUpdateProgress));
        OnPropertyChanged(nameof(IsDesktopUpdateIndeterminate));
        OnPropertyChanged(nameof(DesktopUpdateNotes));
        OnPropertyChanged(nameof(HasDesktopUpdateNotes));
        OnPropertyChanged(nameof(DesktopUpdateInstallHint));
        OnPropertyChanged(nameof(IsDesktopBootstrapRequired));
        CheckDesktopUpdatesCommand?.NotifyCanExecuteChanged();
        DownloadDesktopUpdateCommand?.NotifyCanExecuteChanged();
        InstallDesktopUpdateCommand?.NotifyCanExecuteChanged();
        CancelDesktopUpdateCommand?.NotifyCanExecuteChanged();
        OpenDesktopInstallerCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Cancels and disposes any running check or download before creating a new source, so only the
    /// newest operation holds a live token. It also clears the error flag and sets busy, which
    /// republishes the state.
    /// </summary>
    private CancellationToken BeginDesktopUpdateOperation()
    {
        _desktopUpdateCancellation?.Cancel();
        _desktopUpdateCancellation?.Dispose();
        _desktopUpdateCancellation = new CancellationTokenSource();
        IsDesktopUpdateError = false;
        IsDesktopUpdateBusy = true;
        return _desktopUpdateCancellation.Token;
    }

    private async Task CheckDesktopUpdatesAsync()
    {
        var token = BeginDesktopUpdateOperation();
        DesktopUpdateStatus = "Проверяем новые версии…";
        try
        {
            // _desktopRelease is replaced only on success; a cancelled or failed check keeps the
            // previous release. A null result means no newer version.
            _desktopRelease = await _desktopUpdateService.CheckAsync(token);
            // A release the service reports as already downloaded is shown as ready at 100%.
            IsDesktopUpdateReady = _desktopRelease?.IsDownloaded == true;
            DesktopUpdatePercent = IsDesktopUpdateReady ? 100 : 0;
            DesktopUpdateStatus = _desktopRelease is null
                ? "У вас последняя версия JalsaLor"
                : IsDesktopUpdateReady
                    ? "Обновление готово к установке"
                    : "Доступна версия " + _desktopRelease.Version;
        }
        catch (OperationCanceledException)
        {
            DesktopUpdateStatus = "Проверка отменена. Можно повторить позже.";
        }
        catch (Exception ex)
        {
            IsDesktopUpdateError = true;
            DesktopUpdateStatus = "Не удалось проверить обновления. Проверьте интернет и повторите попытку.";
            OperationFailed(_logger, ex.Message, ex);
        }
        finally
        {
            // Busy is cleared in every outcome, and the state is republished so notes and download
            // availability reflect the new release.
            IsDesktopUpdateBusy = false;
            NotifyDesktopUpdateState();
        }
    }

    private async Task DownloadDesktopUpdateAsync()
    {
        var token = BeginDesktopUpdateOperation();
        DesktopUpdatePercent = 0;
        DesktopUpdateStatus = "Скачиваем обновление…";
        // Progress values that arrive after cancellation or after busy clears are dropped. The
        // rest are clamped, so 130 shows as 100 and -5 as 0.
        var progress = new Progress<int>(value =>
        {
            if (!token.IsCancellationRequested && IsDesktopUpdateBusy) DesktopUpdatePercent = Math.Clamp(value, 0, 100);
        });
        try
        {
            await _desktopUpdateService.DownloadAsync(progress, token);
            // A download that returns normally after cancellation is still treated as cancelled
            // and never marked ready.
            token.ThrowIfCancellationRequested();
            IsDesktopUpdateReady = true;
            DesktopUpdatePercent = 100;
            DesktopUpdateStatus = "Обновление готово к установке";
        }
        catch (OperationCanceledException)
        {
            DesktopUpdateStatus = "Скачивание отменено. Установленная версия продолжает работать.";
        }
        catch (Exception ex)
        {
            IsDesktopUpdateError = true;
            DesktopUpdateStatus = "Не удалось скачать или проверить обновление. Повторите попытку.";
            OperationFailed(_logger, ex.Message, ex);
        }
        finally
        {
            // Clearing busy through its setter republishes the update state.
            IsDesktopUpdateBusy = false;
        }
    }

    private async Task InstallDesktopUpdateAsync()
    {
        // Re-checked here because transfers can start after the command's CanExecute was
        // evaluated.
        if (Transfers.Any(item => item.CanCancel))
            throw new InvalidOperationException("Дождитесь завершения передач.");
        // ToArray takes a snapshot before the awaits. Every mounted connection is unmounted one by
        // one before the install is scheduled.
        foreach (var connection in Connections.Where(item => _mounts.IsMounted(item.Id)).ToArray())
            await _mounts.UnmountAsync(connection.Id);
        OnPropertyChanged(nameof(DriveStatus));
        OnPropertyChanged(nameof(MountedConnectionIds));
        _desktopUpdateService.ScheduleInstallAndRestart();
        DesktopUpdateStatus = "Перезапускаем JalsaLor…";
        UpdateRestartRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns every update field to its idle values and restores the default status text.
    /// </summary>
    internal void ResetDiagnosticDesktopUpdate()
    {
        _desktopRelease = null;
        IsDesktopUpdateReady = false;
        IsDesktopUpdateBusy = false;
        IsDesktopUpdateError = false;
        DesktopUpdatePercent = 0;
        DesktopUpdateStatus = "Проверяйте и устанавливайте новые версии прямо здесь.";
        NotifyDesktopUpdateState();
    }

    /// <summary>
    /// Cancels and disposes any running update operation and detaches the collection handler and
    /// each transfer's handler.
    /// </summary>
    private void DisposeDesktopUpdates()
    {
        _desktopUpdateCancellation?.Cancel();
        _desktopUpdateCancellation?.Dispose();
        Transfers.CollectionChanged -= UpdateTransfersChanged;
        foreach (var transfer in Transfers)
            transfer.PropertyChanged -= UpdateTransferStateChanged;
    }

    internal bool IsRefreshingFileSelection => _updatingFileSelection;
    public event EventHandler? FileSelectionRefreshRequested;
    public AsyncRelayCommand BackCommand { get; private set; } = null!;
    public AsyncRelayCommand ForwardCommand { get; private set; } = null!;
    public AsyncRelayCommand TogglePreviewCommand { get; private set; } = null!;
    public AsyncRelayCommand ToggleMediaFilterCommand { get; private set; } = null!;
    /// <summary>
    /// Visible objects are rebuilt only when the filter value actually changes.
    /// </summary>
    public bool IsMediaOnlyFilter
    {
        get => _isMediaOnlyFilter;
        private set { if (SetProperty(ref _isMediaOnlyFilter, value)) RebuildVisibleObjects(); }
    }
    public AsyncRelayCommand OpenLargePreviewCommand { get; private set; } = null!;
    public AsyncRelayCommand OpenExternalCommand { get; private set; } = null!;
    public AsyncRelayCommand<FolderNode> BrowseFolderCommand { get; private set; } = null!;
    public AsyncRelayCommand<StorageConnection> BrowseConnectionCommand { get; private set; } = null!;
    public AsyncRelayCommand<TransferItem> CancelTransferCommand { get; private set; } = null!;
    public AsyncRelayCommand ShowFilesCommand { get; private set; } = null!;
    public AsyncRelayCommand ShowDisksCommand { get; private set; } = null!;
    public AsyncRelayCommand ShowAlbumsCommand { get; private set; } = null!;
    public AsyncRelayCommand ShowTransfersCommand { get; private set; } = null!;
    public AsyncRelayCommand ShowSettingsPageCommand { get; private set; } = null!;

    public bool IsDisksPage
    {
        get => _isDisksPage;
        private set => SetProperty(ref _isDisksPage, value);
    }

    public bool IsTransfersPage
    {
        get => _isTransfersPage;
        private set => SetProperty(ref _isTransfersPage, value);
    }

    /// <summary>
    /// Tabs 0 and 1 count as the file workspace only when neither the disks nor the transfers page
    /// is shown; the albums flag ignores those two pages.
    /// </summary>
    public bool IsFilesPage => SelectedTabIndex == 0 && !IsDisksPage && !IsTransfersPage;
    public bool IsAlbumsPage => SelectedTabIndex == 1;
    public bool IsFileWorkspace => SelectedTabIndex is 0 or 1 && !IsDisksPage && !IsTransfersPage;
    public bool IsSettingsPage => SelectedTabIndex == 3;

    public bool IsListing
    {
        get => _isListing;
        // A change in listing state re-evaluates command availability through NotifyCommands.
        private set { if (SetProperty(ref _isListing, value)) NotifyCommands(); }
    }

    public bool IsPreviewLoading
    {
        get => _isPreviewLoading;
        private set
        {
            // Download and open-externally depend on preview loading, so they are re-queried when
            // it changes.
            if (SetProperty(ref _isPreviewLoading, value))
            {
                DownloadPreviewCommand?.NotifyCanExecuteChanged();
                OpenPreviewExternalCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsPreviewPaneOpen
    {
        get => _isPreviewPaneOpen;
        set => SetProperty(ref _isPreviewPaneOpen, value);
    }

    public string SearchText
    {
        get => _searchText;
        // Each real change of the search text rebuilds the visible object list.
        set { if (SetProperty(ref _searchText, value)) RebuildVisibleObjects(); }
    }

    /// <summary>
    /// Shows the fixed albums title only at the album root, where the prefix is empty.
    /// </summary>
    public string FolderTitle => IsAlbumsPage && CurrentPrefix.Length == 0
        ? "Альбомы"
        : FilePresentation.FolderTitle(CurrentPrefix);
    public string ObjectCountText => $"{VisibleObjects.Count} объектов";
    public string PreviewTitle => PreviewEntry?.Name ?? "Быстрый просмотр";
    public string PreviewMetadata => PreviewEntry switch
    {
        null => "Выберите файл или папку",
        { IsDirectory: true } => "Папка в облаке",
        var item => item.TypeDisplay + " · " + item.SizeDisplay
    };
    /// <summary>
    /// Shows local time with the current culture's month name and a 24-hour clock, or a dash when
    /// no date is known.
    /// </summary>
    public string PreviewModified => PreviewEntry?.LastModified?.ToLocalTime().ToString("dd MMMM yyyy, HH:mm",
        System.Globalization.CultureInfo.CurrentCulture) ?? "—";
    public string? PreviewPath { get => _previewPath; private set => SetProperty(ref _previewPath, value); }
    public string? PreviewError { get => _previewError; private set => SetProperty(ref _previewError, value); }
    /// <summary>
    /// Image and video modes need both the right kind of entry and a loaded local path; otherwise,
    /// including while loading or after an error, the placeholder shows.
    /// </summary>
    public bool IsPreviewImage => PreviewEntry?.IsImage == true && PreviewPath is not null;
    public bool IsPreviewVideo => PreviewEntry?.IsVideo == true && PreviewPath is not null;
    public string? PreviewVideoPath => IsPreviewVideo ? PreviewPath : null;
    public bool IsPreviewPlaceholder => !IsPreviewImage && !IsPreviewVideo;
    public string PreviewGlyph => PreviewEntry?.IconGlyph ?? "\uE8B9";
    /// <summary>
    /// Builds a new array on each read. On tab 1 it lists album members only while an album is
    /// open, marking the one equal to SelectedAlbumMember. Otherwise it lists media objects of the
    /// selected connection, marked by key.
    /// </summary>
    public IReadOnlyList<PreviewChoice> PreviewItems => SelectedTabIndex == 1
        ? IsAlbumContentsOpen
            ? AlbumMembers.Select(member => new PreviewChoice(member.Reference.ConnectionId, member.Entry, member == SelectedAlbumMember)).ToArray()
            : []
        : SelectedConnection is { } connection
            ? MediaObjects.Select(entry => new PreviewChoice(connection.Id, entry, entry.Key == SelectedObject?.Key)).ToArray()
            : [];
    public string PreviewPositionText
    {
        get
        {
            var choices = PreviewItems;
            var index = choices.ToList().FindIndex(item => item.IsSelected);
            // Position is 1-based: the third of seven choices reads "3 из 7". With no selected
            // item the text is empty.
            return index < 0 ? string.Empty : $"{index + 1} из {choices.Count}";
        }
    }
    public string PreviewSourceText
    {
        get
        {
            if (PreviewEntry is not { } entry || PreviewConnectionId is not Guid connectionId) return string.Empty;
            var connection = Connections.FirstOrDefault(item => item.Id == connectionId);
            if (connection is null) return "Подключение удалено";
            // The folder part is everything before the last slash: key "photos/trip/a.jpg" gives
            // "Name · photos/trip". A key without a slash shows only the connection name.
            var separator = entry.Key.LastIndexOf('/');
            return separator < 0 ? connection.Name : $"{connection.Name} · {entry.Key[..separator]}";
        }
    }
    public string SelectedConnectionName => SelectedConnection?.Name ?? "Выберите хранилище";
    /// <summary>
    /// Appends a colon to the drive letter, or shows a dash when none is assigned.
    /// </summary>
    public string SelectedConnectionLetter => SelectedConnection?.DriveLetter is { } letter ? $"{letter}:" : "—";
    public string SelectedConnectionKind =>
        SelectedConnection?.Kind == StorageConnectionKind.JalmeTorCloud
            ? "JalmeTor Cloud"
            : "S3-хранилище";
    public string MountStatusText => SelectedConnection is not null && _mounts.IsMounted(SelectedConnection.Id)
        ? "Подключён"
        : "Не подключён";
    public bool HasSelection => SelectedObject is not null;
    public bool HasObjects => VisibleObjects.Count > 0;
    /// <summary>
    /// The empty-state flag stays false while a listing is in progress.
    /// </summary>
    public bool HasNoObjects => !HasObjects && !IsListing;
}
