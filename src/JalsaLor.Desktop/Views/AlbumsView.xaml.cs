/*
 * Manages an album browser whose right-hand preview column is sized by a grid splitter. Between
 * Loaded and Unloaded it listens to MainViewModel property changes and workspace resizes,
 * recomputing the column each time. It remembers two widths: one while an album's contents are
 * open, one otherwise, each saved when a splitter drag completes. A diagnostic routine drives the
 * splitter with synthetic drag events and checks that widths survive hiding, album switching and
 * window resizing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalsaLor.Desktop.ViewModels;

namespace JalsaLor.Desktop.Views;

public partial class AlbumsView
{
    /// <summary>
    /// Holds the instance actually subscribed, so the handler is removed from that same object even
    /// after DataContext has changed.
    /// </summary>
    private MainViewModel? _observedViewModel;

    /// <summary>
    /// Requires an open album, throws InvalidOperationException at the first failed check, and
    /// returns the measured widths. A delta of -120 moves the splitter left and must widen the
    /// preview by 120 ±1.
    /// </summary>
    internal async Task<object> VerifyPreviewResizeAsync()
    {
        if (DataContext is not MainViewModel viewModel || !viewModel.IsAlbumContentsOpen)
            throw new InvalidOperationException("An open diagnostic album is required.");
        UpdateLayout();
        var before = PreviewColumn.ActualWidth;
        DragPreviewSplitter(-120);
        var expanded = PreviewColumn.ActualWidth;
        if (Math.Abs(expanded - before - 120) > 1)
            throw new InvalidOperationException("Album preview did not expand with its splitter.");

        // Hiding must collapse both the column and the splitter; reopening must bring back the
        // remembered width.
        viewModel.IsPreviewPaneOpen = false;
        UpdateLayout();
        if (PreviewColumn.ActualWidth > 0 || PreviewSplitter.IsVisible)
            throw new InvalidOperationException("Hidden preview still takes space.");
        viewModel.IsPreviewPaneOpen = true;
        UpdateLayout();
        if (Math.Abs(PreviewColumn.ActualWidth - expanded) > 1)
            throw new InvalidOperationException("Reopening the preview lost its width.");

        // Round-trips through the album list; the remembered contents width must survive it.
        viewModel.ShowAllAlbums();
        UpdateLayout();
        viewModel.OpenSelectedAlbum();
        UpdateLayout();
        if (Math.Abs(PreviewColumn.ActualWidth - expanded) > 1)
            throw new InvalidOperationException("Switching albums lost preview width.");

        var window = Window.GetWindow(this)!;
        var oldWidth = window.Width;
        // At 1100 wide the preview must stay at least 280, the list at least 260, and the preview
        // no wider than the workspace minus 266, the cap used in UpdatePreviewLayout. The delay
        // gives the window time to apply the resize before measuring.
        window.Width = 1100;
        await Task.Delay(100);
        UpdateLayout();
        if (PreviewColumn.ActualWidth < 280 || AlbumWorkspace.ColumnDefinitions[0].ActualWidth < 260 ||
            PreviewColumn.ActualWidth > AlbumWorkspace.ActualWidth - 266 + 1)
            throw new InvalidOperationException("Preview does not fit in the compact window.");
        window.Width = oldWidth;
        await Task.Delay(100);
        UpdateLayout();
        if (Math.Abs(PreviewColumn.ActualWidth - expanded) > 1)
            throw new InvalidOperationException("Resizing the window lost the preferred preview width.");

        // Dragging far right shrinks the preview to its 280 MinWidth. The following drag uses a
        // negative delta of expanded minus that width, growing it back to the expanded size.
        DragPreviewSplitter(10000);
        var maxWidth = PreviewColumn.ActualWidth;
        if (Math.Abs(maxWidth - 280) > 1)
            throw new InvalidOperationException("Minimum preview width was not respected.");
        DragPreviewSplitter(-(expanded - maxWidth));
        return new { before, expanded, maxWidth, restored = true, hidden = true, reopened = true };
    }

    /// <summary>
    /// Simulates a drag by raising the Thumb start, delta and completed events on the splitter.
    /// Layout is updated before DragCompleted so a handler reading ActualWidth sees the dragged
    /// size.
    /// </summary>
    private void DragPreviewSplitter(double delta)
    {
        PreviewSplitter.RaiseEvent(new System.Windows.Controls.Primitives.DragStartedEventArgs(0, 0)
        {
            RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragStartedEvent
        });
        PreviewSplitter.RaiseEvent(new System.Windows.Controls.Primitives.DragDeltaEventArgs(delta, 0)
        {
            RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragDeltaEvent
        });
        UpdateLayout();
        PreviewSplitter.RaiseEvent(new System.Windows.Controls.Primitives.DragCompletedEventArgs(delta, 0, false)
        {
            RoutedEvent = System.Windows.Controls.Primitives.Thumb.DragCompletedEvent
        });
        UpdateLayout();
    }

    /// <summary>
    /// Both remembered widths start at 360 and are clamped to 280 through the current maximum only
    /// when applied, so the stored value survives a temporarily narrow window.
    /// </summary>
    private double _previewWidth = 360;
    private double _detailsWidth = 360;

    public AlbumsView()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded pairs every += with a -=.
        // DataContextChanged rebinds only while loaded, because Loaded handles the other case.
        Loaded += (_, _) => ObserveViewModel();
        Unloaded += (_, _) => StopObserving();
        DataContextChanged += (_, _) => { if (IsLoaded) ObserveViewModel(); };
    }

    private void ObserveViewModel()
    {
        // Unsubscribing first keeps repeated calls from attaching the handler twice.
        StopObserving();
        _observedViewModel = DataContext as MainViewModel;
        if (_observedViewModel is not null)
            _observedViewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        UpdatePreviewLayout();
    }

    private void StopObserving()
    {
        if (_observedViewModel is not null)
            _observedViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        _observedViewModel = null;
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsAlbumContentsOpen) or
            nameof(MainViewModel.IsPreviewPaneOpen) or nameof(MainViewModel.IsMediaPreviewOpen))
            UpdatePreviewLayout();
    }

    private void Workspace_OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdatePreviewLayout();

    private void UpdatePreviewLayout()
    {
        // Returns early until the named parts exist and the DataContext is a MainViewModel.
        if (PreviewColumn is null || PreviewSplitter is null || DataContext is not MainViewModel viewModel)
            return;
        // The media preview always hides the column. Otherwise the album list always shows it, as
        // details, while open album contents show it only if IsPreviewPaneOpen.
        var open = !viewModel.IsMediaPreviewOpen && (!viewModel.IsAlbumContentsOpen || viewModel.IsPreviewPaneOpen);
        // For example, a 900 wide workspace caps the preview at 634, while a 400 wide one still
        // allows 280 rather than 134.
        var maximum = Math.Max(280, AlbumWorkspace!.ActualWidth - 266);
        // When closed, MinWidth 0 and an unbounded MaxWidth let the width reach 0 instead of being
        // held at 280.
        PreviewColumn.MinWidth = open ? 280 : 0;
        PreviewColumn.MaxWidth = open ? maximum : double.PositiveInfinity;
        // With _previewWidth 360 and a maximum of 300 the column gets 300, yet the field keeps 360
        // for when the window widens again.
        PreviewColumn.Width = new GridLength(open
            ? Math.Clamp(viewModel.IsAlbumContentsOpen ? _previewWidth : _detailsWidth, 280, maximum)
            : 0);
        // The splitter column is 6 wide when open and 0 when closed.
        SplitterColumn!.Width = new GridLength(open ? 6 : 0);
        PreviewSplitter.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PreviewSplitter_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // A cancelled drag stores nothing. Otherwise the width goes into whichever mode is
        // current.
        if (e.Canceled || DataContext is not MainViewModel viewModel) return;
        if (viewModel.IsAlbumContentsOpen)
            _previewWidth = PreviewColumn.ActualWidth;
        else
            _detailsWidth = PreviewColumn.ActualWidth;
    }

    private void Album_OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Album_OnOpen(sender, e);
    }

    private void Album_OnOpen(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel) viewModel.OpenSelectedAlbum();
    }

    private void AllAlbums_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel) viewModel.ShowAllAlbums();
    }

    private void AddFiles_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel) viewModel.BeginAddAlbumFiles();
    }

    private void Member_OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Runs the command only when CanExecute allows it.
        if (DataContext is MainViewModel viewModel && viewModel.OpenLargePreviewCommand.CanExecute(null))
            viewModel.OpenLargePreviewCommand.Execute(null);
    }

    private void Member_OnRightClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem and selects that item. A click
        // outside any item leaves the selection unchanged.
        if (sender is ListBox list &&
            ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem item)
            list.SelectedItem = item.DataContext;
    }
}
