/*
 * Holds what album sync planning works with: a snapshot of projections, problems, local journal
 * events and media for one album, and the plans and conflict plans built from it. AlbumSyncPlan
 * copies its media into a list and derives a version by hashing the display name and every item's
 * fields, so two plans with the same name and the same items in any order get the same version. A
 * conflict plan pairs an album projection with replay operations and event arrays. A plan result
 * carries a plan, a conflict or both.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalsaLor.Client.Core.Albums.Sync;

/// <summary>What <see cref="AlbumSyncPlanner"/> plans from: the projected albums, the journal and the current media.</summary>
public sealed record AlbumSyncPlanningSnapshot(
    Guid AlbumId,
    IReadOnlyList<AlbumSyncProjection> Projections,
    IReadOnlyList<AlbumSyncProblem> Problems,
    IReadOnlyList<StoredAlbumSyncEvent> LocalEvents,
    IReadOnlyList<AlbumSyncItem> Media);

/// <summary>An album's name and media; its version is a digest of both.</summary>
public sealed class AlbumSyncPlan(string displayName, IEnumerable<AlbumSyncItem> media, AlbumSyncProjection? album)
{
    public AlbumSyncPlan(AlbumSyncProjection album, IEnumerable<AlbumSyncItem> media) : this(album.Name, media, album) { }

    public string DisplayName { get; } = displayName;

    public IReadOnlyList<AlbumSyncItem> Media { get; } = [.. media];

    public AlbumSyncProjection? Album { get; } = album;

    /// <summary>
    /// SHA-256 over UTF-8 text, written as lowercase hex and recomputed on every read. The text is
    /// the display name, then one line per item sorted by key with ordinal comparison, with key,
    /// name, size, Unix milliseconds and ETag separated by tabs, all joined by newlines. A missing
    /// LastModified leaves an empty field.
    /// </summary>
    public string ProjectionVersion => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
        Media.OrderBy(m => m.Key, StringComparer.Ordinal).Select(m => $"{m.Key}\t{m.Name}\t{m.Size}\t{m.LastModified?.ToUnixTimeMilliseconds()}\t{m.ETag}")
            .Prepend(DisplayName)))));

    public static AlbumSyncPlan FromMedia(AlbumSyncProjection album, IEnumerable<AlbumSyncItem> media) => new(album, media);
}

public sealed record AlbumSyncReconciliationOperation(
    AlbumSyncOperationKind Kind,
    Guid AlbumId,
    string AlbumName,
    string? Key = null,
    string? SourceObjectKey = null);

/// <summary>Own events that do not fit the album as others left it, and what to replay.</summary>
public sealed record AlbumSyncConflictPlan(
    AlbumSyncProjection Album,
    IReadOnlyList<AlbumSyncReconciliationOperation> Operations,
    StoredAlbumSyncEvent[] Own,
    string ProjectionVersion,
    string? ExpectedBaseVersion = null,
    AlbumSyncPlan? Prepared = null,
    StoredAlbumSyncEvent[]? Remote = null)
{
    /// <summary>
    /// Built from the projection's own items, so its ProjectionVersion can be compared with that of
    /// a plan built from local media.
    /// </summary>
    public AlbumSyncPlan RemoteCatalogue => AlbumSyncPlan.FromMedia(Album, Album.Items);
}

public sealed record AlbumSyncPlanResult(AlbumSyncPlan? Plan, AlbumSyncConflictPlan? Conflict)
{
    public static AlbumSyncPlanResult Success(AlbumSyncPlan plan, AlbumSyncConflictPlan? conflict) => new(plan, conflict);

    /// <summary>
    /// The conflict comes first, and the prepared plan, which may be null, goes into Plan.
    /// </summary>
    public static AlbumSyncPlanResult ConflictResult(AlbumSyncConflictPlan conflict, AlbumSyncPlan? prepared) => new(prepared, conflict);
}
