/*
 * Lays out a cloud connection form with a code panel beside it. Below 780 wide it switches to a
 * stacked layout by moving the panel down a grid row and swapping column gaps for a row gap. It
 * also validates measured layout bounds for diagnostics and copies the user code to the clipboard,
 * showing a tooltip hint when the clipboard call fails.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using JalsaLor.Desktop.ViewModels;

namespace JalsaLor.Desktop.Views;

public partial class ManagedCloudConnectView : UserControl
{
    public ManagedCloudConnectView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The stacked state is read back from the panel's grid row, which View_OnSizeChanged sets to 2
    /// when stacked.
    /// </summary>
    internal bool IsStacked => Grid.GetRow(CodePanel) == 2;

    /// <summary>
    /// Measures five elements in this view's coordinates and throws at the first violation. Inputs
    /// must stay within the form column ±1 and be 44 to 46 tall. The gap must reach 19 when stacked
    /// or 27 side by side, each one below the 20 and 28 set on resize.
    /// </summary>
    internal object VerifyLayout()
    {
        Rect Bounds(FrameworkElement element) =>
            element.TransformToAncestor(this).TransformBounds(new Rect(element.RenderSize));
        var form = Bounds(FormColumn);
        var code = Bounds(CodePanel);
        var card = Bounds(ConnectionCard);
        var server = Bounds(ServerInput);
        var device = Bounds(DeviceInput);

        foreach (var rect in new[] { form, code, card, server, device })
            if (rect.Width <= 0 || !double.IsFinite(rect.Width))
                throw new InvalidOperationException("Cloud form has invalid bounds.");
        if (server.Left < form.Left - 1 || server.Right > form.Right + 1 || device.Right > form.Right + 1)
            throw new InvalidOperationException("Cloud input extends beyond its column.");
        if (server.Height is < 44 or > 46 || device.Height is < 44 or > 46)
            throw new InvalidOperationException("Cloud input has excessive internal padding.");

        var gap = IsStacked ? code.Top - form.Bottom : code.Left - form.Right;
        if (gap < (IsStacked ? 19 : 27))
            throw new InvalidOperationException("Cloud form columns overlap.");
        // Only the side-by-side layout limits the card to the taller column plus 170.
        if (!IsStacked && card.Height > Math.Max(form.Height, code.Height) + 170)
            throw new InvalidOperationException("Cloud card stretches beyond its content.");
        return new
        {
            root = ActualWidth, rootHeight = ActualHeight, cardHeight = card.Height,
            formWidth = form.Width, codeWidth = code.Width, gap, stacked = IsStacked
        };
    }

    private void View_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The design has two fixed forms; only their layout mode changes with the
        // window.
        if (BodyGrid is null) return;
        // At a width of 779 the view stacks: the gap and code columns become 0, a 20 row gap
        // appears, and the panel moves to row 2, column 0.
        var stacked = e.NewSize.Width < 780;
        ColumnGap.Width = new GridLength(stacked ? 0 : 28);
        CodeColumn.Width = new GridLength(stacked ? 0 : 280);
        RowGap.Height = new GridLength(stacked ? 20 : 0);
        Grid.SetColumn(CodePanel, stacked ? 0 : 2);
        Grid.SetRow(CodePanel, stacked ? 2 : 0);
    }

    private void CopyCode_OnClick(object sender, RoutedEventArgs e)
    {
        // There is nothing to copy until HasManagedCloudCode is true.
        if (DataContext is not MainViewModel viewModel || !viewModel.HasManagedCloudCode) return;
        try
        {
            // Clipboard.SetText can throw a COMException, which derives from ExternalException,
            // when the clipboard cannot be opened.
            Clipboard.SetText(viewModel.ManagedCloudUserCode);
        }
        catch (ExternalException)
        {
            if (sender is Button button)
                button.ToolTip = "Не удалось скопировать. Выделите код и нажмите Ctrl+C.";
        }
    }
}
