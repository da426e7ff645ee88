namespace JalsaLor.Domain.Storage;

/// <summary>Options controlling a bucket object upload.</summary>
/// <param name="ContentType">The optional object content type.</param>
/// <param name="Metadata">Optional provider user metadata.</param>
/// <param name="MultipartThresholdBytes">Sources at or above this size use multipart upload when available.</param>
/// <param name="PartSizeBytes">The maximum multipart part size.</param>
public sealed record ObjectUploadOptions(
    string? ContentType = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    long MultipartThresholdBytes = 64L * 1024 * 1024,
    int PartSizeBytes = 16 * 1024 * 1024);
