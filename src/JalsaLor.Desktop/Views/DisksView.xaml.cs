/*
 * Handles two kinds of clicks in a disk view. A More button opens its own context menu anchored to
 * itself, and filter buttons pass their Tag to the view model as the filter key.
 */
using System.Windows;
using System.Windows.Controls;
using JalsaLor.Desktop.ViewModels;

namespace JalsaLor.Desktop.Views;

public partial class DisksView : UserControl
{
    public DisksView()
    {
        InitializeComponent();
    }

    private void More_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ContextMenu: { } menu } button)
        {
            // Anchoring to the clicked button places the menu at that button.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    private void Filter_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel && sender is Button button)
            viewModel.SetDiskFilter(button.Tag?.ToString() ?? "all");
    }
}
