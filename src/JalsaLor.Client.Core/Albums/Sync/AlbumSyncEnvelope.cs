namespace JalsaLor.Client.Core.Albums.Sync;

/// <summary>
/// Item inside an album after album sync operations have been replayed.
/// </summary>
/// <param name="Key">Private album S3 key.</param>
/// <param name="Name">Clear file name derived from the key.</param>
/// <param name="Size">Clear object size. Present only for account-key projections.</param>
/// <param name="LastModified">Clear object modification time. Present only for account-key projections.</param>
/// <param name="ETag">Server object version identifier. Present only for account-key projections.</param>
public sealed record AlbumSyncItem(
    string Key,
    string Name,
    long Size,
    DateTimeOffset? LastModified,
    string? ETag);

/// <summary>
/// Album sync operation before encryption or signing.
/// </summary>
/// <param name="Kind">Operation type.</param>
/// <param name="Name">Album name for create and rename operations.</param>
/// <param name="AlbumCreatedAt">Client-side album creation time carried only by create.</param>
/// <param name="Items">Private album items for add operations.</param>
/// <param name="Keys">Private album item keys for remove operations.</param>
public sealed record AlbumSyncOperation(
    AlbumSyncOperationKind Kind,
    string? Name = null,
    DateTimeOffset? AlbumCreatedAt = null,
    IReadOnlyList<AlbumSyncItem>? Items = null,
    IReadOnlyList<string>? Keys = null);

/// <summary>
/// Authenticated album synchronization event before encryption and Ed25519 signing.
/// </summary>
/// <param name="SchemaVersion">Album sync document schema version.</param>
/// <param name="Id">Event identifier.</param>
/// <param name="DeviceId">Publishing device identifier.</param>
/// <param name="Sequence">Monotonic sequence number of the device within the storage scope (all its albums).</param>
/// <param name="AlbumId">Album identifier.</param>
/// <param name="CreatedAtUtc">Event creation time.</param>
/// <param name="Parents">Event identifiers known by the publishing device.</param>
/// <param name="Operations">Album document operations.</param>
public sealed record AlbumSyncEnvelope(
    int SchemaVersion,
    Guid Id,
    Guid DeviceId,
    long Sequence,
    Guid AlbumId,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<string> Parents,
    IReadOnlyList<AlbumSyncOperation> Operations);

/// <summary>
/// Encrypted and signed album synchronization event stored in the user namespace.
/// </summary>
/// <param name="Key">S3 object key containing the event.</param>
/// <param name="Envelope">Decrypted and verified album sync event.</param>
public sealed record StoredAlbumSyncEvent(
    string Key,
    AlbumSyncEnvelope Envelope);

/// <summary>
/// Album state computed by replaying album sync events.
/// </summary>
/// <param name="Id">Album identifier.</param>
/// <param name="Name">Effective album name.</param>
/// <param name="CreatedAt">Effective album creation time.</param>
/// <param name="IsDeleted">Whether the effective album state is deleted.</param>
/// <param name="Items">Effective album items. Client-only fields are populated by the client layer.</param>
/// <param name="ConflictingNames">Concurrent album names that the client may offer to duplicate.</param>
public sealed record AlbumSyncProjection(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    bool IsDeleted,
    IReadOnlyList<AlbumSyncItem> Items,
    IReadOnlyList<string> ConflictingNames);
