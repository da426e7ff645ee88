/*
 * Implements object storage and shared-album sync on top of an HTTP cloud API that uses bearer
 * tokens. Every call goes through SendAsync. It builds a fresh request from a factory, and if the
 * server answers 401 it refreshes the tokens once and resends. The refresh runs under a semaphore
 * shared by all instances with the same host and credential id. ReadSuccessAsync turns a failed
 * response into an exception carrying the server's error text, and otherwise deserializes the JSON
 * into the private DTO records, which are then mapped to domain types. Refreshed tokens are
 * written back to the secret store, so other instances can adopt them instead of refreshing again.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalsaLor.Domain.Cloud;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Infrastructure.JalmeTor;

public sealed class JalmeTorCloudStorage : IObjectStorage, IAsyncDisposable, ICloudAlbumStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so every instance in the process with the same authority and credential id waits on
    /// one semaphore. Entries are only ever added, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RefreshLocks = new(StringComparer.Ordinal);
    private const string AlbumPath = "/api/v1/cloud-storage/album-sync";
    private readonly Uri _apiBaseUri;
    private readonly string _credentialId;
    private readonly ISecretStore _secretStore;
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly SemaphoreSlim _refreshLock;
    /// <summary>
    /// AccessKey is sent as the bearer token and SecretKey as the refresh token. SessionToken is
    /// carried over unchanged. RefreshTokensAsync replaces the whole value.
    /// </summary>
    private StorageCredentials _tokens;

    public async Task<CloudAlbumCatalog> GetAlbumCatalogAsync(CancellationToken cancellationToken)
    {
        var uri = JalmeTorCloudConnector.BuildUri(_apiBaseUri, AlbumPath);
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken).ConfigureAwait(false);
        // Any non-success status, including 404, throws here, unlike GetAlbumAsync, which maps 404
        // to null.
        var dto = await ReadSuccessAsync<AlbumCatalogDto>(response, cancellationToken).ConfigureAwait(false);
        return new CloudAlbumCatalog(dto.AccountId, dto.Items.Select(item =>
            new CloudAlbumHeader(item.Id, item.Version)).ToArray());
    }

    public async Task<CloudAlbumSnapshot?> GetAlbumAsync(Guid albumId, CancellationToken cancellationToken)
    {
        var uri = JalmeTorCloudConnector.BuildUri(_apiBaseUri, $"{AlbumPath}/{albumId:D}");
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken).ConfigureAwait(false);
        return await ReadAlbumAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CloudAlbumSnapshot?> ChangeAlbumAsync(
        Guid albumId,
        CloudAlbumChange change,
        CancellationToken cancellationToken)
    {
        var uri = JalmeTorCloudConnector.BuildUri(_apiBaseUri, $"{AlbumPath}/{albumId:D}");
        // The anonymous type's member names are already snake_case and start lowercase, so the web
        // naming policy leaves them as written on the wire.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Put, uri) { Content = JsonContent.Create(new {
            account_uuid = change.AccountId, base_version = change.Version, name = change.Name,
            created_at = change.CreatedAt, add_keys = change.AddKeys, remove_object_uuids = change.RemoveObjects,
            delete = change.Delete }, options: JsonOptions) }, cancellationToken).ConfigureAwait(false);
        // 422 is reported as a rejected change with the server's message, so callers can tell it
        // apart from transport or server errors.
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            throw new CloudAlbumChangeRejectedException(await ErrorMessageAsync(response, cancellationToken).ConfigureAwait(false));
        // Checked before ReadAlbumAsync, which would otherwise turn 404 into a null result. Here
        // 404 is treated as the endpoint being unavailable, not as a missing album.
        if (response.StatusCode == HttpStatusCode.NotFound) throw new IOException("Сервер не поддерживает запись общего каталога альбомов.");
        return await ReadAlbumAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<CloudAlbumSnapshot?> ReadAlbumAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Both 204 and 404 yield null. A successful PUT that returns no body therefore also gives
        // null from ChangeAlbumAsync.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        var dto = await ReadSuccessAsync<AlbumDetailDto>(response, token).ConfigureAwait(false);
        return new CloudAlbumSnapshot(dto.Id, dto.Version, dto.Name, dto.CreatedAt, dto.Items.Select(item =>
            new CloudAlbumObject(item.Id, item.Key, item.Name, item.Size, item.UpdatedAt, item.Checksum)).ToArray());
    }

    public JalmeTorCloudStorage(
        Uri apiBaseUri,
        string credentialId,
        ISecretStore secretStore,
        StorageCredentials tokens,
        HttpClient? httpClient = null)
    {
        JalmeTorCloudConnector.ValidateBaseUri(apiBaseUri);
        _apiBaseUri = apiBaseUri;
        _credentialId = credentialId;
        _secretStore = secretStore;
        _tokens = tokens;
        _refreshLock = RefreshLocks.GetOrAdd(
            apiBaseUri.GetLeftPart(UriPartial.Authority) + "/" + credentialId,
            _ => new SemaphoreSlim(1, 1));
        // A client created here gets a 15-minute timeout and is disposed by DisposeAsync. A client
        // passed in keeps its own settings and is left for the caller to dispose.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        _ownsClient = httpClient == null;
    }

    public async Task<ObjectPage> ListAsync(ObjectListRequest request, CancellationToken cancellationToken = default)
    {
        // Recursive mode ignores ContinuationToken and PageSize. It returns the whole subtree in
        // one page, with no token and HasMore false.
        if (!request.DirectChildrenOnly)
        {
            var tree = new List<ObjectEntry>();
            await LoadTreeAsync(RemotePath.NormalizeDirectory(request.Prefix), tree, cancellationToken).ConfigureAwait(false);
            return new ObjectPage(tree, null, false);
        }

        // BuildApiUri drops null values, so the first request carries no cursor parameter. The
        // limit is clamped: a PageSize of 0 becomes 1, and 500 becomes 200.
        var uri = BuildApiUri(
            "/api/v1/cloud-storage/objects",
            new Dictionary<string, string?>
            {
                ["prefix"] = request.Prefix,
                ["cursor"] = request.ContinuationToken,
                ["limit"] = Math.Clamp(request.PageSize, 1, 200).ToString(CultureInfo.InvariantCulture)
            });
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken).ConfigureAwait(false);
        var page = await ReadSuccessAsync<ObjectListDto>(response, cancellationToken).ConfigureAwait(false);
        // HasMore is derived solely from whether the server sent a next cursor.
        return new ObjectPage(page.Items.Select(ToEntry).ToArray(), page.NextCursor, page.NextCursor is not null);
    }

    public async Task<ObjectMetadata?> GetMetadataAsync(string remoteKey, CancellationToken cancellationToken = default)
    {
        var uri = BuildApiUri("/api/v1/cloud-storage/objects/metadata", new Dictionary<string, string?> { ["key"] = remoteKey });
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken).ConfigureAwait(false);
        // 404 becomes null, which ObjectExistsAsync reads as absence. Other failures throw from
        // ReadSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        var item = await ReadSuccessAsync<ObjectDto>(response, cancellationToken).ConfigureAwait(false);
        // The metadata dictionary is always empty; nothing from the response is copied into it.
        return new ObjectMetadata(item.Key, item.SizeBytes, item.UpdatedAt, item.ChecksumSha256, item.ContentType,
            new Dictionary<string, string>());
    }

    public Task<Stream> OpenReadAsync(string remoteKey, CancellationToken cancellationToken = default) =>
        OpenReadCoreAsync(remoteKey, null, cancellationToken);

    public Task<Stream> OpenReadRangeAsync(string remoteKey, long offset, int length, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        // The HTTP range end is inclusive: offset 100 with length 50 requests bytes 100-149. The
        // checked arithmetic throws OverflowException if the end would pass long.MaxValue.
        var range = new RangeHeaderValue(offset, checked(offset + length - 1));
        return OpenReadCoreAsync(remoteKey, range, cancellationToken);
    }

    public async Task UploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new ObjectUploadOptions();
        // Fast rejection for seekable streams, counting only the bytes left after the current
        // position. Non-seekable streams are caught by the check inside the copy loop.
        if (content.CanSeek && content.Length - content.Position > 25L * 1024 * 1024)
            throw new InvalidOperationException("Текущая версия JalmeTor Cloud принимает файлы до 25 МБ.");
        // Buffering into a byte array lets the request factory build fresh multipart content on
        // each call. SendAsync needs this when it resends after a 401.
        using var buffer = new MemoryStream();
        var block = new byte[64 * 1024];
        int read;
        while ((read = await content.ReadAsync(block, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before each write, so exactly 25 MB (26,214,400 bytes) passes and one byte
            // more throws, without buffering the excess.
            if (buffer.Length + read > 25L * 1024 * 1024)
                throw new InvalidOperationException("Текущая версия JalmeTor Cloud принимает файлы до 25 МБ.");
            await buffer.WriteAsync(block.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        var bytes = buffer.ToArray();
        // The form's key field uses the normalized key, while the file name below comes from the
        // raw remoteKey.
        var normalizedKey = RemotePath.Normalize(remoteKey);
        var contentType = options.ContentType ?? "application/octet-stream";
        using var response = await SendAsync(
            () =>
            {
                var form = new MultipartFormDataContent();
                form.Add(new StringContent(normalizedKey), "key");
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                form.Add(file, "file", Path.GetFileName(remoteKey));
                return new HttpRequestMessage(
                    HttpMethod.Post,
                    JalmeTorCloudConnector.BuildUri(_apiBaseUri, "/api/v1/cloud-storage/uploads/direct"))
                {
                    Content = form
                };
            },
            cancellationToken).ConfigureAwait(false);
        // The body is parsed only to confirm success and a non-null JSON value; the Ok flag is not
        // inspected.
        _ = await ReadSuccessAsync<MutationDto>(response, cancellationToken).ConfigureAwait(false);
        // Progress is reported once, only after the server accepted the upload, with the byte
        // count passed for both arguments.
        progress?.Report(new TransferProgress(bytes.LongLength, bytes.LongLength));
    }

    /// <summary>
    /// No chunking: this goes through the same single-request path, so the 25 MB cap applies here
    /// too.
    /// </summary>
    public Task MultipartUploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        UploadAsync(remoteKey, content, options, progress, cancellationToken);

    public Task DeleteAsync(string remoteKey, CancellationToken cancellationToken = default) =>
        MutateAsync(HttpMethod.Delete, "/api/v1/cloud-storage/objects", new { key = remoteKey }, cancellationToken);

    /// <summary>
    /// Differs from DeleteAsync only in passing the path through RemotePath.NormalizeDirectory
    /// before sending it to the same endpoint.
    /// </summary>
    public Task DeleteDirectoryAsync(string remotePath, CancellationToken cancellationToken = default) =>
        MutateAsync(HttpMethod.Delete, "/api/v1/cloud-storage/objects",
            new { key = RemotePath.NormalizeDirectory(remotePath) }, cancellationToken);

    public Task CopyAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default) =>
        MutateAsync(HttpMethod.Post, "/api/v1/cloud-storage/objects/copy",
            new { source_key = sourceRemoteKey, destination_key = destinationRemoteKey }, cancellationToken);

    public Task MoveAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default) =>
        MutateAsync(HttpMethod.Post, "/api/v1/cloud-storage/objects/move",
            new { source_key = sourceRemoteKey, destination_key = destinationRemoteKey }, cancellationToken);

    public Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default) =>
        MutateAsync(
            HttpMethod.Post,
            "/api/v1/cloud-storage/folders",
            new { key = RemotePath.NormalizeDirectory(remotePath) },
            cancellationToken);

    /// <summary>
    /// Because GetMetadataAsync throws on errors other than 404, a server failure surfaces as an
    /// exception rather than as false.
    /// </summary>
    public async Task<bool> ObjectExistsAsync(string remoteKey, CancellationToken cancellationToken = default) =>
        await GetMetadataAsync(remoteKey, cancellationToken).ConfigureAwait(false) is not null;

    public ValueTask DisposeAsync()
    {
        // Only a client this instance created is disposed. The shared refresh semaphore stays in
        // the static map for other instances.
        if (_ownsClient) _http.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Depth-first: each page's entries are appended, then every folder on that page is walked
    /// fully before the parent's next page is fetched. So a subtree's entries sit between its
    /// parent's pages in the result.
    /// </summary>
    private async Task LoadTreeAsync(string prefix, List<ObjectEntry> result, CancellationToken cancellationToken)
    {
        string? cursor = null;
        do
        {
            // Passing true for direct children sends the call down ListAsync's paged branch, so
            // the recursion does not re-enter the tree mode.
            var page = await ListAsync(new ObjectListRequest(prefix, cursor, 200, true), cancellationToken).ConfigureAwait(false);
            result.AddRange(page.Entries);
            foreach (var folder in page.Entries.Where(item => item.IsDirectory))
            {
                // ToEntry trims folder keys, so each key is passed through
                // RemotePath.NormalizeDirectory before it is used as the next prefix.
                await LoadTreeAsync(RemotePath.NormalizeDirectory(folder.Key), result, cancellationToken).ConfigureAwait(false);
            }
            cursor = page.HasMore ? page.ContinuationToken : null;
        }
        while (cursor is not null);
    }

    private async Task<Stream> OpenReadCoreAsync(string remoteKey, RangeHeaderValue? range, CancellationToken cancellationToken)
    {
        var uri = BuildApiUri("/api/v1/cloud-storage/download", new Dictionary<string, string?> { ["key"] = remoteKey });
        // ResponseHeadersRead leaves the body unbuffered so it can be streamed to the caller. A
        // null range leaves the Range header unset for a full read.
        var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { Range = range } },
            cancellationToken, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The failed response is read for its error text and then disposed while the exception
            // propagates.
            using (response)
                throw new InvalidOperationException(await ErrorMessageAsync(response, cancellationToken).ConfigureAwait(false));
        }
        // A server that ignores Range answers 200 with the whole file, and a 206 whose
        // Content-Range starts at another offset would hand back the wrong bytes; both are
        // rejected. Single() holds because OpenReadRangeAsync builds exactly one range.
        if (range is not null && (response.StatusCode != HttpStatusCode.PartialContent ||
            response.Content.Headers.ContentRange?.From != range.Ranges.Single().From))
        {
            response.Dispose();
            throw new IOException("Сервер не поддержал чтение фрагмента видео. Сохраните оригинал или откройте его внешним плеером.");
        }
        var inner = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Ownership of the response passes to the returned stream; disposing the stream releases
        // the response and its connection.
        return new OwnedResponseStream(response, inner);
    }

    private async Task MutateAsync(HttpMethod method, string path, object payload, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => new HttpRequestMessage(method, JalmeTorCloudConnector.BuildUri(_apiBaseUri, path))
            {
                Content = JsonContent.Create(payload, options: JsonOptions)
            },
            cancellationToken).ConfigureAwait(false);
        // Shared by delete, copy, move and folder creation: success means a 2xx status with a
        // non-null JSON body.
        _ = await ReadSuccessAsync<MutationDto>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // The token is captured before sending, so RefreshTokensAsync can tell whether another
        // caller already replaced it.
        var accessToken = _tokens.AccessKey;
        using (var first = requestFactory())
        {
            first.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            var response = await _http.SendAsync(first, completion, cancellationToken).ConfigureAwait(false);
            // Any status other than 401, including other errors, is returned untouched for the
            // caller to interpret.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
                return response;
            // The 401 response is disposed before refreshing, since it will not be returned.
            response.Dispose();
        }
        // Only one retry is made. If the retried request also gets 401, that response goes back to
        // the caller, and ReadSuccessAsync turns it into an exception.
        await RefreshTokensAsync(accessToken, cancellationToken).ConfigureAwait(false);
        // The factory is called a second time because an HttpRequestMessage cannot be sent twice.
        using var retry = requestFactory();
        retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokens.AccessKey);
        return await _http.SendAsync(retry, completion, cancellationToken).ConfigureAwait(false);
    }

    private async Task RefreshTokensAsync(string failedAccessToken, CancellationToken cancellationToken)
    {
        // Serializes refreshes across every instance that shares this host and credential id.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A concurrent caller on this instance already refreshed while this one waited, so the
            // retry can use the current token.
            if (!string.Equals(_tokens.AccessKey, failedAccessToken, StringComparison.Ordinal))
                return;
            // Another instance sharing the credential id may have saved newer tokens. Adopting
            // them avoids spending the refresh token a second time.
            var saved = await _secretStore.GetAsync(_credentialId, cancellationToken).ConfigureAwait(false);
            if (saved is not null && saved.AccessKey != failedAccessToken)
            {
                _tokens = saved;
                return;
            }
            // Posted directly on the client, not through SendAsync, so no bearer header is
            // attached and a 401 here cannot trigger another refresh. A failure throws, and the
            // finally block still releases the semaphore.
            using var response = await _http.PostAsJsonAsync(
                JalmeTorCloudConnector.BuildUri(_apiBaseUri, "/api/v1/auth/refresh"),
                new { refresh_token = _tokens.SecretKey },
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            var dto = await ReadSuccessAsync<RefreshDto>(response, cancellationToken).ConfigureAwait(false);
            _tokens = new StorageCredentials(dto.AccessToken, dto.RefreshToken, _tokens.SessionToken);
            // Saved after the in-memory swap so that other instances find the new access token at
            // their secret-store check and skip their own refresh.
            await _secretStore.SaveAsync(_credentialId, _tokens, cancellationToken).ConfigureAwait(false);
        }
        finally { _refreshLock.Release(); }
    }

    private static async Task<T> ReadSuccessAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ErrorMessageAsync(response, cancellationToken).ConfigureAwait(false));
        // A body that deserializes to null, such as the JSON literal null, is reported as an empty
        // server response.
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Сервер JalmeTor вернул пустой ответ.");
    }

    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var error = await JalmeTorCloudConnector.ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
        return JalmeTorCloudConnector.DescribeError(error);
    }

    private Uri BuildApiUri(string path, IReadOnlyDictionary<string, string?> query)
    {
        var builder = new UriBuilder(JalmeTorCloudConnector.BuildUri(_apiBaseUri, path));
        // Entries with null values are omitted, and keys and values are percent-escaped: "a b/c"
        // becomes "a%20b%2Fc". Parameters are joined with "&" in dictionary order.
        builder.Query = string.Join("&", query.Where(item => item.Value is not null)
            .Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value!)));
        return builder.Uri;
    }

    /// <summary>
    /// Folder keys lose trailing slashes ("photos/" becomes "photos"); file keys pass through
    /// unchanged.
    /// </summary>
    private static ObjectEntry ToEntry(ObjectDto item) => new(
        item.IsFolder ? item.Key.TrimEnd('/') : item.Key,
        item.Name,
        item.IsFolder,
        item.SizeBytes,
        item.UpdatedAt,
        item.ChecksumSha256);

    /// <summary>
    /// Properties without JsonPropertyName, such as Version, Name, Items and Key, bind through the
    /// web defaults: camelCase names and case-insensitive matching.
    /// </summary>
    private sealed record AlbumCatalogDto([property: JsonPropertyName("account_uuid")] Guid AccountId,
        [property: JsonPropertyName("items")] AlbumHeaderDto[] Items);
    private sealed record AlbumHeaderDto([property: JsonPropertyName("uuid")] Guid Id, long Version);
    private sealed record AlbumDetailDto([property: JsonPropertyName("uuid")] Guid Id, long Version,
        string Name, [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
        AlbumObjectDto[] Items);
    private sealed record AlbumObjectDto([property: JsonPropertyName("uuid")] Guid Id, string Key, string Name,
        [property: JsonPropertyName("size_bytes")] long Size, [property: JsonPropertyName("updated_at")] DateTimeOffset? UpdatedAt,
        [property: JsonPropertyName("checksum_sha256")] string? Checksum);
    private sealed record ObjectListDto([property: JsonPropertyName("items")] IReadOnlyList<ObjectDto> Items,
        [property: JsonPropertyName("next_cursor")] string? NextCursor);
    private sealed record ObjectDto(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("size_bytes")] long SizeBytes,
        [property: JsonPropertyName("content_type")] string? ContentType,
        [property: JsonPropertyName("checksum_sha256")] string? ChecksumSha256,
        [property: JsonPropertyName("is_folder")] bool IsFolder,
        [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);
    /// <summary>
    /// Deserialized only to confirm that a 2xx response carried a JSON body.
    /// </summary>
    private sealed record MutationDto([property: JsonPropertyName("ok")] bool Ok);
    private sealed record RefreshDto(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken);

    /// <summary>
    /// A read-through wrapper that keeps the HTTP response alive as long as the caller holds its
    /// body stream. Writes and SetLength are refused.
    /// </summary>
    private sealed class OwnedResponseStream : Stream
    {
        private HttpResponseMessage _response;
        private Stream _inner;
        public OwnedResponseStream(HttpResponseMessage response, Stream inner) { _response = response; _inner = inner; }
        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }
        public override void Flush() => _inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            _inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            _inner.ReadAsync(buffer, cancellationToken);
        protected override void Dispose(bool disposing)
        {
            // The inner stream is closed before the response that produced it, and the same order
            // holds in DisposeAsync below.
            if (disposing) { _inner.Dispose(); _response.Dispose(); }
            base.Dispose(disposing);
        }
        public override async ValueTask DisposeAsync()
        {
            await _inner.DisposeAsync().ConfigureAwait(false);
            _response.Dispose();
            await base.DisposeAsync().ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }
    }
}
