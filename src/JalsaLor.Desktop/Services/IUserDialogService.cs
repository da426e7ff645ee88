/*
 * Abstracts user prompts. By default the album-name picker reuses Prompt with the first name as
 * its initial value, and the storage picker keeps current or takes the first connection without
 * asking.
 */
using JalsaLor.Domain.Connections;

namespace JalsaLor.Desktop.Services;

public interface IUserDialogService
{
    bool Confirm(string message, string title);
    string? Prompt(string message, string title, string initialValue = "");
    string? SelectAlbumName(IReadOnlyList<string> names) => Prompt("Выберите название альбома или введите новое", "Добавить в альбом", names.Count > 0 ? names[0] : "Новый альбом");
    Guid? SelectAlbumStorage(IReadOnlyList<StorageConnection> connections, Guid? current) => current ?? (connections.Count > 0 ? connections[0].Id : null);
    void ShowError(string message);
    void ShowInformation(string message);
}
