namespace JalsaLor.Domain.Files;

/// <summary>Represents used and visible quota bytes for a storage mount.</summary>
/// <param name="UsedBytes">The number of consumed bytes.</param>
/// <param name="QuotaBytes">The reported quota or discovered capacity.</param>
public sealed record StorageQuota(long UsedBytes, long QuotaBytes)
{
    /// <summary>Gets the consumed fraction between zero and one.</summary>
    public double UsedFraction => QuotaBytes <= 0 ? 0 : Math.Clamp((double)UsedBytes / QuotaBytes, 0, 1);
}
