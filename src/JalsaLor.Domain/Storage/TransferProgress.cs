namespace JalsaLor.Domain.Storage;

/// <summary>Represents observable progress for one object transfer.</summary>
/// <param name="TransferredBytes">The number of bytes transferred so far.</param>
/// <param name="TotalBytes">The total transfer size when known.</param>
public sealed record TransferProgress(long TransferredBytes, long? TotalBytes);
