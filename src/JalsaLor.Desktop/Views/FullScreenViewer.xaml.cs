/*
 * Code-behind for a full-screen viewer bound to a MainViewModel. It follows DataContext changes to
 * watch PreviewItems and scrolls the selected filmstrip item into view. It zooms the photo around
 * the cursor with a short matrix animation and plays or stops video as visibility and source
 * change. Clicks pause or resume the video, and filmstrip clicks become view-model selections. Two
 * internal methods open the context menu to save a PNG of it, and simulate wheel input to measure
 * the zoom and scroll it causes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalsaLor.Desktop.ViewModels;

namespace JalsaLor.Desktop.Views;

/// <summary>Measured result of <see cref="FullScreenViewer.VerifyInteractionAsync"/>.</summary>
internal sealed record ViewerInteraction(double ZoomRatio, double FilmstripOffset);

/// <summary>
/// Borderless full-screen media viewer shown while MainViewModel.IsMediaPreviewOpen: photo with wheel zoom,
/// video, filmstrip of the preview choices and a context menu with the preview commands.
/// </summary>
public partial class FullScreenViewer : UserControl
{
    private const double MaximumZoom = 8;
    /// <summary>
    /// The target of the last zoom, not the value being animated; M11 is its scale.
    /// </summary>
    private Matrix _zoom = Matrix.Identity;
    private bool _playing;
    private MainViewModel? _viewModel;

    public FullScreenViewer()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribes from the previous model before taking the new one, so only the current
            // model calls in.
            if (_viewModel is not null) _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            _viewModel = DataContext as MainViewModel;
            if (_viewModel is not null) _viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        };
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.PreviewItems))
            Dispatcher.BeginInvoke(BringSelectedIntoView, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void BringSelectedIntoView()
    {
        if (_viewModel is null) return;
        var index = _viewModel.PreviewItems.ToList().FindIndex(item => item.IsSelected);
        // ContainerFromIndex returns null for items without a generated container, and then
        // nothing scrolls.
        if (index >= 0 && FilmstripItems.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement item)
            item.BringIntoView();
    }

    private void PhotoSurface_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Computes the step relative to the current target so the total stays between 1 and 8. At
        // 7.5, zooming in gives 9.375, which is clamped to 8, so the step is 8 / 7.5 ≈ 1.067.
        var scale = Math.Clamp(_zoom.M11 * (e.Delta > 0 ? 1.25 : 0.8), 1, MaximumZoom) / _zoom.M11;
        var target = _zoom;
        var point = e.GetPosition(PhotoSurface);
        target.ScaleAt(scale, scale, point.X, point.Y);
        // Near 1 it snaps to identity, dropping any leftover translation.
        ZoomTo(target.M11 <= 1.001 ? Matrix.Identity : target);
        e.Handled = true;
    }

    private void ZoomTo(Matrix target)
    {
        var animation = new SmoothMatrixAnimation
        {
            From = PhotoTransform.Matrix,
            To = target,
            Duration = TimeSpan.FromMilliseconds(180)
        };
        // Stored before the animation runs, so a quick next wheel step builds on the target rather
        // than on an intermediate frame.
        _zoom = target;
        PhotoTransform.BeginAnimation(MatrixTransform.MatrixProperty, animation);
    }

    private void Photo_OnTargetUpdated(object? sender, System.Windows.Data.DataTransferEventArgs e)
    {
        // For a new photo, removing the animation lets the local identity value show.
        _zoom = Matrix.Identity;
        PhotoTransform.BeginAnimation(MatrixTransform.MatrixProperty, null);
        PhotoTransform.Matrix = Matrix.Identity;
    }

    private void Video_OnTargetUpdated(object? sender, System.Windows.Data.DataTransferEventArgs e) => UpdatePlayback();

    private void Viewer_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdatePlayback();

    private void UpdatePlayback()
    {
        // Plays only while the viewer is visible and a video source is set; otherwise it stops.
        _playing = IsVisible && Video.Source is not null;
        if (_playing) Video.Play();
        else Video.Stop();
    }

    private void Video_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Toggles the flag. Pause keeps the position, while Stop in UpdatePlayback resets it.
        _playing = !_playing;
        if (_playing) Video.Play();
        else Video.Pause();
    }

    private void Video_OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _playing = false;
        _viewModel?.ReportPreviewError("Не удалось воспроизвести видео: " + e.ErrorException.Message);
    }

    private void Filmstrip_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Subtracting the delta makes a wheel turn down (negative delta) scroll the filmstrip
        // right.
        Filmstrip.ScrollToHorizontalOffset(Filmstrip.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void FilmstripItem_OnClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || sender is not FrameworkElement { DataContext: PreviewChoice choice }) return;
        // The same selection as MainViewModel.SelectPreviewAsync: album members on the Albums tab, files elsewhere.
        if (_viewModel.SelectedTabIndex == 1)
            _viewModel.SelectedAlbumMember = _viewModel.AlbumMembers.FirstOrDefault(member =>
                member.Reference.ConnectionId == choice.ConnectionId && member.Reference.Key == choice.Entry.Key);
        else
            _viewModel.SelectedObject = _viewModel.Objects.FirstOrDefault(entry => entry.Key == choice.Entry.Key);
        // Returns focus to the viewer after the click.
        Focus();
    }

    /// <summary>Opens the context menu and saves a picture of it (UI diagnostic "viewer-menu").</summary>
    internal async Task SaveMenuDiagnosticAsync(string pngPath)
    {
        ViewerMenu.PlacementTarget = this;
        ViewerMenu.IsOpen = true;
        // Gives the popup time to open and lay out before it is measured.
        await Task.Delay(300);
        ViewerMenu.UpdateLayout();
        // At least 1 pixel each way, rendered at 96 DPI.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(Math.Max(1, ViewerMenu.ActualWidth)),
            (int)Math.Ceiling(Math.Max(1, ViewerMenu.ActualHeight)),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(ViewerMenu);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        await using (var stream = File.Create(pngPath))
            encoder.Save(stream);
        ViewerMenu.IsOpen = false;
    }

    /// <summary>Simulates one wheel notch on the photo and one on the filmstrip; returns the zoom and scroll they gave.</summary>
    internal async Task<ViewerInteraction> VerifyInteractionAsync()
    {
        // One notch up on the photo. From identity this should give a zoom of 1.25.
        PhotoSurface.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, 120)
        {
            RoutedEvent = MouseWheelEvent
        });
        // One notch down on the filmstrip, which should move the offset right by up to 120,
        // limited by the scroll extent.
        Filmstrip.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
        {
            RoutedEvent = PreviewMouseWheelEvent
        });
        // Waits past the 180 ms zoom animation so the matrix read holds its final value.
        await Task.Delay(300);
        UpdateLayout();
        return new ViewerInteraction(PhotoTransform.Matrix.M11, Filmstrip.HorizontalOffset);
    }
}
