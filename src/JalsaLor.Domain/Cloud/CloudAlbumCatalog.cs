namespace JalsaLor.Domain.Cloud;

public sealed record CloudAlbumCatalog(Guid AccountId, IReadOnlyList<CloudAlbumHeader> Items);

public sealed record CloudAlbumHeader(Guid Id, long Version);

public sealed record CloudAlbumSnapshot(
    Guid Id,
    long Version,
    string Name,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CloudAlbumObject> Items);

public sealed record CloudAlbumObject(
    Guid Id,
    string Key,
    string Name,
    long Size,
    DateTimeOffset? UpdatedAt,
    string? Checksum);
