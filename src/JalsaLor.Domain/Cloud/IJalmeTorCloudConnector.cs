/*
 * Links a device to the cloud account in steps: start a device authorization, wait on it for
 * tokens, then read account state with the access token.
 */
namespace JalsaLor.Domain.Cloud;

public interface IJalmeTorCloudConnector
{
    Task<JalmeTorDeviceAuthorization> BeginAuthorizationAsync(
        Uri apiBaseUri,
        string deviceName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Needs the authorization returned by BeginAuthorizationAsync, so that call must come first.
    /// </summary>
    Task<JalmeTorDeviceTokens> WaitForAuthorizationAsync(
        Uri apiBaseUri,
        JalmeTorDeviceAuthorization authorization,
        CancellationToken cancellationToken = default);

    Task<JalmeTorCloudState> GetStateAsync(
        Uri apiBaseUri,
        string accessToken,
        CancellationToken cancellationToken = default);
}
