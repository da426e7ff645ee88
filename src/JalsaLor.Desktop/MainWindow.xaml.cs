/*
 * Connects a MainViewModel to the WPF window: input, selection and drag-and-drop events become
 * view-model commands and property writes, and view-model changes resize the workspace columns or
 * switch the window into and out of a borderless full-screen preview. Entering full screen saves
 * the windowed bounds and chrome in _windowPresentation, and leaving restores them from that
 * record, so the two halves of UpdateFullScreen must stay in step. The internal Verify methods
 * drive the view model through fixed states, check the resulting layout, save PNG captures through
 * SaveScreenshot and write JSON reports into a directory. Each check throws
 * InvalidOperationException on failure, so a report is only written once every check has passed.
 */
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using JalsaLor.Desktop.Services;
using JalsaLor.Desktop.ViewModels;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.IO;
using System.Text.Json;

namespace JalsaLor.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared indented settings for the cloud and update JSON reports; the album and viewer reports
    /// use the serializer defaults instead.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticJsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Null while windowed; non-null while full screen, holding what the window looked like just
    /// before entering it.
    /// </summary>
    private WindowPresentation? _windowPresentation;
    private readonly MainViewModel _viewModel;

    /// <summary>
    /// Captures the managed cloud form at two window widths for each of six states (12 captures),
    /// then at two narrower widths where the form must stack, then restores the window and writes a
    /// whole-window capture plus cloud-layout.json.
    /// </summary>
    internal async Task VerifyManagedCloudLayoutAsync(string directory)
    {
        await _viewModel.ShowManagedCloudCommand.ExecuteAsync(null);
        var results = new List<object>();
        foreach (var width in new[] { 1280d, 1060d })
        {
            Width = width;
            Height = 900;
            foreach (var state in new[] { "idle", "requesting", "waiting", "error", "canceled", "connected" })
            {
                _viewModel.ShowDiagnosticCloudState(state);
                // Running UpdateLayout at Loaded priority queues it behind higher-priority
                // dispatcher work raised by the state change, and the short delay follows before
                // the layout is measured.
                await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Loaded);
                await Task.Delay(100);
                var verification = CloudConnect.VerifyLayout();
                // The "0" format drops the fraction, so width 1060 with state "error" gives
                // "cloud-1060-error".
                var screenshotId = $"cloud-{width:0}-{state}";
                SaveScreenshot(CloudConnect, Path.Combine(directory, screenshotId + ".png"));
                results.Add(new
                {
                    Id = screenshotId,
                    verification,
                    HasCode = _viewModel.HasManagedCloudCode,
                    CanSendBrowserCode = _viewModel.OpenManagedCloudBrowserCommand.CanExecute(null)
                });
            }
        }
        foreach (var constrainedWidth in new[] { 700d, 520d })
        {
            // Only the form is narrowed here; the window keeps the last width from the loop above
            // (1060).
            CloudConnect.MaxWidth = constrainedWidth;
            // A long device name is set before the waiting state, so the stacked captures include
            // that text.
            _viewModel.ManagedCloudDeviceName =
                "Домашний компьютер — рабочее место";
            _viewModel.ShowDiagnosticCloudState("waiting");
            await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Loaded);
            await Task.Delay(100);
            var stackedVerification = CloudConnect.VerifyLayout();
            // A form that does not switch to its stacked arrangement at 700 or 520 aborts the run
            // before any report is written.
            if (!CloudConnect.IsStacked)
            {
                throw new InvalidOperationException("Narrow cloud form did not stack.");
            }
            SaveScreenshot(
                CloudConnect,
                Path.Combine(directory, $"cloud-stacked-{constrainedWidth:0}.png"));
            results.Add(new { Id = $"stacked-{constrainedWidth:0}", stackedVerification });
        }

        // PositiveInfinity is the WPF default for MaxWidth, which removes the constraint set in
        // the loop.
        CloudConnect.MaxWidth = double.PositiveInfinity;
        Width = 1280;
        Height = 850;
        _viewModel.ManagedCloudDeviceName = Environment.MachineName;
        _viewModel.ShowDiagnosticCloudState("idle");
        await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Loaded);
        SaveScreenshot(this, Path.Combine(directory, "cloud-window.png"));
        await File.WriteAllTextAsync(Path.Combine(directory, "cloud-layout.json"),
            JsonSerializer.Serialize(new { Ok = true, Results = results }, DiagnosticJsonOptions));
    }

    /// <summary>
    /// Renders the element at 96 DPI into a bitmap rounded up to whole pixels (1059.4 × 612 becomes
    /// 1060 × 612) and writes it as PNG, replacing any existing file at the path.
    /// </summary>
    private static void SaveScreenshot(FrameworkElement element, string path)
    {
        element.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(element.ActualWidth),
            (int)Math.Ceiling(element.ActualHeight),
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        // Painting through a VisualBrush into a DrawingVisual draws the element at the origin;
        // rendering the element directly would include its offset inside its parent.
        var drawing = new System.Windows.Media.DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(new System.Windows.Media.VisualBrush(element), null,
                new System.Windows.Rect(new System.Windows.Size(element.ActualWidth, element.ActualHeight)));
        }
        bitmap.Render(drawing);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// The album check itself is delegated to AlbumsBrowser; this only writes its result,
    /// unindented.
    /// </summary>
    internal async Task VerifyAlbumPreviewLayoutAsync(string directory)
    {
        var result = await AlbumsBrowser.VerifyPreviewResizeAsync();
        await File.WriteAllTextAsync(Path.Combine(directory, "album-resize.json"),
            System.Text.Json.JsonSerializer.Serialize(result));
    }

    internal async Task VerifyViewerMenuAsync(string directory)
    {
        // The 250 ms pause gives the viewer time after opening before its menu image is saved.
        await _viewModel.OpenLargePreviewCommand.ExecuteAsync(null);
        await Task.Delay(250);
        await FullScreenViewer.SaveMenuDiagnosticAsync(Path.Combine(directory, "viewer-menu.png"));
    }

    /// <summary>
    /// Opens the viewer, checks it is borderless and visible, checks next and previous navigation,
    /// then leaves with Escape and reopens with F11. The booleans in the report are written only
    /// because every earlier check would have thrown.
    /// </summary>
    internal async Task VerifyViewerInteractionsAsync(string resultPath)
    {
        // Windowed size and style are captured before opening, because the Escape check compares
        // against them.
        var previousWidth = Width;
        var previousHeight = Height;
        var previousStyle = WindowStyle;
        await _viewModel.OpenLargePreviewCommand.ExecuteAsync(null);
        await Task.Delay(250);
        if (WindowStyle != WindowStyle.None || !FullScreenViewer.IsVisible)
        {
            throw new InvalidOperationException("Viewer is not a borderless full-screen surface.");
        }
        var interaction = await FullScreenViewer.VerifyInteractionAsync();
        var first = _viewModel.PreviewTitle;
        await _viewModel.NextPreviewCommand.ExecuteAsync(null);
        if (first == _viewModel.PreviewTitle)
        {
            throw new InvalidOperationException("Next image did not change the selection.");
        }
        // Escape is raised as PreviewKeyDown on the window, so it goes through
        // MainWindow_OnPreviewKeyDown to CloseMediaCommand, and UpdateFullScreen then restores the
        // saved bounds; a 1 DIP tolerance allows for rounding.
        var escape = new KeyEventArgs(Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(this), Environment.TickCount, Key.Escape)
        { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        RaiseEvent(escape);
        if (WindowStyle != previousStyle ||
            Math.Abs(Width - previousWidth) > 1 ||
            Math.Abs(Height - previousHeight) > 1)
        {
            throw new InvalidOperationException("Window bounds were not restored after leaving full screen.");
        }
        // Runs while the viewer is closed, so the following F11 takes the open branch of the
        // toggle.
        await _viewModel.PreviousPreviewCommand.ExecuteAsync(null);
        var f11 = new KeyEventArgs(Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(this), Environment.TickCount, Key.F11)
        { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        RaiseEvent(f11);
        if (!_viewModel.IsMediaPreviewOpen)
        {
            throw new InvalidOperationException("F11 did not reopen full screen.");
        }
        var result = new Dictionary<string, object>
        {
            ["MouseWheelZoom"] = interaction.ZoomRatio,
            ["FilmstripScrollOffset"] = interaction.FilmstripOffset,
            ["NextPrevious"] = true,
            ["BorderlessFullScreen"] = true,
            ["RestoredWindowBounds"] = true,
            ["EscapeAndF11"] = true,
            ["Width"] = Width,
            ["Height"] = Height
        };
        await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(result));
    }

    /// <summary>
    /// Called whenever IsMediaPreviewOpen changes. Opening saves the current presentation and
    /// stretches the window over the monitor it is on; closing applies the saved record. A second
    /// open while already full screen returns early, so the first saved bounds are kept.
    /// </summary>
    private void UpdateFullScreen()
    {
        if (_viewModel.IsMediaPreviewOpen)
        {
            if (_windowPresentation is not null)
            {
                return;
            }
            // A maximized or minimized window records RestoreBounds, so its normal-size rectangle
            // is remembered rather than the maximized one.
            _windowPresentation = new WindowPresentation(
                WindowState == WindowState.Normal
                    ? new Rect(Left, Top, Width, Height)
                    : RestoreBounds,
                WindowState,
                WindowStyle,
                ResizeMode,
                MinWidth,
                MinHeight);
            // Screen bounds come in device pixels; TransformFromDevice converts them to DIPs, so
            // at 150% scaling 2560 × 1440 becomes about 1706.7 × 960. Without a presentation
            // source the identity matrix leaves the values unchanged.
            var bounds = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).Bounds;
            var transform = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                ?? System.Windows.Media.Matrix.Identity;
            // With JALSALOR_UI_DIAGNOSTIC set to "1" the window is moved to -10000, -10000, off
            // the visible desktop, while still taking the monitor's size.
            var desktopOffscreen = Environment.GetEnvironmentVariable("JALSALOR_UI_DIAGNOSTIC") == "1";
            var topLeft = desktopOffscreen
                ? new Point(-10000, -10000)
                : transform.Transform(new Point(bounds.X, bounds.Y));
            var size = transform.Transform(new Vector(bounds.Width, bounds.Height));
            // The state goes to Normal before position and size are written, so those values apply
            // to the visible window. Minimums drop to zero so the window can match a monitor
            // smaller than its windowed limits.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            MinWidth = MinHeight = 0;
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = size.X;
            Height = size.Y;
            // Focus is deferred through the dispatcher so it runs after the current
            // property-change handling, leaving keyboard input with the viewer.
            Dispatcher.BeginInvoke(() => FullScreenViewer.Focus());
            return;
        }

        // The record is cleared first so a later open captures fresh bounds. Style, limits and
        // bounds are restored in the Normal state and the saved state is applied last, so a
        // maximized window comes back maximized with its earlier normal rectangle beneath it.
        // NativeChrome is reapplied because the style changed.
        if (_windowPresentation is { } saved)
        {
            _windowPresentation = null;
            WindowState = WindowState.Normal;
            WindowStyle = saved.Style;
            ResizeMode = saved.Resize;
            MinWidth = saved.MinimumWidth;
            MinHeight = saved.MinimumHeight;
            Left = saved.Bounds.X;
            Top = saved.Bounds.Y;
            Width = saved.Bounds.Width;
            Height = saved.Bounds.Height;
            WindowState = saved.State;
            NativeChrome.Apply(this);
        }
    }

    /// <summary>
    /// Snapshot of the windowed presentation taken on entering full screen and consumed on leaving
    /// it.
    /// </summary>
    private sealed record WindowPresentation(
        Rect Bounds,
        WindowState State,
        WindowStyle Style,
        ResizeMode Resize,
        double MinimumWidth,
        double MinimumHeight);

    /// <summary>
    /// The event is always marked handled, so WPF never navigates by itself. Only HTTPS links to
    /// exactly the two listed hosts are opened in the default browser; any other scheme or host,
    /// including subdomains, is silently ignored.
    /// </summary>
    private void HelpLink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        e.Handled = true;
        if (e.Uri.Scheme != Uri.UriSchemeHttps
            || e.Uri.Host is not ("yandex.cloud" or "console.yandex.cloud"))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A failure to start the shell handler is shown to the user with the address, so it
            // can be opened by hand.
            MessageBox.Show($"Не удалось открыть браузер. Адрес: {e.Uri.AbsoluteUri}\n{ex.Message}",
                "JalsaLor — инструкция");
        }
    }

    /// <summary>
    /// Switches to tab 3 and, at two widths, captures the update card for each check result, during
    /// and after a download, with an active transfer, and in the bootstrap scenario, then a final
    /// capture at 1280. The scenario is set on the diagnostic updates object before each view-model
    /// reset.
    /// </summary>
    internal async Task VerifyDesktopUpdateUiAsync(
        string directory,
        DiagnosticDesktopUpdates updates)
    {
        _viewModel.SelectedTabIndex = 3;
        Width = 1280;
        Height = 900;
        var cases = new List<object>();
        // Fails when the card is narrower than 400 DIPs or has no height, or when any visible
        // button sits more than 1 DIP past the card's left or right edge; otherwise saves a
        // capture and records the card size.
        async Task Capture(string name)
        {
            await Dispatcher.InvokeAsync(UpdateLayout, System.Windows.Threading.DispatcherPriority.Loaded);
            await Task.Delay(250);
            if (DesktopUpdatesView.ActualWidth < 400 || DesktopUpdatesView.ActualHeight <= 0)
            {
                throw new InvalidOperationException("Update card was not laid out.");
            }
            var cardBounds = new Rect(DesktopUpdatesView.RenderSize);
            foreach (var button in UpdateButtons(DesktopUpdatesView).Where(button => button.IsVisible))
            {
                var buttonBounds = button.TransformToAncestor(DesktopUpdatesView)
                    .TransformBounds(new Rect(button.RenderSize));
                if (buttonBounds.Left < cardBounds.Left - 1 ||
                    buttonBounds.Right > cardBounds.Right + 1)
                {
                    throw new InvalidOperationException("Update action extends outside the card.");
                }
            }
            SaveScreenshot(DesktopUpdatesView, Path.Combine(directory, name + ".png"));
            cases.Add(new { Name = name, Width = DesktopUpdatesView.ActualWidth, Height = DesktopUpdatesView.ActualHeight });
        }
        foreach (var width in new[] { 1280d, 1060d })
        {
            Width = width;
            await Task.Delay(200);
            foreach (var scenario in new[] { "latest", "error", "available" })
            {
                updates.Scenario = scenario;
                _viewModel.ResetDiagnosticDesktopUpdate();
                await _viewModel.CheckDesktopUpdatesCommand.ExecuteAsync(null);
                await Capture($"updates-{width:0}-{scenario}");
            }
            // The download is started but not awaited, so one capture falls mid-download, after
            // 240 ms, and another after it completes.
            var download = _viewModel.DownloadDesktopUpdateCommand.ExecuteAsync(null);
            await Task.Delay(240);
            await Capture($"updates-{width:0}-downloading");
            await download;
            await Capture($"updates-{width:0}-ready");
            // While a transfer is listed, the install command must report that it cannot run; the
            // transfer is completed and removed again before the next scenario.
            using (var transfer = new TransferItem("Фотографии.zip", true, 100))
            {
                _viewModel.Transfers.Add(transfer);
                if (_viewModel.InstallDesktopUpdateCommand.CanExecute(null))
                {
                    throw new InvalidOperationException("Update can interrupt an active transfer.");
                }
                await Capture($"updates-{width:0}-transfer");
                transfer.Complete();
                _viewModel.Transfers.Remove(transfer);
            }
            // The bootstrap case is captured right after the reset, without running the check
            // command.
            updates.Scenario = "bootstrap";
            _viewModel.ResetDiagnosticDesktopUpdate();
            await Capture($"updates-{width:0}-bootstrap");
        }
        Width = 1280;
        updates.Scenario = "available";
        _viewModel.ResetDiagnosticDesktopUpdate();
        await _viewModel.CheckDesktopUpdatesCommand.ExecuteAsync(null);
        await Capture("updates-final");
        await File.WriteAllTextAsync(
            Path.Combine(directory, "updates-layout.json"),
            JsonSerializer.Serialize(
                new { Ok = true, Results = cases }, DiagnosticJsonOptions));
    }

    /// <summary>
    /// Walks the visual tree depth first and lazily, yielding each button before its descendants.
    /// It also descends into buttons, so buttons inside a button's template are included.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Button> UpdateButtons(
        DependencyObject parent)
    {
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is Button button)
            {
                yield return button;
            }
            foreach (var nested in UpdateButtons(child))
            {
                yield return nested;
            }
        }
    }
    /// <summary>
    /// Sets up the window, binds it to the view model, and subscribes to view-model events; the
    /// subscriptions are never removed, so they share the window's lifetime.
    /// </summary>
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // PasswordBox.Password is not bindable, so clearing is requested through an event and
        // typing is pushed back by SecretKeyBox_OnPasswordChanged.
        _viewModel.SecretKeyClearRequested += (_, _) => SecretKeyBox.Clear();
        // Re-applies the view model's SelectedFiles to the grid or the card list, whichever
        // IsCardView selects. The list is copied first because clearing the control raises
        // SelectionChanged; items no longer visible are dropped.
        _viewModel.FileSelectionRefreshRequested += (_, _) =>
        {
            var selectedOrder = _viewModel.SelectedFiles.ToArray();
            var selection = _viewModel.IsCardView
                ? CardsList.SelectedItems
                : ObjectsGrid.SelectedItems;
            selection.Clear();
            foreach (var item in selectedOrder)
            {
                if (_viewModel.VisibleObjects.Contains(item))
                {
                    selection.Add(item);
                }
            }
        };
        // The native chrome needs a window handle, which exists once SourceInitialized fires.
        SourceInitialized += (_, _) => NativeChrome.Apply(this);
        // Column widths depend on ActualWidth crossing 1280, so they are recomputed on every
        // resize.
        SizeChanged += (_, _) => UpdateWorkspaceWidths();
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.IsPreviewPaneOpen)
                or nameof(MainViewModel.IsMediaPreviewOpen))
            {
                UpdateWorkspaceWidths();
            }
            if (e.PropertyName == nameof(MainViewModel.IsMediaPreviewOpen))
            {
                UpdateFullScreen();
            }
        };
        // Caps the starting size to the work area minus a margin, but never below the minimums: a
        // 1366-wide work area and a 1440 width give min(1440, max(MinWidth, 1326)) = 1326.
        Width = Math.Min(Width, Math.Max(MinWidth, SystemParameters.WorkArea.Width - 40));
        Height = Math.Min(Height, Math.Max(MinHeight, SystemParameters.WorkArea.Height - 50));
    }

    private void SecretKeyBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            _viewModel.SecretKey = passwordBox.Password;
        }
    }

    /// <summary>
    /// Double-clicks on empty space, headers or scrollbars find no row or card and are ignored;
    /// only items open the selection.
    /// </summary>
    private void ObjectsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid && FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is null)
        {
            return;
        }
        if (sender is ListBox && FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is null)
        {
            return;
        }
        if (_viewModel.OpenSelectedCommand.CanExecute(null))
        {
            _viewModel.OpenSelectedCommand.Execute(null);
        }
    }

    /// <summary>
    /// A single click on a media item selects it in both the list and the view model and opens it
    /// immediately; clicks outside an item do nothing.
    /// </summary>
    private void MediaList_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox listBox ||
            FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not { } item)
        {
            return;
        }
        listBox.SelectedItem = item.DataContext;
        _viewModel.SelectedMediaObject = item.DataContext as ObjectEntry;
        if (_viewModel.OpenMediaCommand.CanExecute(null))
        {
            _viewModel.OpenMediaCommand.Execute(null);
        }
    }

    private void RootTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles from nested selectors, so only events raised by the tab control
        // itself count; entering tab 1 resets the album view to all albums.
        if (ReferenceEquals(e.OriginalSource, sender) && DataContext is MainViewModel viewModel &&
            viewModel.SelectedTabIndex == 1)
        {
            viewModel.ShowAllAlbums();
        }
    }

    private void MediaFolderList_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only items whose data is an ObjectEntry react; the click selects the item and opens it.
        if (sender is not ListBox listBox ||
            FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not { DataContext: ObjectEntry item })
        {
            return;
        }

        listBox.SelectedItem = item;
        _viewModel.SelectedObject = item;
        if (_viewModel.OpenSelectedCommand.CanExecute(null))
        {
            _viewModel.OpenSelectedCommand.Execute(null);
        }
    }

    /// <summary>
    /// Handles window-wide keys in priority order. F11 toggles the preview in either state;
    /// Alt+Left, Right or Up navigate on the files page; Ctrl+F jumps to file search; everything
    /// else only applies while the preview is open. A key is marked handled only when its command
    /// runs.
    /// </summary>
    private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            var toggle = _viewModel.IsMediaPreviewOpen ? _viewModel.CloseMediaCommand : _viewModel.OpenLargePreviewCommand;
            if (toggle.CanExecute(null))
            {
                toggle.Execute(null);
                e.Handled = true;
            }
            return;
        }
        // With Alt held WPF reports Key.System, so the arrow is read from SystemKey.
        var alt = !_viewModel.IsMediaPreviewOpen && Keyboard.Modifiers == ModifierKeys.Alt &&
                  e.SystemKey is Key.Left or Key.Right or Key.Up;
        if (alt)
        {
            var navigation = e.SystemKey == Key.Left ? _viewModel.BackCommand
                : e.SystemKey == Key.Right ? _viewModel.ForwardCommand : _viewModel.GoUpCommand;
            if (_viewModel.IsFilesPage && navigation.CanExecute(null))
            {
                navigation.Execute(null);
                e.Handled = true;
            }
            return;
        }
        if (!_viewModel.IsMediaPreviewOpen && e.Key == Key.F &&
            Keyboard.Modifiers == ModifierKeys.Control)
        {
            _viewModel.ShowFilesCommand.Execute(null);
            FileSearch.Focus();
            FileSearch.SelectAll();
            e.Handled = true;
            return;
        }
        if (!_viewModel.IsMediaPreviewOpen)
        {
            return;
        }
        // While the preview is open, text boxes keep their keys, except Escape, which still closes
        // the preview.
        if (e.OriginalSource is TextBoxBase && e.Key != Key.Escape)
        {
            return;
        }
        var command = e.Key switch
        {
            Key.Escape => _viewModel.CloseMediaCommand,
            Key.Left => _viewModel.PreviousPreviewCommand,
            Key.Right => _viewModel.NextPreviewCommand,
            _ => null
        };
        if (command?.CanExecute(null) != true)
        {
            return;
        }
        command.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Every drag-over is handled here: it shows the Copy effect and the hint when the drop would
    /// be accepted, and None with the hint hidden otherwise. Tab 1 shows a media-specific hint.
    /// </summary>
    private void MainWindow_OnPreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        var canDrop = CanAcceptFileDrop(e.Data);
        e.Effects = canDrop ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        DropHint.Visibility = canDrop ? Visibility.Visible : Visibility.Collapsed;
        if (canDrop)
        {
            DropHintText.Text = _viewModel.SelectedTabIndex == 1
                ? "Отпустите фото и видео для загрузки"
                : "Отпустите файлы для загрузки";
        }
        e.Handled = true;
    }

    private void MainWindow_OnPreviewDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        // WPF reports target-window leave when the cursor hovers the drop hint.
        // The hint is rendered inside this window, so verify the real pointer position.
        var position = e.GetPosition(this);
        // The pointer counts as gone only when it lies on or past the window's edge.
        if (position.X <= 0 || position.Y <= 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
        {
            DropHint.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Hides the hint first, then rechecks the same conditions as the drag-over before reading
    /// paths; a drop that cannot be read is ignored.
    /// </summary>
    private async void MainWindow_OnPreviewDrop(object sender, System.Windows.DragEventArgs e)
    {
        DropHint.Visibility = Visibility.Collapsed;
        e.Handled = true;
        if (!CanAcceptFileDrop(e.Data) ||
            !JalsaLor.Desktop.Services.ShellFileDrop.TryRead(e.Data, out var paths))
        {
            return;
        }
        await _viewModel.UploadDroppedFilesAsync(paths, false);
    }

    /// <summary>
    /// Requires a selected connection, no running operation, the files page, a closed preview and
    /// file data in the drag.
    /// </summary>
    private bool CanAcceptFileDrop(System.Windows.IDataObject data) =>
        _viewModel.SelectedConnection is not null && !_viewModel.IsBusy &&
        _viewModel.IsFilesPage && !_viewModel.IsMediaPreviewOpen &&
        JalsaLor.Desktop.Services.ShellFileDrop.HasFiles(data);

    /// <summary>
    /// Clicks on buttons inside a connection entry are left to those buttons. Any other click
    /// selects the entry's connection and refreshes it when possible.
    /// </summary>
    private void ConnectionsList_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }
        if (sender is not ListBox listBox ||
            ItemsControl.ContainerFromElement(listBox, e.OriginalSource as DependencyObject) is not ListBoxItem item ||
            item.DataContext is not StorageConnection connection)
        {
            return;
        }

        _viewModel.SelectedConnection = connection;
        if (_viewModel.RefreshCommand.CanExecute(null))
        {
            _viewModel.RefreshCommand.Execute(null);
        }
    }

    /// <summary>
    /// A right-click selects what is under the pointer before the context menu opens, so menu
    /// commands act on that item; a click on empty space clears the selection.
    /// </summary>
    private void ObjectsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            if (FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is { } row)
            {
                grid.SelectedItem = row.Item;
                row.Focus();
            }
            else
            {
                grid.SelectedItem = null;
            }
        }
        else if (sender is ListBox cards)
        {
            var card = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            cards.SelectedItem = card?.DataContext;
            card?.Focus();
        }
    }

    /// <summary>
    /// Maps file shortcuts to commands; modifier checks are exact, so Ctrl+Shift+C copies nothing.
    /// Keys that are unmapped, or whose command cannot run, stay unhandled and reach the control.
    /// </summary>
    private void ObjectsGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var command = e.Key switch
        {
            Key.C when Keyboard.Modifiers == ModifierKeys.Control => _viewModel.CopyObjectCommand,
            Key.V when Keyboard.Modifiers == ModifierKeys.Control => _viewModel.PasteObjectCommand,
            Key.F2 => _viewModel.RenameObjectCommand,
            Key.Enter => _viewModel.OpenSelectedCommand,
            Key.Delete => _viewModel.DeleteObjectCommand,
            Key.N when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) =>
                _viewModel.CreateFolderCommand,
            _ => null
        };
        if (command?.CanExecute(null) != true)
        {
            return;
        }
        command.Execute(null);
        e.Handled = true;
    }

    private void Folders_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Placeholder nodes are skipped; only real folders are browsed.
        if (e.NewValue is FolderNode { IsPlaceholder: false } folder && _viewModel.BrowseFolderCommand.CanExecute(folder))
        {
            _viewModel.BrowseFolderCommand.Execute(folder);
        }
    }

    /// <summary>
    /// Mirrors the sending control's selection into SelectedFiles, in the control's order. It is
    /// skipped while the view model is re-applying a selection, and when the sending view is
    /// hidden, so the inactive view cannot overwrite it.
    /// </summary>
    private void Files_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.IsRefreshingFileSelection)
        {
            return;
        }
        if (sender is not FrameworkElement selectionView || !selectionView.IsVisible)
        {
            return;
        }
        var selected = sender switch
        {
            DataGrid grid => grid.SelectedItems.Cast<ObjectEntry>().ToArray(),
            ListBox cards => cards.SelectedItems.Cast<ObjectEntry>().ToArray(),
            _ => Array.Empty<ObjectEntry>()
        };
        _viewModel.SelectedFiles.Clear();
        foreach (var item in selected)
        {
            _viewModel.SelectedFiles.Add(item);
        }
    }

    private void FileActions_OnClick(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu anchored to the button on an ordinary click.
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void DevicesNavigation_OnClick(object sender, RoutedEventArgs e) =>
        _viewModel.SelectedTabIndex = 4;

    private void FinishAlbumSelection_OnClick(object sender, RoutedEventArgs e) =>
        _viewModel.FinishAlbumSelection();

    private void ObjectsGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Columns drop out as the grid narrows: both show from 650 DIPs, only the modified column
        // from 460 to 649, and neither below 460.
        TypeColumn.Visibility = e.NewSize.Width >= 650 ? Visibility.Visible : Visibility.Collapsed;
        ModifiedColumn.Visibility = e.NewSize.Width >= 460 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Folder column: 0 while the preview is open, otherwise 185 below a 1280 window width and 232
    /// from 1280 up. Preview column: 340 or 450 when the pane is open, else 0. A 1100-wide window
    /// with the pane open gives 185 and 340.
    /// </summary>
    private void UpdateWorkspaceWidths()
    {
        // Returns without changes when either column is not available.
        if (FolderColumn is null || PreviewColumn is null)
        {
            return;
        }

        FolderColumn.MinWidth = _viewModel.IsMediaPreviewOpen ? 0 : 150;
        FolderColumn.Width = new GridLength(_viewModel.IsMediaPreviewOpen ? 0
            : ActualWidth < 1280 ? 185 : 232);
        PreviewColumn.Width = new GridLength(_viewModel.IsPreviewPaneOpen
            ? ActualWidth < 1280 ? 340 : 450 : 0);
    }

    /// <summary>
    /// Starts with the element itself and climbs until a T is found, returning null for a null
    /// start or no match. Visual parents are used for visuals, logical or content parents for
    /// content elements such as text runs, because VisualTreeHelper.GetParent throws for
    /// non-visuals.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T typed)
            {
                return typed;
            }
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : current is FrameworkContentElement frameworkContentElement
                    ? frameworkContentElement.Parent ?? System.Windows.ContentOperations.GetParent(frameworkContentElement)
                    : current is ContentElement contentElement
                        ? System.Windows.ContentOperations.GetParent(contentElement)
                        : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
