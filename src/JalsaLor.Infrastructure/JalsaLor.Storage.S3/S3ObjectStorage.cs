using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Storage.S3;

/// <summary>
/// Amazon S3 operations with folder emulation: a folder is a key ending in <c>/</c> (its marker) or the common prefix
/// of the keys under it. Every key lives under the connection prefix, which callers never see.
/// </summary>
public sealed class S3ObjectStorage : IObjectStorage
{
    private readonly IAmazonS3 _client;
    private readonly string _bucket;
    private readonly string _root;

    public S3ObjectStorage(IAmazonS3 client, string bucket, string prefix)
    {
        _client = client;
        _bucket = bucket;
        // Prepended to every key sent and stripped from every key returned.
        _root = RemotePath.NormalizeDirectory(prefix);
    }

    public async Task<ObjectPage> ListAsync(ObjectListRequest request, CancellationToken cancellationToken = default)
    {
        var prefix = _root + RemotePath.NormalizeDirectory(request.Prefix);
        var response = await _client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = _bucket,
            Prefix = prefix,
            Delimiter = request.DirectChildrenOnly ? "/" : null,
            ContinuationToken = request.ContinuationToken,
            MaxKeys = request.PageSize
        }, cancellationToken).ConfigureAwait(false);
        // With the "/" delimiter, immediate subfolders arrive as CommonPrefixes, with or without a
        // marker. Without a delimiter this list is empty.
        var entries = (response.CommonPrefixes ?? []).Select(FolderEntry).ToList();
        // Scoped to this page: a folder reached by several keys here is listed once.
        var folders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in response.S3Objects ?? [])
        {
            // The subtree holds every folder on the way to a key, with or without its marker.
            for (var slash = item.Key.IndexOf('/', prefix.Length); !request.DirectChildrenOnly && slash >= 0; slash = item.Key.IndexOf('/', slash + 1))
            {
                // Example: prefix "r/a/" and key "r/a/b/c.txt" add the folder "r/a/b/". Only
                // slashes after the prefix count, so folders above it are not added.
                if (folders.Add(item.Key[..(slash + 1)])) entries.Add(FolderEntry(item.Key[..(slash + 1)]));
            }
            // Markers are folders, not files. With direct children only, the listed folder's own
            // marker lands here and is dropped.
            if (!item.Key.EndsWith('/'))
            {
                entries.Add(new ObjectEntry(item.Key[_root.Length..], NameOf(item.Key), false, item.Size ?? 0, item.LastModified, item.ETag));
            }
        }
        var hasMore = response.IsTruncated == true;
        return new ObjectPage(entries, hasMore ? response.NextContinuationToken : null, hasMore);
    }

    public async Task<ObjectMetadata?> GetMetadataAsync(string remoteKey, CancellationToken cancellationToken = default)
    {
        var key = FullKey(remoteKey);
        try
        {
            var response = await _client.GetObjectMetadataAsync(_bucket, key, cancellationToken).ConfigureAwait(false);
            // User metadata names may carry the "x-amz-meta-" prefix. It is stripped so names
            // match those given in upload options.
            return new ObjectMetadata(key[_root.Length..], response.ContentLength, response.LastModified, response.ETag,
                response.Headers.ContentType, response.Metadata.Keys.ToDictionary(
                    name => name.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase) ? name["x-amz-meta-".Length..] : name,
                    name => response.Metadata[name]));
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing object arrives as a 404 exception, not as a null response.
            return null;
        }
    }

    public Task<Stream> OpenReadAsync(string remoteKey, CancellationToken cancellationToken = default)
        => ReadAsync(new GetObjectRequest { BucketName = _bucket, Key = FullKey(remoteKey) }, cancellationToken);

    public Task<Stream> OpenReadRangeAsync(string remoteKey, long offset, int length, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // The range end is inclusive: offset 0 and length 10 read bytes 0-9.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        return ReadAsync(new GetObjectRequest
        {
            BucketName = _bucket,
            Key = FullKey(remoteKey),
            ByteRange = new ByteRange(offset, checked(offset + length - 1))
        }, cancellationToken);
    }

    public async Task UploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new ObjectUploadOptions();
        // Unknown size or a size at or above the threshold goes multipart. Only the single PUT
        // needs the length up front.
        if (!content.CanSeek || content.Length - content.Position >= options.MultipartThresholdBytes)
        {
            await MultipartUploadAsync(remoteKey, content, options, progress, cancellationToken).ConfigureAwait(false);
            return;
        }

        var total = content.Length - content.Position;
        // The caller keeps the stream: it is not closed, and the upload starts at its current
        // position, matching total.
        var request = new PutObjectRequest
        {
            BucketName = _bucket,
            Key = FullKey(remoteKey),
            InputStream = content,
            AutoCloseStream = false,
            AutoResetStreamPosition = false,
            ContentType = options.ContentType
        };
        AddMetadata(request.Metadata, options);
        if (progress is not null)
        {
            request.StreamTransferProgress += (_, args) => progress.Report(new TransferProgress(args.TransferredBytes, total));
        }
        await _client.PutObjectAsync(request, cancellationToken).ConfigureAwait(false);
        // A final report so listeners always see completion, whatever the events reported.
        progress?.Report(new TransferProgress(total, total));
    }

    public async Task MultipartUploadAsync(
        string remoteKey,
        Stream content,
        ObjectUploadOptions? options = null,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new ObjectUploadOptions();
        var key = FullKey(remoteKey);
        long? total = content.CanSeek ? content.Length - content.Position : null;
        var initiate = new InitiateMultipartUploadRequest { BucketName = _bucket, Key = key, ContentType = options.ContentType };
        AddMetadata(initiate.Metadata, options);
        // Any failure after this point aborts the upload so no unfinished parts stay stored.
        var upload = await _client.InitiateMultipartUploadAsync(initiate, cancellationToken).ConfigureAwait(false);
        try
        {
            var parts = new List<PartETag>();
            // One buffer serves every part; each part is uploaded before the next read overwrites
            // it.
            var buffer = new byte[options.PartSizeBytes];
            long transferred = 0;
            int filled;
            do
            {
                // Fills the buffer unless the stream ends, so a short read marks the last part.
                filled = await content.ReadAtLeastAsync(buffer, buffer.Length, false, cancellationToken).ConfigureAwait(false);
                // An empty stream still sends one zero-byte part, since completing needs at least
                // one. When the length is an exact multiple of the part size, the final read
                // returns 0 and no empty part is sent.
                if (filled == 0 && parts.Count > 0) break;
                using var part = new MemoryStream(buffer, 0, filled, writable: false);
                var uploaded = await _client.UploadPartAsync(new UploadPartRequest
                {
                    BucketName = _bucket,
                    Key = key,
                    UploadId = upload.UploadId,
                    PartNumber = parts.Count + 1,
                    InputStream = part,
                    PartSize = filled
                }, cancellationToken).ConfigureAwait(false);
                // Part numbers start at 1. A 10 MiB stream with 4 MiB parts sends three parts of
                // 4, 4 and 2 MiB.
                parts.Add(new PartETag(parts.Count + 1, uploaded.ETag));
                transferred += filled;
                progress?.Report(new TransferProgress(transferred, total));
            }
            while (filled == buffer.Length);

            await _client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = _bucket,
                Key = key,
                UploadId = upload.UploadId,
                PartETags = parts
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None so a cancelled upload is still aborted.
            await _client.AbortMultipartUploadAsync(_bucket, key, upload.UploadId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public Task DeleteAsync(string remoteKey, CancellationToken cancellationToken = default)
        => _client.DeleteObjectAsync(_bucket, FullKey(remoteKey), cancellationToken);

    public async Task DeleteDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
    {
        var prefix = RemotePath.NormalizeDirectory(remotePath);
        if (prefix.Length == 0) throw new ArgumentException("Нельзя удалить корень хранилища.", nameof(remotePath));
        string? continuationToken = null;
        do
        {
            // Each page holds up to 1000 keys, the most one DeleteObjects call accepts. Folder
            // markers under the prefix are deleted too.
            var page = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = _root + prefix,
                ContinuationToken = continuationToken
            }, cancellationToken).ConfigureAwait(false);
            if (page.S3Objects is { Count: > 0 } objects)
            {
                await _client.DeleteObjectsAsync(new DeleteObjectsRequest
                {
                    BucketName = _bucket,
                    Objects = objects.Select(item => new KeyVersion { Key = item.Key }).ToList()
                }, cancellationToken).ConfigureAwait(false);
            }
            continuationToken = page.IsTruncated == true ? page.NextContinuationToken : null;
        }
        while (continuationToken is not null);
    }

    public Task CopyAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default)
        => _client.CopyObjectAsync(_bucket, FullKey(sourceRemoteKey), _bucket, FullKey(destinationRemoteKey), cancellationToken);

    public async Task MoveAsync(string sourceRemoteKey, string destinationRemoteKey, CancellationToken cancellationToken = default)
    {
        // Not atomic. The source is deleted only after the copy succeeds, and if the delete fails
        // both keys remain.
        await CopyAsync(sourceRemoteKey, destinationRemoteKey, cancellationToken).ConfigureAwait(false);
        await DeleteAsync(sourceRemoteKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A folder is a zero-byte marker object whose key ends in "/".
    /// </summary>
    public Task CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken = default)
        => _client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _bucket,
            Key = _root + RemotePath.NormalizeDirectory(remotePath),
            ContentBody = string.Empty
        }, cancellationToken);

    public async Task<bool> ObjectExistsAsync(string remoteKey, CancellationToken cancellationToken = default)
    {
        if (!remoteKey.EndsWith('/'))
        {
            return await GetMetadataAsync(remoteKey, cancellationToken).ConfigureAwait(false) is not null;
        }
        // A folder exists when any key starts with its prefix, marker or not, so one key is
        // enough.
        var page = await _client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = _bucket,
            Prefix = FullKey(remoteKey),
            MaxKeys = 1
        }, cancellationToken).ConfigureAwait(false);
        return page.S3Objects is { Count: > 0 };
    }

    public ValueTask DisposeAsync()
    {
        // The storage owns the client.
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<Stream> ReadAsync(GetObjectRequest request, CancellationToken cancellationToken)
    {
        var response = await _client.GetObjectAsync(request, cancellationToken).ConfigureAwait(false);
        return response.ResponseStream;
    }

    private string FullKey(string remoteKey)
    {
        var key = RemotePath.Normalize(remoteKey);
        // The trailing slash is kept so folder keys reach their marker. "/" alone maps to _root.
        return _root + (remoteKey.EndsWith('/') && key.Length > 0 ? key + "/" : key);
    }

    private ObjectEntry FolderEntry(string fullKey)
    {
        var key = fullKey[_root.Length..].TrimEnd('/');
        return new ObjectEntry(key, NameOf(key), true, 0, null, null);
    }

    /// <summary>
    /// A key without "/" is its own name.
    /// </summary>
    private static string NameOf(string key) => key[(key.LastIndexOf('/') + 1)..];

    private static void AddMetadata(MetadataCollection metadata, ObjectUploadOptions options)
    {
        foreach (var (name, value) in options.Metadata ?? new Dictionary<string, string>())
        {
            metadata.Add(name, value);
        }
    }
}
