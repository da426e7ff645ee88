// Stands in for the JalmeTor Cloud server: device authorization (RFC 8628 with PKCE S256) and rotating device tokens.
using System.Security.Cryptography;
using System.Text;

namespace JalmeTorServer;

/// <summary>Pending device authorizations and the tokens of connected devices, in memory.</summary>
public sealed class DeviceGrants(TimeSpan accessTokenLifetime)
{
    private const int CodeLifetimeSeconds = 600, PollIntervalSeconds = 3;
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    private static readonly string[] AllowedScopes = ["storage.read", "storage.write", "storage.manage"];
    private readonly Lock _gate = new();
    private readonly List<PendingDevice> _pending = [];
    private readonly List<DeviceGrant> _grants = [];

    public IResult Begin(DeviceAuthorizationRequest request, string origin)
    {
        if (request.CodeChallengeMethod != "S256" || string.IsNullOrWhiteSpace(request.CodeChallenge))
            return ApiError.Result(StatusCodes.Status400BadRequest, "invalid_request", "Нужен code_challenge методом S256.");
        var userCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8).Insert(4, "-");
        var pending = new PendingDevice(Token(), userCode, request.CodeChallenge, request.DeviceName,
            AllowedScopes.Intersect(request.RequestedScopes ?? []).ToArray(), DateTimeOffset.UtcNow.AddSeconds(CodeLifetimeSeconds));
        lock (_gate) _pending.Add(pending);
        return Results.Ok(new DeviceAuthorizationResponse(pending.DeviceCode, userCode, $"{origin}/device",
            $"{origin}/device?user_code={Uri.EscapeDataString(userCode)}", CodeLifetimeSeconds, PollIntervalSeconds));
    }

    public string? FindPending(string userCode)
    {
        lock (_gate) return Pending(userCode)?.DeviceName;
    }

    public string? Approve(string userCode)
    {
        lock (_gate)
        {
            var pending = Pending(userCode);
            if (pending is not null) pending.Approved = true;
            return pending?.DeviceName;
        }
    }

    public IResult Exchange(DeviceTokenRequest request)
    {
        lock (_gate)
        {
            var pending = _pending.FirstOrDefault(item => item.DeviceCode == request.DeviceCode);
            if (pending is null) return Refuse("device_authorization_unavailable");
            if (pending.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                _pending.Remove(pending);
                return Refuse("expired_token");
            }
            if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(request.CodeVerifier ?? ""))) != pending.CodeChallenge)
                return Refuse("invalid_code_verifier");
            if (!pending.Approved) return Refuse("authorization_pending");
            _pending.Remove(pending);
            var grant = Issue(Guid.NewGuid(), pending.Scopes);
            return Results.Ok(new DeviceTokenResponse(grant.AccessToken, grant.RefreshToken, grant.DeviceUuid,
                grant.AccessExpiresAt, grant.RefreshExpiresAt, grant.Scopes));
        }
    }

    /// <summary>Rotates the tokens: the old refresh and access tokens stop working.</summary>
    public IResult Refresh(RefreshRequest request)
    {
        lock (_gate)
        {
            var grant = _grants.FirstOrDefault(item => item.RefreshToken == request.RefreshToken && item.RefreshExpiresAt > DateTimeOffset.UtcNow);
            if (grant is null) return ApiError.Result(StatusCodes.Status401Unauthorized, "invalid_refresh_token");
            _grants.Remove(grant);
            var renewed = Issue(grant.DeviceUuid, grant.Scopes);
            return Results.Ok(new RefreshResponse(renewed.AccessToken, renewed.RefreshToken, renewed.AccessExpiresAt, renewed.RefreshExpiresAt));
        }
    }

    public bool IsValid(string accessToken)
    {
        lock (_gate) return _grants.Any(item => item.AccessToken == accessToken && item.AccessExpiresAt > DateTimeOffset.UtcNow);
    }

    private PendingDevice? Pending(string userCode) => _pending.FirstOrDefault(item =>
        string.Equals(item.UserCode, userCode.Trim(), StringComparison.OrdinalIgnoreCase) && item.ExpiresAt > DateTimeOffset.UtcNow);

    private DeviceGrant Issue(Guid deviceUuid, IReadOnlyList<string> scopes)
    {
        var now = DateTimeOffset.UtcNow;
        var grant = new DeviceGrant(deviceUuid, scopes, Token(), now + accessTokenLifetime, Token(), now + RefreshLifetime);
        _grants.Add(grant);
        return grant;
    }

    private static IResult Refuse(string error) => ApiError.Result(StatusCodes.Status400BadRequest, error);

    private static string Token() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record PendingDevice(string DeviceCode, string UserCode, string CodeChallenge, string DeviceName,
        IReadOnlyList<string> Scopes, DateTimeOffset ExpiresAt)
    {
        public bool Approved { get; set; }
    }

    private sealed record DeviceGrant(Guid DeviceUuid, IReadOnlyList<string> Scopes, string AccessToken,
        DateTimeOffset AccessExpiresAt, string RefreshToken, DateTimeOffset RefreshExpiresAt);
}

public sealed record DeviceAuthorizationRequest(string ClientId, string DeviceName, string Platform,
    IReadOnlyList<string>? RequestedScopes, string CodeChallenge, string CodeChallengeMethod);

public sealed record DeviceAuthorizationResponse(string DeviceCode, string UserCode, string VerificationUri,
    string VerificationUriComplete, int ExpiresIn, int Interval);

public sealed record DeviceTokenRequest(string DeviceCode, string? CodeVerifier);

public sealed record DeviceTokenResponse(string AccessToken, string RefreshToken, Guid DeviceUuid,
    DateTimeOffset ExpiresAt, DateTimeOffset RefreshExpiresAt, IReadOnlyList<string> Scopes);

public sealed record RefreshRequest(string RefreshToken);

public sealed record RefreshResponse(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, DateTimeOffset RefreshExpiresAt);
