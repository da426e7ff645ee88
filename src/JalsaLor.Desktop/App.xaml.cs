/*
 * Starts the desktop app as a single instance per mode, builds the service container, shows the
 * main window with a tray icon, and loads data. OnStartup picks the run mode from the "--demo"
 * argument and environment variables. It claims a named mutex, or signals the running instance and
 * exits. It then resolves the data directory, registers services, shows the window and initializes
 * storage and the view model. In UI diagnostic runs it drives scripted views and saves a
 * screenshot. Dispose and OnExit release the kernel objects, the tray icon and the container.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using JalsaLor.Desktop.Services;
using JalsaLor.Desktop.ViewModels;
using JalsaLor.FileSystem;
using JalsaLor.Infrastructure.Demo;
using JalsaLor.Infrastructure.Logging;
using JalsaLor.Infrastructure.JalmeTor;
using JalsaLor.Infrastructure.Persistence;
using JalsaLor.Infrastructure.Security;
using JalsaLor.Infrastructure.Sessions;
using JalsaLor.Storage.S3;
using WinForms = System.Windows.Forms;
using SystemIcons = System.Drawing.SystemIcons;
using Wpf = System.Windows;

namespace JalsaLor.Desktop;

public partial class App : Wpf::Application, IDisposable
{
    /// <summary>
    /// The "Local\" prefix scopes the name to the current session. OnStartup appends a mode suffix,
    /// so demo and diagnostic runs do not block a normal instance.
    /// </summary>
    private const string InstanceMutexName = @"Local\JalsaLor.Desktop.Instance";
    /// <summary>
    /// The second instance signals this event so the first one can bring its window forward.
    /// </summary>
    private const string ShowWindowEventName = @"Local\JalsaLor.Desktop.ShowWindow";

    /// <summary>
    /// Built once in OnStartup and disposed in OnExit after the app's own handles are released.
    /// </summary>
    private ServiceProvider? _services;
    private WinForms::NotifyIcon? _trayIcon;
    private System.Drawing.Icon? _trayApplicationIcon;
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showWindowEvent;
    private RegisteredWaitHandle? _showWindowRegistration;
    /// <summary>
    /// True only while this process holds the mutex. Dispose reads it, because releasing a mutex
    /// the process does not own throws.
    /// </summary>
    private bool _ownsInstanceMutex;
    /// <summary>
    /// Set by the tray Exit item and by an update restart. While it is false, closing the window
    /// only hides it to the tray.
    /// </summary>
    private bool _exitRequested;

    /// <summary>
    /// The order matters: claim the instance, resolve the data directory, register services, show
    /// the window, then await data initialization. Any exception after the directory is resolved
    /// ends in the startup-error block at the bottom.
    /// </summary>
    protected override async void OnStartup(Wpf::StartupEventArgs e)
    {
        base.OnStartup(e);
        var demoMode = e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase);
        var headlessDiagnostic = string.Equals(Environment.GetEnvironmentVariable("JALSALOR_HEADLESS_DIAGNOSTIC"), "1", StringComparison.Ordinal);
        var uiDiagnostic = string.Equals(Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC"), "1", StringComparison.Ordinal);
        var keepDiagnosticWindowOpen = uiDiagnostic && Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_KEEP_OPEN") == "1";
        var diagnosticsInstance = Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_INSTANCE");
        if (string.IsNullOrWhiteSpace(diagnosticsInstance))
        {
            diagnosticsInstance = "UiDiagnostic";
        }

        // UI diagnostic takes priority over demo. With no instance variable set, a UI diagnostic
        // run uses ".UiDiagnostic", giving "Local\JalsaLor.Desktop.Instance.UiDiagnostic". A demo
        // run uses ".Demo", and a normal run has no suffix.
        var diagnosticSuffix = uiDiagnostic ? $".{diagnosticsInstance}" : demoMode ? ".Demo" : string.Empty;
        var instanceMutexName = InstanceMutexName + diagnosticSuffix;
        var showWindowEventName = ShowWindowEventName + diagnosticSuffix;
        // The event is created before the ownership check, so a losing instance can still signal
        // it. With AutoReset, each Set wakes one wait and then resets.
        _showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, showWindowEventName);
        _instanceMutex = new Mutex(false, instanceMutexName);
        try
        {
            // A zero timeout makes the check non-blocking. The result is false at once when
            // another process holds the mutex.
            _ownsInstanceMutex = _instanceMutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means its last owner exited without releasing it. The wait still
            // gives this process ownership.
            _ownsInstanceMutex = true;
        }

        if (!_ownsInstanceMutex)
        {
            // The running instance's registered wait reacts to this signal and shows its window,
            // and this process exits.
            _showWindowEvent.Set();
            Shutdown();
            return;
        }

        var dataDirectory = Environment.GetEnvironmentVariable("JALSALOR_DATA_DIRECTORY");
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalsaLor");
        }

        if (demoMode)
        {
            // Demo data lives in a subfolder, so it never mixes with real connections, secrets or
            // cache.
            dataDirectory = Path.Combine(dataDirectory, "Demo");
        }

        // Writes the resolved path back, so any code in this process that reads the variable later
        // sees the same directory, including the Demo subfolder.
        Environment.SetEnvironmentVariable("JALSALOR_DATA_DIRECTORY", dataDirectory);

        // Hooked before any service is built, so exceptions on the dispatcher after this point are
        // logged. The handler leaves the event's Handled flag unset.
        DispatcherUnhandledException += (_, args) => RecordUnhandledException(dataDirectory, args.Exception);

        try
        {
            Directory.CreateDirectory(dataDirectory);

            var services = new ServiceCollection();
            services.AddLogging(builder => builder.AddProvider(new FileLoggerProvider(Path.Combine(dataDirectory, "Logs"))));
            services.AddSingleton(new SqliteConnectionRepository(Path.Combine(dataDirectory, "JalsaLor.db")));
            // The interface points to the same singleton, so the InitializeAsync call below
            // prepares the instance that consumers use.
            services.AddSingleton<JalsaLor.Domain.Connections.IConnectionRepository>(provider => provider.GetRequiredService<SqliteConnectionRepository>());
            services.AddSingleton<JalsaLor.Domain.Connections.ISecretStore>(new DpapiSecretStore(Path.Combine(dataDirectory, "Secrets")));
            services.AddSingleton<IS3ObjectStorageFactory, S3ObjectStorageFactory>();
            if (demoMode)
            {
                // This later registration of the same interface is the one the container resolves.
                // The demo repository therefore replaces the SQLite one for interface consumers,
                // while the SQLite singleton is still created and initialized.
                services.AddSingleton<JalsaLor.Domain.Connections.IConnectionRepository, DemoConnectionRepository>();
                services.AddSingleton(provider => new DemoStorageSessionProvider(
                    provider.GetRequiredService<JalsaLor.Domain.Connections.IConnectionRepository>(),
                    Path.Combine(dataDirectory, "Objects")));
                // Same pattern: the concrete type is resolved later for InitializeAsync, and the
                // interface must return that same initialized instance.
                services.AddSingleton<JalsaLor.Domain.Sessions.IStorageSessionProvider>(provider => provider.GetRequiredService<DemoStorageSessionProvider>());
            }
            else
            {
                services.AddSingleton<JalsaLor.Domain.Cloud.IJalmeTorCloudConnector, JalmeTorCloudConnector>();
                services.AddSingleton<JalsaLor.Domain.Sessions.IStorageSessionProvider, LocalS3SessionProvider>();
            }
            services.AddSingleton(new JalsaLorFileSystemOptions
            {
                CacheRootDirectory = Path.Combine(dataDirectory, "Cache"),
                RecoveryRootDirectory = Path.Combine(dataDirectory, "Recovery")
            });
            services.AddSingleton<IDriveMountManager, JalsaLorMountManager>();
            services.AddSingleton<IDesktopSettingsStore>(new JsonDesktopSettingsStore(Path.Combine(dataDirectory, "settings.json")));
            services.AddSingleton<IFileDialogService, WpfFileDialogService>();
            services.AddSingleton<IUserDialogService, WpfUserDialogService>();
            // Demo and diagnostic runs get the stub at the bottom of this class, so they never
            // change the Windows startup setting.
            if (demoMode || uiDiagnostic || headlessDiagnostic)
            {
                services.AddSingleton<IWindowsStartupService, DiagnosticStartupService>();
            }
            else
            {
                services.AddSingleton<IWindowsStartupService, WindowsStartupService>();
            }
            services.AddSingleton<MainViewModel>();
            if (uiDiagnostic)
            {
                services.AddSingleton<IDesktopUpdateService, DiagnosticDesktopUpdates>();
            }
            else
            {
                services.AddSingleton<IDesktopUpdateService, DesktopUpdateService>();
            }
            services.AddSingleton<MainWindow>();

            // Resolving MainWindow also builds its dependencies, including MainViewModel, as
            // singletons.
            _services = services.BuildServiceProvider();
            var window = _services.GetRequiredService<MainWindow>();
            if (demoMode)
            {
                window.Title = "JalsaLor — Демо без сети";
            }
            if (uiDiagnostic)
            {
                // When both flags are set, this assignment runs last and wins.
                window.Title = "JalsaLor — Предпросмотр интерфейса";
            }
            MainWindow = window;
            // Only normal and demo runs get the tray icon, the show-window listener and
            // hide-on-close behaviour.
            if (!headlessDiagnostic && !uiDiagnostic)
            {
                ConfigureTray(window);
                // The callback runs on a thread-pool thread each time the event is signalled,
                // because executeOnlyOnce is false. It must marshal to the dispatcher because the
                // window belongs to the UI thread.
                _showWindowRegistration = ThreadPool.RegisterWaitForSingleObject(
                    _showWindowEvent,
                    (_, _) => Dispatcher.BeginInvoke(() => ShowMainWindow(window)),
                    null,
                    Timeout.Infinite,
                    false);
                window.Closing += (_, eventArgs) =>
                {
                    if (_exitRequested)
                    {
                        return;
                    }

                    // Cancelling the close keeps the window object alive, so the tray and the show
                    // event can show it again.
                    eventArgs.Cancel = true;
                    window.Hide();
                    _trayIcon?.ShowBalloonTip(
                        2500,
                        "JalsaLor работает в фоне",
                        "Подключённый диск остаётся доступен. Дважды щёлкните значок в трее, чтобы открыть окно.",
                        WinForms::ToolTipIcon.Info);
                };
                window.Show();
            }
            else if (uiDiagnostic)
            {
                // The window is shown without taking focus from whatever the user is working in.
                window.ShowActivated = false;
                if (double.TryParse(
                    Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_WIDTH"),
                    out var diagnosticWidth))
                {
                    // TryParse uses the current culture. A requested size below the window's
                    // minimum is raised to that minimum.
                    window.Width = Math.Max(window.MinWidth, diagnosticWidth);
                }
                if (double.TryParse(
                    Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_HEIGHT"),
                    out var diagnosticHeight))
                {
                    window.Height = Math.Max(window.MinHeight, diagnosticHeight);
                }
                if (!keepDiagnosticWindowOpen)
                {
                    // Keep WPF rendering active without presenting a visible test window.
                    window.Left = -10000;
                    window.Top = -10000;
                }
                window.Show();
            }

            // The window is already visible here, so the UI appears while storage initializes.
            await _services.GetRequiredService<SqliteConnectionRepository>().InitializeAsync();
            if (demoMode)
            {
                // The demo provider is seeded for the fixed demo connection before the view model
                // loads.
                await _services.GetRequiredService<DemoStorageSessionProvider>().InitializeAsync(DemoConnectionRepository.ConnectionId);
            }
            var viewModel = _services.GetRequiredService<MainViewModel>();
            viewModel.IsDemoMode = demoMode;
            await viewModel.InitializeAsync();
            if (!uiDiagnostic && !headlessDiagnostic && !demoMode)
            {
                // Setting the flag first lets the Closing handler above allow the close instead of
                // hiding to the tray.
                viewModel.UpdateRestartRequested += (_, _) =>
                {
                    _exitRequested = true;
                    Shutdown();
                };
                viewModel.CheckDesktopUpdatesOnStartupAsync();
            }
            // Loads the listing for a connection selected during initialization. Diagnostic runs
            // skip this so they do not start storage calls.
            if (!uiDiagnostic && !headlessDiagnostic && viewModel.SelectedConnection is not null)
            {
                viewModel.RefreshCommand.Execute(null);
            }
            if (headlessDiagnostic)
            {
                // Exit code 0 tells a headless caller that initialization finished without an
                // exception.
                Shutdown(0);
            }
            if (uiDiagnostic)
            {
                if (string.Equals(Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SAMPLE"), "1", StringComparison.Ordinal))
                {
                    // Both helpers add nothing if the view model already holds connections or
                    // objects.
                    AddDiagnosticConnections(viewModel);
                    AddDiagnosticObjects(viewModel);
                }

                if (string.Equals(Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_VIEW"), "cards", StringComparison.Ordinal))
                {
                    viewModel.ShowCardViewCommand.Execute(null);
                }

                switch (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SETUP_PAGE"))
                {
                    case "own":
                        viewModel.NewConnectionCommand.Execute(null);
                        break;
                    case "cloud":
                        viewModel.ShowManagedCloudCommand.Execute(null);
                        break;
                }

                if (int.TryParse(Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_TAB"), out var tabIndex))
                {
                    // Indexes outside 0–4 are clamped, so 7 selects tab 4 and -1 selects tab 0.
                    viewModel.SelectedTabIndex = Math.Clamp(tabIndex, 0, 4);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "disks")
                {
                    viewModel.ShowDisksCommand.Execute(null);
                }

                var mediaPreviewPath = Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_MEDIA_PREVIEW");
                // The preview needs both an existing file and an image item to attach it to.
                // Otherwise the step is skipped.
                if (!string.IsNullOrWhiteSpace(mediaPreviewPath) && File.Exists(mediaPreviewPath))
                {
                    var imageItem = viewModel.MediaObjects.FirstOrDefault(item => item.IsImage);
                    if (imageItem is not null)
                    {
                        viewModel.ShowDiagnosticMediaPreview(imageItem, mediaPreviewPath);
                    }
                }

                // These section checks build on each other. "album-resize" shows the albums, opens
                // the selected album, then waits and checks the layout.
                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") is "albums" or "album-contents" or "album-resize")
                {
                    viewModel.ShowDiagnosticAlbums(mediaPreviewPath);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") is "album-contents" or "album-resize")
                {
                    viewModel.OpenSelectedAlbum();
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "album-resize")
                {
                    // The short pause lets the opened album lay out before its measurements are
                    // checked.
                    await Task.Delay(200);
                    await window.VerifyAlbumPreviewLayoutAsync(dataDirectory);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "viewer-menu")
                {
                    await window.VerifyViewerMenuAsync(dataDirectory);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "cloud-layout")
                {
                    await window.VerifyManagedCloudLayoutAsync(dataDirectory);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "updates")
                {
                    await window.VerifyDesktopUpdateUiAsync(
                        dataDirectory,
                        (DiagnosticDesktopUpdates)_services.GetRequiredService<IDesktopUpdateService>());
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "explorer")
                {
                    // Writes a sample file in the data directory and asks Explorer to select it.
                    var selectedPath = Path.Combine(dataDirectory, "Выбранный файл, пример.txt");
                    await File.WriteAllTextAsync(selectedPath, "JalsaLor: проверка выделения файла в Проводнике.");
                    await new WindowsFileExplorer().ShowAndSelectAsync(selectedPath);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "transfers")
                {
                    // The first item is left part-way at 178 of 480 MiB, about 37%, and the second
                    // is marked complete, so both states appear.
                    var upload = new JalsaLor.Desktop.ViewModels.TransferItem("Путешествие.mp4", true, 480L * 1024 * 1024);
                    upload.Report(178L * 1024 * 1024);
                    viewModel.Transfers.Add(upload);
                    var download = new JalsaLor.Desktop.ViewModels.TransferItem("Фотографии.zip", false, 95L * 1024 * 1024);
                    download.Complete();
                    viewModel.Transfers.Add(download);
                    await viewModel.ShowTransfersCommand.ExecuteAsync(null);
                }

                if (Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_SECTION") == "fullscreen")
                {
                    // ToArray takes a snapshot, so removing items does not change the collection
                    // while it is being enumerated.
                    foreach (var item in viewModel.MediaObjects.Where(item => item.IsVideo).ToArray())
                    {
                        viewModel.MediaObjects.Remove(item);
                    }

                    // Adds 35 photo entries named "photo-0.jpg" to "photo-34.jpg". The "00" format
                    // gives display names "Кадр 01.jpg" to "Кадр 35.jpg", and every entry shares
                    // the preview thumbnail.
                    for (var index = 0; index < 35; index++)
                    {
                        var item = new JalsaLor.Domain.Storage.ObjectEntry(
                            $"photo-{index}.jpg",
                            $"Кадр {index + 1:00}.jpg",
                            false,
                            2508118,
                            null,
                            "diagnostic") { ThumbnailPath = mediaPreviewPath };
                        viewModel.Objects.Add(item);
                        viewModel.MediaObjects.Add(item);
                    }

                    await window.VerifyViewerInteractionsAsync(Path.Combine(dataDirectory, "viewer-interactions.json"));
                }

                // The pause gives layout and rendering time to settle. The capture runs through
                // the dispatcher because it reads the window.
                await Task.Delay(600);
                await Dispatcher.InvokeAsync(() => SaveDiagnosticScreenshot(window, dataDirectory));
                if (!keepDiagnosticWindowOpen)
                {
                    Shutdown(0);
                }
            }
        }
        catch (Exception exception)
        {
            try
            {
                var logDirectory = Path.Combine(dataDirectory, "Logs");
                Directory.CreateDirectory(logDirectory);
                await File.AppendAllTextAsync(
                    Path.Combine(logDirectory, "startup-errors.log"),
                    $"{DateTimeOffset.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (Exception logException) when (logException is IOException or UnauthorizedAccessException)
            {
                // The startup error is still handled below.
            }

            // Diagnostic runs never show a message box. They exit with code 1 unless asked to keep
            // the window open.
            if (headlessDiagnostic || uiDiagnostic)
            {
                if (!keepDiagnosticWindowOpen)
                {
                    Shutdown(1);
                }
                return;
            }

            Wpf::MessageBox.Show(exception.Message, "JalsaLor — ошибка запуска", Wpf::MessageBoxButton.OK, Wpf::MessageBoxImage.Error);
            // If the window is already on screen, the app keeps running after the message;
            // otherwise nothing would remain to interact with.
            if (MainWindow is null || !MainWindow.IsVisible)
            {
                Shutdown(1);
            }
        }
    }

    /// <summary>
    /// Uses the synchronous File API because the dispatcher handler cannot await. Only IO and
    /// access errors are swallowed.
    /// </summary>
    private static void RecordUnhandledException(string dataDirectory, Exception exception)
    {
        try
        {
            var logDirectory = Path.Combine(dataDirectory, "Logs");
            Directory.CreateDirectory(logDirectory);
            File.AppendAllText(
                Path.Combine(logDirectory, "unhandled-errors.log"),
                $"{DateTimeOffset.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception logException) when (logException is IOException or UnauthorizedAccessException)
        {
            // A primary error handler must never create a new failure.
        }
    }

    /// <summary>
    /// Releases the app's own kernel objects and tray icon first, then disposes the container and
    /// its singletons.
    /// </summary>
    protected override void OnExit(Wpf::ExitEventArgs e)
    {
        Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }

    private void ConfigureTray(MainWindow window)
    {
        // The tray icon is taken from the running executable. If no icon is found, the property
        // setter below falls back to the system application icon.
        _trayApplicationIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        var menu = new WinForms::ContextMenuStrip();
        menu.Items.Add("Открыть JalsaLor", null, (_, _) => ShowMainWindow(window));
        menu.Items.Add("Выход", null, (_, _) =>
        {
            // Sets the flag before Close, so the Closing handler lets the window close instead of
            // hiding it. Shutdown then ends the application.
            _exitRequested = true;
            window.Close();
            Shutdown();
        });

        _trayIcon = new WinForms::NotifyIcon
        {
            Text = "JalsaLor",
            Icon = _trayApplicationIcon ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow(window);
    }

    /// <summary>
    /// Show alone leaves a minimized window minimized, so the state is restored before Activate
    /// brings it to the front.
    /// </summary>
    private static void ShowMainWindow(MainWindow window)
    {
        window.Show();
        if (window.WindowState == Wpf::WindowState.Minimized)
        {
            window.WindowState = Wpf::WindowState.Normal;
        }

        window.Activate();
    }

    private static void SaveDiagnosticScreenshot(MainWindow window, string dataDirectory)
    {
        window.UpdateLayout();
        // Sizes are rounded up and kept at least 1, because RenderTargetBitmap needs positive
        // dimensions. For example, an ActualWidth of 1280.4 becomes 1281.
        var width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
        // At 96 DPI, one device-independent unit maps to one pixel, so the bitmap matches the
        // window's logical size.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        var path = Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC_PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            path = Path.Combine(dataDirectory, "ui-diagnostic.png");
        }

        // GetFullPath makes a relative path resolve against the working directory, so its folder
        // is created. File.Create then overwrites any earlier screenshot.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Sample connections are added only to an empty list, so real saved connections are never
    /// mixed with them.
    /// </summary>
    private static void AddDiagnosticConnections(MainViewModel viewModel)
    {
        if (viewModel.Connections.Count > 0)
        {
            return;
        }

        viewModel.Connections.Add(new JalsaLor.Domain.Connections.StorageConnection
        {
            Id = Guid.Parse("6f3b9e5d-a990-43c2-97f1-6620f74dfba1"),
            Name = "Рабочее облако",
            Endpoint = "https://s3.ru1.storage.beget.cloud",
            Region = "ru1",
            Bucket = "example-workspace",
            ForcePathStyle = true,
            DriveLetter = 'S',
            CredentialId = "diagnostic-one",
            AutoConnect = true,
            VirtualCapacityBytes = 214_748_364_800
        });
        viewModel.Connections.Add(new JalsaLor.Domain.Connections.StorageConnection
        {
            Id = Guid.Parse("a5bc6ea7-077b-41c8-903b-2fb821a59f45"),
            Name = "Фото и архив",
            Endpoint = "https://s3.example.cloud",
            Region = "ru1",
            Bucket = "personal-photo-archive",
            ForcePathStyle = true,
            DriveLetter = 'P',
            CredentialId = "diagnostic-two",
            AutoConnect = false,
            VirtualCapacityBytes = 1_099_511_627_776
        });
        viewModel.SelectedConnection = viewModel.Connections[0];
    }

    /// <summary>
    /// Adds a folder entry and four files. Only entries the domain reports as media also go into
    /// MediaObjects.
    /// </summary>
    private static void AddDiagnosticObjects(MainViewModel viewModel)
    {
        if (viewModel.Objects.Count > 0)
        {
            return;
        }

        foreach (var item in
            new[]
            {
                new JalsaLor.Domain.Storage.ObjectEntry("Photos/", "Photos", true, 0, DateTimeOffset.Now.AddDays(-2), null),
                new JalsaLor.Domain.Storage.ObjectEntry("holiday.jpg", "holiday.jpg", false, 2_508_118, DateTimeOffset.Now.AddHours(-2), "photo"),
                new JalsaLor.Domain.Storage.ObjectEntry("family-video.mp4", "family-video.mp4", false, 84_230_114, DateTimeOffset.Now.AddDays(-1), "video"),
                new JalsaLor.Domain.Storage.ObjectEntry("documents.zip", "documents.zip", false, 14_840_312, DateTimeOffset.Now.AddDays(-4), "archive"),
                new JalsaLor.Domain.Storage.ObjectEntry("report.pdf", "report.pdf", false, 940_412, DateTimeOffset.Now.AddDays(-5), "pdf")
            })
        {
            viewModel.Objects.Add(item);
            if (item.IsMedia)
            {
                viewModel.MediaObjects.Add(item);
            }
        }
    }

    /// <summary>
    /// The wait is unregistered before its event is disposed, so no callback runs on a closed
    /// handle. The mutex is released only when owned, because releasing an unowned mutex throws.
    /// </summary>
    public void Dispose()
    {
        _showWindowRegistration?.Unregister(null);
        _showWindowRegistration = null;
        _showWindowEvent?.Dispose();
        _showWindowEvent = null;
        if (_ownsInstanceMutex)
        {
            _instanceMutex?.ReleaseMutex();
            _ownsInstanceMutex = false;
        }

        _instanceMutex?.Dispose();
        _instanceMutex = null;
        if (_trayIcon is not null)
        {
            // Hiding the icon before disposing it removes it from the notification area right
            // away.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _trayApplicationIcon?.Dispose();
        _trayApplicationIcon = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Stub for demo and diagnostic runs. It always reports startup as disabled and ignores
    /// changes.
    /// </summary>
    private sealed class DiagnosticStartupService : IWindowsStartupService
    {
        public bool IsEnabled() => false;
        public void SetEnabled(bool enabled)
        {
        }
    }
}
