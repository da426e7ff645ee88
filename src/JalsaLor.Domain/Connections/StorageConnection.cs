namespace JalsaLor.Domain.Connections;

/// <summary>A saved storage connection: an S3 bucket or the JalmeTor Cloud.</summary>
public sealed record StorageConnection
{
    public Guid Id { get; init; }
    public StorageConnectionKind Kind { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;
    public string Region { get; init; } = string.Empty;
    public string Bucket { get; init; } = string.Empty;
    public string Prefix { get; init; } = string.Empty;
    public bool ForcePathStyle { get; init; }
    public char? DriveLetter { get; init; }
    public string CredentialId { get; init; } = string.Empty;
    public bool AutoConnect { get; init; }
    public long VirtualCapacityBytes { get; init; }
}
