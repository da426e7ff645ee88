/*
 * Result of starting device authorization: codes, verification URIs, expiry and poll interval, in
 * seconds.
 */
namespace JalsaLor.Domain.Cloud;

public sealed record JalmeTorDeviceAuthorization(
    string DeviceCode,
    string UserCode,
    Uri VerificationUri,
    Uri VerificationUriComplete,
    int ExpiresInSeconds,
    int PollIntervalSeconds,
    string CodeVerifier);
