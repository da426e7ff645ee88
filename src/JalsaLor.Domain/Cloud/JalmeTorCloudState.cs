/*
 * Account status, storage quota with used and available bytes, and the encryption mode.
 */
namespace JalsaLor.Domain.Cloud;

public sealed record JalmeTorCloudState(
    string Status,
    long QuotaBytes,
    long UsedBytes,
    long AvailableBytes,
    string EncryptionMode);
