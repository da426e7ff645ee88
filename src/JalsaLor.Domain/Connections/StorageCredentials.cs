namespace JalsaLor.Domain.Connections;

/// <summary>Keys of a connection. For the JalmeTor Cloud: access token, refresh token and device UUID.</summary>
public sealed record StorageCredentials(string AccessKey, string SecretKey, string? SessionToken);
