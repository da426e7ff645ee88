/*
 * Stores a JPEG poster for a video object in the same storage, next to a small JSON manifest that
 * records which version of the video the poster was made from. PublishAsync uploads the poster
 * first and the manifest last. ResolveAsync reads the manifest, checks it against the video's
 * current key, size and ETag or modification time, and only then returns the poster entry.
 * CopyAsync moves a valid poster to a copied video by rewriting the manifest, and DeleteAsync
 * removes both objects.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Media;

public static class VideoPosterCatalog
{
    /// <summary>
    /// Poster size cap, 2 * 1024 * 1024 = 2,097,152 bytes, enforced both when publishing and when
    /// resolving.
    /// </summary>
    public const int MaximumBytes = 2 * 1024 * 1024;
    public const int MaximumDimension = 640;

    /// <summary>
    /// Built from the preview key with its last four characters dropped, so the poster and manifest
    /// keys share one stem.
    /// </summary>
    public static string PosterKey(string originalKey)
        => VideoPreviewCatalog.PreviewKey(originalKey)[..^4] + ".poster.jpg";

    public static string ManifestKey(string originalKey)
        => VideoPreviewCatalog.PreviewKey(originalKey)[..^4] + ".poster.json";

    /// <summary>
    /// Versions match when key and size agree. If the video has an ETag, the ETags must also agree
    /// once surrounding quotes are trimmed, so "abc" with quotes equals abc. Without an ETag, the
    /// stored Unix seconds must equal the video's LastModified, and a missing LastModified never
    /// matches.
    /// </summary>
    private static bool SameVersion(VideoPosterInfo info, ObjectEntry original)
        => info.SourceKey == original.Key
            && info.SourceSize == original.Size
            && (string.IsNullOrEmpty(original.ETag)
                ? original.LastModified is { } modified && info.SourceModified == modified.ToUnixTimeSeconds()
                : info.SourceETag?.Trim('"') == original.ETag.Trim('"'));

    public static async Task<ObjectEntry?> ResolveAsync(
        IObjectStorage storage,
        ObjectEntry original,
        CancellationToken token = default)
    {
        if (!original.IsVideo) return null;
        var metadata = await storage.GetMetadataAsync(ManifestKey(original.Key), token).ConfigureAwait(false);
        // An empty manifest, or one larger than 16 KiB, is ignored without being read.
        if (metadata is null || metadata.Size is <= 0 or > 16 * 1024) return null;
        VideoPosterInfo? info;
        // Only malformed JSON yields null here; storage errors propagate to the caller.
        try
        {
            await using var stream = await storage.OpenReadAsync(metadata.Key, token).ConfigureAwait(false);
            // The buffer is one byte over the cap, so a stream longer than its reported size is
            // caught: reading 16,385 bytes pushes the count past 16,384 and the manifest is
            // rejected.
            var bytes = new byte[16 * 1024 + 1];
            var count = 0;
            int read;
            while (count < bytes.Length
                && (read = await stream.ReadAsync(bytes.AsMemory(count), token).ConfigureAwait(false)) > 0)
                count += read;
            if (count > 16 * 1024) return null;
            info = JsonSerializer.Deserialize<VideoPosterInfo>(bytes.AsSpan(0, count));
        }
        catch (JsonException) { return null; }

        // A manifest written for another key or video version, or any field outside the limits
        // PublishAsync enforces, means no poster.
        if (info is null || !SameVersion(info, original) || info.PosterKey != PosterKey(original.Key)
            || info.PosterSize is <= 0 or > MaximumBytes
            || info.Width is <= 0 or > MaximumDimension
            || info.Height is <= 0 or > MaximumDimension
            || info.RequestedTimeMs < 0)
            return null;
        // The poster must still be the object the manifest described: the same size and, when an
        // ETag was recorded, the same ETag. A poster replaced later is not returned.
        var poster = await storage.GetMetadataAsync(info.PosterKey, token).ConfigureAwait(false);
        if (poster is null || poster.Size != info.PosterSize
            || !string.IsNullOrEmpty(info.PosterETag)
            && poster.ETag?.Trim('"') != info.PosterETag.Trim('"'))
            return null;
        return new ObjectEntry(poster.Key, Path.GetFileName(poster.Key), false, poster.Size,
            poster.LastModified, poster.ETag);
    }

    public static async Task PublishAsync(
        IObjectStorage storage,
        ObjectEntry original,
        ReadOnlyMemory<byte> jpeg,
        int width,
        int height,
        long requestedTimeMs,
        CancellationToken token = default)
    {
        if (!original.IsVideo || jpeg.Length <= 0 || jpeg.Length > MaximumBytes
            || width is <= 0 or > MaximumDimension || height is <= 0 or > MaximumDimension
            || requestedTimeMs < 0)
            throw new ArgumentException("Некорректная обложка видео.");
        // The caller's snapshot is checked against storage, so a poster taken from an older
        // version of the video is not published for a newer one.
        var currentOriginal = await storage.GetMetadataAsync(original.Key, token).ConfigureAwait(false);
        var info = new VideoPosterInfo(original.Key, original.Size, original.ETag,
            original.LastModified?.ToUnixTimeSeconds(), PosterKey(original.Key), jpeg.Length,
            null, width, height, requestedTimeMs);
        if (currentOriginal is null || !SameVersion(info, new ObjectEntry(currentOriginal.Key,
            original.Name, false, currentOriginal.Size, currentOriginal.LastModified, currentOriginal.ETag)))
            throw new IOException("Видео изменено или удалено. Обложка не опубликована.");
        await using var image = new MemoryStream(jpeg.ToArray(), false);
        // The stored size and ETag are read back after upload and written into the manifest, which
        // lets ResolveAsync detect a poster overwritten later.
        await storage.UploadAsync(info.PosterKey, image, new(ContentType: "image/jpeg"),
            cancellationToken: token).ConfigureAwait(false);
        var posterMeta = await storage.GetMetadataAsync(info.PosterKey, token).ConfigureAwait(false)
            ?? throw new IOException("Обложка не найдена после загрузки.");
        if (posterMeta.Size != jpeg.Length) throw new IOException("Обложка загружена не полностью.");
        info = info with { PosterSize = posterMeta.Size, PosterETag = posterMeta.ETag };
        await using var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(info));
        await storage.UploadAsync(ManifestKey(original.Key), json, new(ContentType: "application/json"),
            cancellationToken: token).ConfigureAwait(false);
    }

    public static async Task CopyAsync(
        IObjectStorage storage,
        ObjectEntry original,
        string destinationKey,
        CancellationToken token = default)
    {
        // Nothing is copied when the source has no valid poster or the destination object does not
        // exist.
        var resolved = await ResolveAsync(storage, original, token).ConfigureAwait(false);
        if (resolved is null) return;
        var destinationMetadata = await storage.GetMetadataAsync(destinationKey, token).ConfigureAwait(false);
        if (destinationMetadata is null) return;
        var destinationPoster = PosterKey(destinationKey);
        await storage.CopyAsync(resolved.Key, destinationPoster, token).ConfigureAwait(false);
        var poster = await storage.GetMetadataAsync(destinationPoster, token).ConfigureAwait(false)
            ?? throw new IOException("Копия обложки недоступна.");
        await using var source = await storage.OpenReadAsync(ManifestKey(original.Key), token).ConfigureAwait(false);
        var info = await JsonSerializer.DeserializeAsync<VideoPosterInfo>(source, cancellationToken: token)
            .ConfigureAwait(false)
            ?? throw new IOException("Некорректные данные обложки.");
        // Source fields are rewritten from the destination's metadata so SameVersion passes for
        // the copy; width, height and requested time carry over unchanged.
        info = info with
        {
            SourceKey = destinationKey,
            SourceSize = destinationMetadata.Size,
            SourceETag = destinationMetadata.ETag,
            SourceModified = destinationMetadata.LastModified?.ToUnixTimeSeconds(),
            PosterKey = destinationPoster,
            PosterSize = poster.Size,
            PosterETag = poster.ETag
        };
        await using var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(info));
        await storage.UploadAsync(ManifestKey(destinationKey), json, new(ContentType: "application/json"),
            cancellationToken: token).ConfigureAwait(false);
    }

    public static async Task DeleteAsync(IObjectStorage storage, string originalKey, CancellationToken token = default)
    {
        // The manifest is removed before the poster, so a lookup running meanwhile stops at the
        // missing manifest; keys already gone are skipped.
        foreach (var key in new[] { ManifestKey(originalKey), PosterKey(originalKey) })
            if (await storage.ObjectExistsAsync(key, token).ConfigureAwait(false))
                await storage.DeleteAsync(key, token).ConfigureAwait(false);
    }
}
