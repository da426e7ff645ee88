// Stands in for the JalmeTor Cloud server: the account's objects (folders by "/" in keys) and its albums, in memory.
using System.Security.Cryptography;

namespace JalmeTorServer;

/// <summary>One account's objects and albums. Folder markers are keys ending in "/" with no content.</summary>
public sealed class CloudStore
{
    private const long QuotaBytes = 10L * 1024 * 1024 * 1024;
    private readonly Lock _gate = new();
    private readonly SortedDictionary<string, StoredObject> _objects = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, StoredAlbum> _albums = [];
    private readonly Guid _accountUuid = Guid.NewGuid();

    public IResult State()
    {
        lock (_gate)
        {
            var used = _objects.Values.Sum(item => item.Data.LongLength);
            return Results.Ok(new CloudState("active", QuotaBytes, used, QuotaBytes - used, "server_side"));
        }
    }

    /// <summary>Direct children of <paramref name="prefix"/>, ordered by key; the cursor is the last key returned.</summary>
    public IResult List(string? prefix, string? cursor, int limit)
    {
        var directory = Directory(prefix);
        limit = Math.Clamp(limit, 1, 200);
        lock (_gate)
        {
            var children = new SortedDictionary<string, ObjectItem>(StringComparer.Ordinal);
            foreach (var stored in _objects.Values.Where(item => item.Key.StartsWith(directory, StringComparison.Ordinal) && item.Key != directory))
            {
                var slash = stored.Key.IndexOf('/', directory.Length);
                var key = slash < 0 ? stored.Key : stored.Key[..(slash + 1)];
                if (slash < 0) children[key] = ToItem(stored);
                else if (!children.TryGetValue(key, out var folder) || folder.UpdatedAt < stored.UpdatedAt) children[key] = FolderItem(key, stored.UpdatedAt);
            }
            var page = children.Values.Where(item => cursor is null || string.CompareOrdinal(item.Key, cursor) > 0).Take(limit + 1).ToList();
            var hasMore = page.Count > limit;
            if (hasMore) page.RemoveAt(limit);
            return Results.Ok(new ObjectList(page, hasMore ? page[^1].Key : null));
        }
    }

    /// <summary>A file, or a folder when the key ends in "/" and anything lies under it.</summary>
    public IResult Metadata(string key)
    {
        lock (_gate)
        {
            if (key.EndsWith('/'))
            {
                var directory = Directory(key);
                var newest = _objects.Values.Where(item => item.Key.StartsWith(directory, StringComparison.Ordinal)).MaxBy(item => item.UpdatedAt);
                return directory.Length > 0 && newest is not null ? Results.Ok(FolderItem(directory, newest.UpdatedAt)) : NotFound();
            }
            return File(key) is { } stored ? Results.Ok(ToItem(stored)) : NotFound();
        }
    }

    /// <summary>The content; a Range header gets 206 with Content-Range.</summary>
    public IResult Download(string key)
    {
        lock (_gate)
            return File(key) is { } stored
                ? Results.Bytes(stored.Data, stored.ContentType, lastModified: stored.UpdatedAt, enableRangeProcessing: true)
                : NotFound();
    }

    public IResult Put(string key, byte[] data, string? contentType)
    {
        var normalized = Normalize(key);
        if (normalized.Length == 0) return InvalidKey();
        lock (_gate)
        {
            var id = _objects.TryGetValue(normalized, out var existing) ? existing.Id : Guid.NewGuid();
            _objects[normalized] = new StoredObject(id, normalized, data, contentType ?? "application/octet-stream",
                Convert.ToHexStringLower(SHA256.HashData(data)), DateTimeOffset.UtcNow);
        }
        return Done();
    }

    /// <summary>Removes a file, or a folder's whole tree when the key ends in "/".</summary>
    public IResult Delete(string key)
    {
        var directory = key.EndsWith('/') ? Directory(key) : null;
        if (directory == "") return InvalidKey();
        lock (_gate)
        {
            foreach (var stored in _objects.Keys.Where(item => directory is null ? item == Normalize(key) : item.StartsWith(directory, StringComparison.Ordinal)).ToList())
                _objects.Remove(stored);
        }
        return Done();
    }

    /// <summary>Copies a file (a new object), or moves it (the same object under a new key, so albums keep it).</summary>
    public IResult Copy(string sourceKey, string destinationKey, bool move)
    {
        var destination = Normalize(destinationKey);
        if (destination.Length == 0) return InvalidKey();
        lock (_gate)
        {
            if (File(sourceKey) is not { } source) return NotFound();
            if (move) _objects.Remove(source.Key);
            _objects[destination] = source with { Id = move ? source.Id : Guid.NewGuid(), Key = destination, UpdatedAt = DateTimeOffset.UtcNow };
        }
        return Done();
    }

    public IResult CreateFolder(string key)
    {
        var directory = Directory(key);
        if (directory.Length == 0) return InvalidKey();
        lock (_gate)
            _objects.TryAdd(directory, new StoredObject(Guid.NewGuid(), directory, [], "application/x-directory", null, DateTimeOffset.UtcNow));
        return Done();
    }

    public IResult Catalog()
    {
        lock (_gate)
            return Results.Ok(new AlbumCatalog(_accountUuid,
                _albums.Values.OrderBy(album => album.Id).Select(album => new AlbumHeader(album.Id, album.Version)).ToList()));
    }

    public IResult GetAlbum(Guid id)
    {
        lock (_gate)
            return _albums.TryGetValue(id, out var album)
                ? Results.Ok(Detail(album))
                : ApiError.Result(StatusCodes.Status404NotFound, "album_not_found");
    }

    /// <summary>Applies a change made at <c>base_version</c> (0 for a new album); a stale one is refused with 422.</summary>
    public IResult ChangeAlbum(Guid id, AlbumChange change)
    {
        lock (_gate)
        {
            var current = _albums.GetValueOrDefault(id);
            var version = current?.Version ?? 0;
            if (change.AccountUuid != _accountUuid)
                return Rejected("account_mismatch", "Альбом относится к другой учётной записи.");
            if (change.BaseVersion != version)
                return Rejected("stale_base_version", $"Альбом уже изменён: версия на сервере {version}, изменение сделано от версии {change.BaseVersion}.");
            if (change.Delete)
            {
                _albums.Remove(id);
                return Results.NoContent();
            }
            var added = new List<Guid>();
            foreach (var key in change.AddKeys ?? [])
            {
                if (File(key) is not { } stored) return Rejected("object_not_found", $"Объект «{key}» не найден.");
                added.Add(stored.Id);
            }
            var album = new StoredAlbum(id, version + 1, change.Name, current?.CreatedAt ?? change.CreatedAt ?? DateTimeOffset.UtcNow,
                (current?.ObjectIds ?? []).Concat(added).Except(change.RemoveObjectUuids ?? []).ToList());
            _albums[id] = album;
            return Results.Ok(Detail(album));
        }
    }

    /// <summary>The album with its objects as they are now; objects deleted since are left out.</summary>
    private AlbumDetail Detail(StoredAlbum album) => new(album.Id, album.Version, album.Name, album.CreatedAt, album.ObjectIds
        .Select(id => _objects.Values.FirstOrDefault(item => item.Id == id))
        .OfType<StoredObject>()
        .Select(item => new AlbumItem(item.Id, item.Key, NameOf(item.Key), item.Data.LongLength, item.UpdatedAt, item.Checksum))
        .ToList());

    private StoredObject? File(string key) =>
        _objects.TryGetValue(Normalize(key), out var stored) && !key.EndsWith('/') && !stored.Key.EndsWith('/') ? stored : null;

    private static string Normalize(string? key) => string.Join('/', (key ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));

    private static string Directory(string? key) => Normalize(key) is { Length: > 0 } normalized ? normalized + "/" : "";

    private static string NameOf(string key) => key.TrimEnd('/')[(key.TrimEnd('/').LastIndexOf('/') + 1)..];

    private static ObjectItem ToItem(StoredObject item) =>
        new(item.Key, NameOf(item.Key), item.Data.LongLength, item.ContentType, item.Checksum, false, item.UpdatedAt);

    private static ObjectItem FolderItem(string key, DateTimeOffset updatedAt) => new(key, NameOf(key), 0, null, null, true, updatedAt);

    private static IResult Done() => Results.Ok(new Mutation(true));

    private static IResult NotFound() => ApiError.Result(StatusCodes.Status404NotFound, "object_not_found");

    private static IResult InvalidKey() => ApiError.Result(StatusCodes.Status400BadRequest, "invalid_key");

    private static IResult Rejected(string error, string detail) => ApiError.Result(StatusCodes.Status422UnprocessableEntity, error, detail);

    private sealed record StoredObject(Guid Id, string Key, byte[] Data, string ContentType, string? Checksum, DateTimeOffset UpdatedAt);

    private sealed record StoredAlbum(Guid Id, long Version, string Name, DateTimeOffset CreatedAt, IReadOnlyList<Guid> ObjectIds);
}

public sealed record CloudState(string Status, long QuotaBytes, long UsedBytes, long AvailableBytes, string EncryptionMode);

public sealed record ObjectItem(string Key, string Name, long SizeBytes, string? ContentType, string? ChecksumSha256, bool IsFolder, DateTimeOffset UpdatedAt);

public sealed record ObjectList(IReadOnlyList<ObjectItem> Items, string? NextCursor);

public sealed record Mutation(bool Ok);

public sealed record AlbumCatalog(Guid AccountUuid, IReadOnlyList<AlbumHeader> Items);

public sealed record AlbumHeader(Guid Uuid, long Version);

public sealed record AlbumDetail(Guid Uuid, long Version, string Name, DateTimeOffset CreatedAt, IReadOnlyList<AlbumItem> Items);

public sealed record AlbumItem(Guid Uuid, string Key, string Name, long SizeBytes, DateTimeOffset? UpdatedAt, string? ChecksumSha256);

public sealed record AlbumChange(Guid AccountUuid, long BaseVersion, string Name, DateTimeOffset? CreatedAt,
    IReadOnlyList<string>? AddKeys, IReadOnlyList<Guid>? RemoveObjectUuids, bool Delete);
