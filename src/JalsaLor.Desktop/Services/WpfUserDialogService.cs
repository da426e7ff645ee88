/*
 * Shows WPF dialogs for the user-prompt abstraction, owned by the main window when one exists.
 * Album choices go through AlbumPickerDialog and free text through TextInputDialog. Confirmations
 * and messages go through MessageBox.
 */
using System.Linq;
using System.Windows;
using JalsaLor.Domain.Connections;

namespace JalsaLor.Desktop.Services;

public sealed class WpfUserDialogService : IUserDialogService
{
    public Guid? SelectAlbumStorage(IReadOnlyList<StorageConnection> connections, Guid? current)
    {
        // With no connections, the picker is skipped and null is returned.
        if (connections.Count is 0) return null;
        // Each label shows the name, the bucket and the first six hex digits of the id, so
        // connections with the same name can be told apart. Labels keep the order of connections,
        // so the chosen index maps straight back to an id.
        var dialog = new AlbumPickerDialog(connections.Select(item => $"{item.Name} · {item.Bucket} · {item.Id.ToString("N")[..6]}").ToArray(), true) { Owner = Application.Current?.MainWindow };
        // A cancelled dialog or a negative index gives null.
        return dialog.ShowDialog() == true && dialog.SelectedStorageIndex >= 0 ? connections[dialog.SelectedStorageIndex].Id : null;
    }

    public string? SelectAlbumName(IReadOnlyList<string> names)
    {
        var dialog = new AlbumPickerDialog(names, false) { Owner = Application.Current?.MainWindow };
        return dialog.ShowDialog() == true ? dialog.ResultText : null;
    }

    /// <summary>
    /// Only a Yes answer counts as confirmation. No, or closing the box, returns false.
    /// </summary>
    public bool Confirm(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    public string? Prompt(string message, string title, string initialValue = "")
    {
        var dialog = new TextInputDialog(title, message, initialValue) { Owner = Application.Current?.MainWindow };
        return dialog.ShowDialog() == true ? dialog.ResultText : null;
    }

    public void ShowError(string message) =>
        MessageBox.Show(message, "JalsaLor — ошибка", MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowInformation(string message) =>
        MessageBox.Show(message, "JalsaLor", MessageBoxButton.OK, MessageBoxImage.Information);
}
