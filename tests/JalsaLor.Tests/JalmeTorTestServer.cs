using System.Net;
using System.Text.RegularExpressions;
using JalmeTorServer;
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Connections;
using JalsaLor.Infrastructure.JalmeTor;
using Microsoft.AspNetCore.Builder;

namespace JalsaLor.Tests;

/// <summary>The JalmeTor Cloud stand-in started in-process on a free loopback port, and devices connected to it as a user would.</summary>
internal sealed class JalmeTorTestServer(WebApplication app, Uri baseUri) : IAsyncDisposable
{
    public const string CredentialId = "jalmetor-cloud-test";

    public Uri BaseUri { get; } = baseUri;

    public static async Task<JalmeTorTestServer> StartAsync(TimeSpan? accessTokenLifetime = null)
    {
        // Port 0 lets the system choose a free port. The bound address is read back from app.Urls,
        // which must hold exactly one entry.
        var app = await JalmeTorServerHost.StartAsync("http://127.0.0.1:0", accessTokenLifetime);
        return new JalmeTorTestServer(app, new Uri(app.Urls.Single()));
    }

    /// <summary>Begins the device authorization, approves it on the verification page and waits for the tokens.</summary>
    public async Task<JalmeTorDeviceTokens> ConnectDeviceAsync()
    {
        using var connector = new JalmeTorCloudConnector();
        var authorization = await connector.BeginAuthorizationAsync(BaseUri, "Тестовый ПК");
        await ApproveInBrowserAsync(authorization);
        return await connector.WaitForAuthorizationAsync(BaseUri, authorization);
    }

    /// <summary>Connects a device and opens its storage; the tokens are saved in <paramref name="secrets"/> as the program does.</summary>
    public async Task<JalmeTorCloudStorage> OpenStorageAsync(ISecretStore secrets)
    {
        var tokens = await ConnectDeviceAsync();
        // The access token goes into AccessKey, the refresh token into SecretKey and the device
        // UUID into SessionToken.
        var credentials = new StorageCredentials(tokens.AccessToken, tokens.RefreshToken, tokens.DeviceUuid);
        // The credentials are saved before the storage opens, so a refresh can overwrite them
        // under the same id.
        await secrets.SaveAsync(CredentialId, credentials);
        return new JalmeTorCloudStorage(BaseUri, CredentialId, secrets, credentials);
    }

    /// <summary>Opens the verification page as a browser would and submits its form: the user approves the device.</summary>
    public static async Task ApproveInBrowserAsync(JalmeTorDeviceAuthorization authorization)
    {
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(authorization.VerificationUriComplete);
        // The page must show the user code, just as a user would compare it with the one on the
        // device.
        Assert.Contains(authorization.UserCode, page);
        // These patterns depend on the exact markup of the page: attribute order, double quotes
        // and no self-closing slash. Any other markup leaves the match empty.
        var form = Regex.Match(page, "<form method=\"post\" action=\"([^\"]+)\">(.*?)</form>", RegexOptions.Singleline);
        var fields = Regex.Matches(form.Groups[2].Value, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\">")
            .ToDictionary(field => field.Groups[1].Value, field => WebUtility.HtmlDecode(field.Groups[2].Value));
        // The form action may be relative, so it is resolved against the verification URI.
        using var response = await browser.PostAsync(new Uri(authorization.VerificationUriComplete, form.Groups[1].Value),
            new FormUrlEncodedContent(fields));
        response.EnsureSuccessStatusCode();
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();
}
