using JalsaLor.Domain.Storage;

namespace JalsaLor.Domain.Sessions;

/// <summary>An authenticated activation of one configuration profile.</summary>
/// <param name="ConnectionId">The identifier of the persisted configuration profile.</param>
/// <param name="DisplayName">The profile display name.</param>
/// <param name="Storage">The activated bucket storage provider.</param>
public sealed record StorageSession(Guid ConnectionId, string DisplayName, IObjectStorage Storage);
