/*
 * Immutable records that carry album sync data: merge results and problems, transactions holding
 * encoded events, the sources a run reads, and a run's outcome with its failures. The attribute on
 * each positional property sets its JSON name, so these names must stay as they are to keep
 * serialized data readable.
 */
using System.Text.Json.Serialization;

namespace JalsaLor.Client.Core.Albums.Sync;

public sealed record AlbumSyncProblem([property: JsonPropertyName("key")] string Key, [property: JsonPropertyName("code")] string Code);

/// <summary>
/// Holds the merged album projections, the head strings and any problems raised during the merge.
/// </summary>
public sealed record AlbumSyncMergeResult([property: JsonPropertyName("albums")] IReadOnlyList<AlbumSyncProjection> Albums, [property: JsonPropertyName("heads")] IReadOnlyList<string> Heads, [property: JsonPropertyName("problems")] IReadOnlyList<AlbumSyncProblem> Problems);

/// <summary>
/// System.Text.Json writes Bytes as a base64 string, and record equality compares this array by
/// reference, not by content.
/// </summary>
public sealed record AlbumSyncEncodedEvent([property: JsonPropertyName("key")] string Key, [property: JsonPropertyName("bytes")] byte[] Bytes);

/// <summary>
/// DesiredAlbum is nullable, so a transaction can carry events without an album value.
/// </summary>
public sealed record AlbumSyncTransaction([property: JsonPropertyName("id")] Guid Id, [property: JsonPropertyName("revision")] long Revision, [property: JsonPropertyName("scopeId")] string ScopeId, [property: JsonPropertyName("albumId")] Guid AlbumId, [property: JsonPropertyName("desiredAlbum")] MediaAlbum? DesiredAlbum, [property: JsonPropertyName("events")] IReadOnlyList<AlbumSyncEncodedEvent> Events);

public sealed record AlbumSyncSource([property: JsonPropertyName("connectionId")] Guid ConnectionId, [property: JsonPropertyName("scopeId")] string ScopeId, [property: JsonPropertyName("name")] string Name);

public sealed record CloudAlbumSyncSource([property: JsonPropertyName("connectionId")] Guid ConnectionId, [property: JsonPropertyName("endpoint")] string Endpoint, [property: JsonPropertyName("name")] string Name);

public sealed record AlbumSyncFailure([property: JsonPropertyName("connectionId")] Guid ConnectionId, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("kind")] AlbumSyncFailureKind Kind);

/// <summary>
/// Changed and Failures are independent, so a run can report a change and failures together.
/// </summary>
public sealed record AlbumSyncRunResult([property: JsonPropertyName("changed")] bool Changed, [property: JsonPropertyName("failures")] IReadOnlyList<AlbumSyncFailure> Failures);
