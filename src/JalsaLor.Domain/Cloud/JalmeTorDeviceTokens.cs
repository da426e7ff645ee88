/*
 * Tokens granted by device authorization, with the device id, both expiry times and the scopes.
 */
namespace JalsaLor.Domain.Cloud;

public sealed record JalmeTorDeviceTokens(
    string AccessToken,
    string RefreshToken,
    string DeviceUuid,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt,
    IReadOnlyList<string> Scopes);
