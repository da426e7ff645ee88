namespace JalsaLor.Client.Core.Albums;

/// <summary>Обновляет ссылки альбомов после переименования или перемещения объектов.</summary>
public static class AlbumLinks
{
    /// <summary>Удаляет ссылки без отсутствующего bucket и возвращает план для многошаговой операции.</summary>
    public static AlbumCleanupPlan PlanMissingConnectionCleanup(IEnumerable<MediaAlbum> albums,
        IReadOnlySet<Guid> connectionIds)
    {
        ArgumentNullException.ThrowIfNull(albums);
        ArgumentNullException.ThrowIfNull(connectionIds);
        var cleaned = new List<MediaAlbum>();
        int removed = 0, empty = 0, affected = 0;
        foreach (var album in albums)
        {
            // Only items whose connection id is still in the set are kept. An album left with no
            // items is counted as empty and is left out of the plan instead of kept.
            var items = album.Items.Where(item => connectionIds.Contains(item.ConnectionId)).ToArray();
            int delta = album.Items.Count - items.Length;
            // An album with nothing removed goes into the plan as the same instance and does not
            // count as affected.
            if (delta == 0)
            {
                cleaned.Add(album);
                continue;
            }
            affected++;
            removed += delta;
            if (items.Length == 0)
                empty++;
            else
                cleaned.Add(album with { Items = items });
        }
        return new AlbumCleanupPlan(cleaned, removed, empty, affected);
    }

    /// <summary>Заменяет ссылки с префиксом старого ключа; для каталога сохраняет относительный путь объектов внутри него.</summary>
    public static MediaAlbum Relocate(MediaAlbum album, Guid connectionId, string sourceKey, string destinationKey, bool directory)
    {
        ArgumentNullException.ThrowIfNull(album);
        ArgumentException.ThrowIfNullOrEmpty(sourceKey);
        ArgumentException.ThrowIfNullOrEmpty(destinationKey);
        // Файлы хранят ключ файла, а переименование каталога — его ключ без завершающей косой черты.
        string source = directory ? sourceKey.TrimEnd('/') : sourceKey;
        string destination = directory ? destinationKey.TrimEnd('/') : destinationKey;
        bool changed = false;
        var items = album.Items.Select(item =>
        {
            // For a directory, a key must start with the trimmed source plus "/", so "a/bc" never
            // matches a move of "a/b". An exact match is checked against the untrimmed source key.
            if (item.ConnectionId != connectionId ||
                (item.Key != sourceKey && !(directory && item.Key.StartsWith(source + "/", StringComparison.Ordinal))))
                return item;
            changed = true;
            // Example: source "photos", destination "archive", key "photos/trip/x.jpg" gives
            // "archive/trip/x.jpg" with the name "x.jpg".
            string next = destination + item.Key[source.Length..];
            return item with { Key = next, Name = next.Split('/')[^1] };
        }).ToArray();
        // When nothing matched, the caller gets the same instance back.
        return changed ? album with { Items = items } : album;
    }
}
