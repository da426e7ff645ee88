/*
 * Describes one album change for an account: keys to add, object ids to remove, or deletion.
 */
namespace JalsaLor.Domain.Cloud;

public sealed record CloudAlbumChange(
    Guid AccountId,
    long Version,
    string Name,
    DateTimeOffset? CreatedAt,
    IReadOnlyList<string> AddKeys,
    IReadOnlyList<Guid> RemoveObjects,
    bool Delete);
