/*
 * Works in two modes chosen by pickStorage. In storage mode only the list is shown and its
 * selected index is the result. In name mode a text box is also shown, a list selection is copied
 * into it, and its trimmed text is the result. OK sets a true dialog result only when the mode's
 * value is present.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalsaLor.Desktop;

/// <summary>Chooses a storage for a new album (pickStorage) or an album name: an existing one or a new one typed in.</summary>
public partial class AlbumPickerDialog : Window
{
    private readonly bool _pickStorage;

    public AlbumPickerDialog(IReadOnlyList<string> items, bool pickStorage)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => NativeChrome.Apply(this);
        _pickStorage = pickStorage;
        Title = pickStorage ? "Хранилище альбома" : "Альбом";
        PromptLabel.Text = pickStorage
            ? "Выберите хранилище, в котором будет жить новый альбом."
            : "Выберите альбом из списка или введите название нового.";
        ItemsList.ItemsSource = items;
        NameBox.Visibility = pickStorage ? Visibility.Collapsed : Visibility.Visible;
        // Preselects the first entry so OK can succeed without a click.
        if (items.Count > 0) ItemsList.SelectedIndex = 0;
        Loaded += (_, _) => (pickStorage ? (UIElement)ItemsList : NameBox).Focus();
    }

    /// <summary>
    /// -1 in name mode, and null text in storage mode, so each caller reads only its mode's result.
    /// </summary>
    public int SelectedStorageIndex => _pickStorage ? ItemsList.SelectedIndex : -1;
    public string? ResultText => _pickStorage ? null : NameBox.Text.Trim();

    private void ItemsList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_pickStorage && ItemsList.SelectedItem is string name)
        {
            NameBox.Text = name;
            NameBox.SelectAll();
        }
    }

    /// <summary>
    /// A double-click goes through the same check as OK.
    /// </summary>
    private void ItemsList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) => Ok_OnClick(sender, e);

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        // Storage mode requires a selection and name mode a non-blank name. Otherwise the dialog
        // stays open.
        if (_pickStorage ? SelectedStorageIndex < 0 : string.IsNullOrEmpty(ResultText)) return;
        DialogResult = true;
    }
}
