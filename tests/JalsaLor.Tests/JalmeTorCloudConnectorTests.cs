/*
 * Exercises the device-authorization flow of JalmeTorCloudConnector against the in-process
 * JalmeTor test server. A device begins authorization, its verification page is approved as a
 * browser would, and the connector then waits for tokens and reads the account state with the
 * access token. The second test approves a genuine authorization but waits with a tampered code
 * verifier, and separately queries state with an unknown token. Both must fail with
 * InvalidOperationException carrying the exact messages pinned here.
 */
using JalsaLor.Infrastructure.JalmeTor;

namespace JalsaLor.Tests;

public sealed class JalmeTorCloudConnectorTests
{
    [Fact]
    public async Task Device_approved_on_the_verification_page_gets_tokens_and_the_cloud_quota()
    {
        await using var server = await JalmeTorTestServer.StartAsync();
        var tokens = await server.ConnectDeviceAsync();
        using var connector = new JalmeTorCloudConnector();
        var state = await connector.GetStateAsync(server.BaseUri, tokens.AccessToken);

        Assert.True(Guid.TryParse(tokens.DeviceUuid, out _));
        Assert.Equal(["storage.read", "storage.write", "storage.manage"], tokens.Scopes);
        // The refresh token must outlive the access token, and both expiry instants must still lie
        // in the future when checked.
        Assert.True(tokens.AccessExpiresAt > DateTimeOffset.UtcNow && tokens.RefreshExpiresAt > tokens.AccessExpiresAt);
        // A freshly connected account is active and has used nothing, so all of its quota is
        // available.
        Assert.Equal(("active", 0L, state.QuotaBytes), (state.Status, state.UsedBytes, state.AvailableBytes));
        Assert.True(state.QuotaBytes > 0);
    }

    [Fact]
    public async Task Wrong_code_verifier_and_unknown_access_token_are_refused()
    {
        await using var server = await JalmeTorTestServer.StartAsync();
        using var connector = new JalmeTorCloudConnector();
        var authorization = await connector.BeginAuthorizationAsync(server.BaseUri, "Чужой ПК");
        await JalmeTorTestServer.ApproveInBrowserAsync(authorization);

        var pkce = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            connector.WaitForAuthorizationAsync(server.BaseUri, authorization with { CodeVerifier = "подделка" }));
        var invalidToken = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            connector.GetStateAsync(server.BaseUri, "not-a-token"));

        Assert.Equal("Сервер отклонил защищённое подтверждение PKCE.", pkce.Message);
        Assert.Equal("JalmeTor Cloud: invalid_token", invalidToken.Message);
    }
}
