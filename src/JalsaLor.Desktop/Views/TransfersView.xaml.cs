/*
 * Code-behind for the transfers view that only loads its XAML.
 */
using System.Windows.Controls;

namespace JalsaLor.Desktop.Views;

public partial class TransfersView : UserControl
{
    public TransfersView() => InitializeComponent();
}
