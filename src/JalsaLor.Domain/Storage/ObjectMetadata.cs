namespace JalsaLor.Domain.Storage;

/// <summary>A normalized bucket object listing or metadata record.</summary>
/// <param name="Key">The object key, separated by <c>/</c>.</param>
/// <param name="Size">The object size in bytes.</param>
/// <param name="LastModified">The provider modification timestamp when available.</param>
/// <param name="ETag">The provider validator tag when available.</param>
/// <param name="ContentType">The provider content type when available.</param>
/// <param name="UserMetadata">Provider-specific user metadata.</param>
public sealed record ObjectMetadata(
    string Key,
    long Size,
    DateTimeOffset? LastModified,
    string? ETag,
    string? ContentType,
    IReadOnlyDictionary<string, string>? UserMetadata)
{
}
