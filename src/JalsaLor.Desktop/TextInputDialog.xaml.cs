/*
 * Shows a modal prompt that returns its text trimmed. The prompt binds through a DataContext
 * pointing at the dialog itself. Save does nothing while the trimmed text is empty.
 */
using System.Windows;

namespace JalsaLor.Desktop;

public partial class TextInputDialog : Window
{
    public TextInputDialog(string title, string promptText, string initialValue)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => NativeChrome.Apply(this);
        Title = title;
        PromptText = promptText;
        DataContext = this;
        ValueBox.Text = initialValue;
        // Preselecting the initial value lets typing replace it. Focus moves on Loaded, once the
        // box can accept it.
        ValueBox.SelectAll();
        Loaded += (_, _) => ValueBox.Focus();
    }

    public string PromptText { get; }
    public string ResultText => ValueBox.Text.Trim();

    private void Save_OnClick(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input counts as empty because ResultText trims.
        if (ResultText.Length == 0) return;
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
