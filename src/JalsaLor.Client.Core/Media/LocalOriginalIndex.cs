using System.Text.Json;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Media;

/// <summary>Сохранённая пользователем копия оригинала на этом компьютере.</summary>
public sealed record LocalOriginal(string Location, long Size);

/// <summary>
/// Запоминает, куда пользователь скачал оригинал, чтобы просмотр и открытие брали локальную копию той же версии
/// объекта (подключение, ключ, размер, ETag).
/// </summary>
public sealed class LocalOriginalIndex(string indexPath)
{
    private readonly string _path = Path.GetFullPath(indexPath);

    /// <summary>Локальная копия этой версии объекта или <see langword="null"/>.</summary>
    public async Task<LocalOriginal?> FindAsync(StorageConnection connection, ObjectEntry entry, CancellationToken cancellationToken)
    {
        // The copy is used only for the same connection, key, size and ETag; a changed object
        // misses it. Whether the file still exists is not checked here.
        var item = (await ReadAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(item =>
            item.ConnectionId == connection.Id && item.Key == entry.Key && item.Size == entry.Size && item.ETag == entry.ETag);
        return item is null ? null : new LocalOriginal(item.Location, item.Size);
    }

    /// <summary>Запоминает скачанную копию вместо прежней записи этого объекта.</summary>
    public async Task RememberAsync(StorageConnection connection, ObjectEntry entry, string localPath, CancellationToken cancellationToken)
    {
        // One entry per connection and key; a new download replaces the earlier entry even if the
        // version differs.
        var items = (await ReadAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => item.ConnectionId != connection.Id || item.Key != entry.Key)
            .Append(new Entry(connection.Id, entry.Key, entry.Size, entry.ETag, Path.GetFullPath(localPath)))
            .ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing a uniquely named file and moving it over the index means readers see either the
        // old or the new whole file.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".pending";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(items), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, _path, true);
    }

    private async Task<Entry[]> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path)) return [];
        await using var input = File.OpenRead(_path);
        // A missing file or a JSON null reads as an empty index.
        return await JsonSerializer.DeserializeAsync<Entry[]>(input, cancellationToken: cancellationToken).ConfigureAwait(false) ?? [];
    }

    private sealed record Entry(Guid ConnectionId, string Key, long Size, string? ETag, string Location);
}
