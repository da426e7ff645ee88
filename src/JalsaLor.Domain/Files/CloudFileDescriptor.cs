namespace JalsaLor.Domain.Files;

/// <summary>Represents a bidirectional mapping between a local path and a bucket object key.</summary>
/// <param name="LocalPath">The synchronized local path.</param>
/// <param name="RemoteKey">The mapped bucket object key.</param>
/// <param name="Size">The object size in bytes.</param>
/// <param name="LastModified">The provider modification timestamp when available.</param>
/// <param name="ETag">The provider validator tag, which is not always a content hash.</param>
/// <param name="Hash">A deterministic content hash maintained by the application when computed.</param>
/// <param name="State">The placeholder, hydration, conflict, or protection state.</param>
/// <param name="Version">An optional provider object version used for conflict detection.</param>
public sealed record CloudFileDescriptor(
    string LocalPath,
    string RemoteKey,
    long Size,
    DateTimeOffset? LastModified,
    string? ETag,
    string? Hash,
    CloudFileState State,
    string? Version = null);
