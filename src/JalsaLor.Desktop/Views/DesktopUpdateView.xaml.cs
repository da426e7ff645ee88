/*
 * Holds an update view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace JalsaLor.Desktop.Views;

public partial class DesktopUpdateView : UserControl
{
    public DesktopUpdateView()
    {
        InitializeComponent();
    }
}
