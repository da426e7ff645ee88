// Stands in for the JalmeTor Cloud server: the endpoints that JalmeTorCloudConnector and JalmeTorCloudStorage call,
// doing the real work in memory (device authorization with PKCE, tokens, objects, albums) for one account.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace JalmeTorServer;

/// <summary>Builds and starts the stand-in of the JalmeTor Cloud server.</summary>
public static class JalmeTorServerHost
{
    /// <summary>Builds the server from command-line arguments (e.g. <c>--urls http://127.0.0.1:5080</c>).</summary>
    public static WebApplication Build(string[] args, TimeSpan? accessTokenLifetime = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        var devices = new DeviceGrants(accessTokenLifetime ?? TimeSpan.FromHours(1));
        var store = new CloudStore();
        MapDeviceAuthorization(app, devices);

        var cloud = app.MapGroup("/api/v1/cloud-storage").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && devices.IsValid(header["Bearer ".Length..])
                ? await next(context)
                : ApiError.Result(StatusCodes.Status401Unauthorized, "invalid_token");
        });
        cloud.MapGet("/me", store.State);
        cloud.MapGet("/objects", (string? prefix, string? cursor, int? limit) => store.List(prefix, cursor, limit ?? 100));
        cloud.MapGet("/objects/metadata", (string key) => store.Metadata(key));
        cloud.MapGet("/download", (string key) => store.Download(key));
        cloud.MapPost("/uploads/direct", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null) return ApiError.Result(StatusCodes.Status400BadRequest, "file_required");
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            return store.Put(form["key"].ToString(), data.ToArray(), file.ContentType);
        });
        cloud.MapDelete("/objects", ([FromBody] KeyRequest request) => store.Delete(request.Key));
        cloud.MapPost("/objects/copy", (TransferRequest request) => store.Copy(request.SourceKey, request.DestinationKey, move: false));
        cloud.MapPost("/objects/move", (TransferRequest request) => store.Copy(request.SourceKey, request.DestinationKey, move: true));
        cloud.MapPost("/folders", (KeyRequest request) => store.CreateFolder(request.Key));
        cloud.MapGet("/album-sync", store.Catalog);
        cloud.MapGet("/album-sync/{id:guid}", (Guid id) => store.GetAlbum(id));
        cloud.MapPut("/album-sync/{id:guid}", (Guid id, AlbumChange change) => store.ChangeAlbum(id, change));
        return app;
    }

    /// <summary>Builds and starts the server on <paramref name="url"/>; port 0 takes a free port (see <c>app.Urls</c>).</summary>
    public static async Task<WebApplication> StartAsync(string url, TimeSpan? accessTokenLifetime = null)
    {
        var app = Build(["--urls", url], accessTokenLifetime);
        await app.StartAsync();
        return app;
    }

    private static void MapDeviceAuthorization(WebApplication app, DeviceGrants devices)
    {
        app.MapPost("/api/v1/cloud-storage/device-authorizations", (DeviceAuthorizationRequest request, HttpRequest http) =>
            devices.Begin(request, $"{http.Scheme}://{http.Host}"));
        app.MapPost("/api/v1/cloud-storage/device-authorizations/token", (DeviceTokenRequest request) => devices.Exchange(request));
        app.MapPost("/api/v1/auth/refresh", (RefreshRequest request) => devices.Refresh(request));

        app.MapGet("/device", ([FromQuery(Name = "user_code")] string? userCode) =>
        {
            var deviceName = userCode is null ? null : devices.FindPending(userCode);
            return deviceName is null
                ? Page("Подключение устройства",
                    "<form method=\"get\" action=\"/device\"><label>Код с экрана устройства: <input name=\"user_code\"></label> " +
                    "<button type=\"submit\">Продолжить</button></form>")
                : Page("Подключение устройства",
                    $"<p>Устройство «{Html(deviceName)}» просит доступ к JalmeTor Cloud.</p><p>Код: <strong>{Html(userCode!)}</strong></p>" +
                    $"<form method=\"post\" action=\"/device\"><input type=\"hidden\" name=\"user_code\" value=\"{Html(userCode!)}\">" +
                    "<button type=\"submit\">Подтвердить устройство</button></form>");
        });
        app.MapPost("/device", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var deviceName = devices.Approve(form["user_code"].ToString());
            return deviceName is null
                ? Page("Код не найден", "<p>Код не найден или срок его действия истёк. Запросите новый код в приложении.</p>", StatusCodes.Status404NotFound)
                : Page("Устройство подключено", $"<p>Устройство «{Html(deviceName)}» подключено. Вернитесь в приложение.</p>");
        });
    }

    private static string Html(string value) => WebUtility.HtmlEncode(value);

    private static IResult Page(string title, string body, int status = StatusCodes.Status200OK) => Results.Content(
        $"<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
        "text/html; charset=utf-8", statusCode: status);
}

/// <summary>The error body of every refusal: an OAuth-style code and, for some, a reason.</summary>
public sealed record ApiError(string Error, string? Detail = null)
{
    public static IResult Result(int status, string error, string? detail = null) =>
        Results.Json(new ApiError(error, detail), statusCode: status);
}

public sealed record KeyRequest(string Key);

public sealed record TransferRequest(string SourceKey, string DestinationKey);
