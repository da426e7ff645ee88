/*
 * Keeps a 720p playback copy of a video and a small JSON manifest under a private prefix in the
 * same storage, both named from a SHA-256 hash of the original's key. PublishAsync uploads the
 * copy first and then writes a manifest that records the original's key, size, ETag or
 * modification time, and the copy's size and ETag. ResolveAsync reads that manifest and returns
 * the copy only when those recorded values still match storage; otherwise it returns the original.
 * CopyAsync and DeleteAsync make the copy, the manifest and the poster data follow the original,
 * and DeleteAfterOriginalsAsync runs deletion for many keys and collects the failures.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Media;

/// <summary>Служебная копия видео <c>720p</c> в том же bucket.</summary>
public static class VideoPreviewCatalog
{
    /// <summary>Приватный каталог служебных копий и превью.</summary>
    public const string PrivateRoot = ".jalsalor/video-previews/";

    /// <summary>Проверяет, относится ли ключ к приватному каталогу JalsaLor.</summary>
    public static bool IsInternal(string key)
        => key == ".jalsalor" || key.StartsWith(".jalsalor/", StringComparison.Ordinal);

    /// <summary>Ключ копии 720p для исходного видео.</summary>
    public static string PreviewKey(string originalKey) => Stem(originalKey) + ".mp4";

    /// <summary>Паспорт копии 720p.</summary>
    public static string ManifestKey(string originalKey) => Stem(originalKey) + ".json";

    /// <summary>Пытается получить готовую копию 720p без обязательного скачивания.</summary>
    public static async Task<VideoPlaybackChoice> ResolveAsync(IObjectStorage storage, ObjectEntry original, CancellationToken token = default)
    {
        // Every failed check below returns this choice, so playback falls back to the original
        // instead of throwing.
        var fallback = new VideoPlaybackChoice(original, "Оригинал");
        if (!original.IsVideo)
            return fallback;
        var manifest = await storage.GetMetadataAsync(ManifestKey(original.Key), token).ConfigureAwait(false);
        // Checking the reported size first avoids opening a manifest larger than the 16 KiB limit.
        if (manifest is null || manifest.Size > 16 * 1024)
            return fallback;
        VideoPreviewInfo? info;
        try
        {
            // The buffer is one byte larger than the limit. If the stream delivers more than 16384
            // bytes despite the metadata, count reaches 16385 and the check after the loop rejects
            // it instead of parsing a cut-off document.
            byte[] bytes = new byte[16 * 1024 + 1];
            int count = 0;
            await using var input = await storage.OpenReadAsync(manifest.Key, token).ConfigureAwait(false);
            // ReadAsync may return fewer bytes than requested, so the loop reads until the buffer
            // is full or the stream ends.
            while (count < bytes.Length)
            {
                var read = await input.ReadAsync(bytes.AsMemory(count), token).ConfigureAwait(false);
                if (read == 0) break;
                count += read;
            }
            if (count > 16 * 1024) return fallback;
            info = JsonSerializer.Deserialize<VideoPreviewInfo>(bytes.AsSpan(0, count));
        }
        catch (JsonException)
        {
            // Only malformed JSON falls back here; errors from opening or reading the object
            // propagate to the caller.
            return fallback;
        }
        // The manifest must describe this exact version of the original and point at the key
        // derived from it. A manifest left from before an overwrite, or one copied from another
        // key, is therefore ignored.
        if (info is null || !SameVersion(info, original) || info.PreviewKey != PreviewKey(original.Key) || info.Width <= 0 || info.Height <= 0)
            return fallback;
        var preview = await storage.GetMetadataAsync(info.PreviewKey, token).ConfigureAwait(false);
        // ETags are compared with their surrounding quotes removed. The ETag check is skipped when
        // the manifest recorded none, so only the size is compared in that case.
        if (preview is null || preview.Size != info.PreviewSize || (!string.IsNullOrEmpty(info.PreviewETag) && preview.ETag?.Trim('"') != info.PreviewETag.Trim('"')))
            return fallback;
        return new VideoPlaybackChoice(new ObjectEntry(preview.Key, original.Name, false,
            preview.Size, preview.LastModified, preview.ETag), "720p · онлайн", true);
    }

    /// <summary>Атомарно загружает копию и затем паспорт, связанный с конкретной версией оригинала.</summary>
    public static async Task PublishAsync(IObjectStorage storage, ObjectEntry original, Stream preview,
        int width, int height, IProgress<TransferProgress>? progress = null, CancellationToken token = default)
    {
        if (!original.IsVideo || width <= 0 || height <= 0)
            throw new ArgumentException("Требуется видео и размеры копии.");
        string key = PreviewKey(original.Key);
        // Seekable streams go through UploadAsync and other streams through MultipartUploadAsync,
        // with the same options.
        if (preview.CanSeek)
            await storage.UploadAsync(key, preview, new ObjectUploadOptions("video/mp4", null,
                64L * 1024 * 1024, 16 * 1024 * 1024),
                progress, token).ConfigureAwait(false);
        else
            await storage.MultipartUploadAsync(key, preview, new ObjectUploadOptions("video/mp4", null,
                64L * 1024 * 1024, 16 * 1024 * 1024),
                progress, token).ConfigureAwait(false);
        // The manifest records the copy's size and ETag as storage reports them after upload,
        // which are the values ResolveAsync compares against. Because the manifest is written
        // last, a failure before this point leaves no manifest describing this upload.
        var uploaded = await storage.GetMetadataAsync(key, token).ConfigureAwait(false) ??
            throw new IOException("Не удалось проверить копию 720p.");
        // LastModified is stored as Unix seconds, which is what SameVersion compares when the
        // original has no ETag.
        var info = new VideoPreviewInfo(original.Key, original.Size, original.ETag,
            original.LastModified?.ToUnixTimeSeconds(), key, uploaded.Size, uploaded.ETag, width, height);
        await using var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(info));
        await storage.UploadAsync(ManifestKey(original.Key), json, new ObjectUploadOptions("application/json"),
            cancellationToken: token).ConfigureAwait(false);
    }

    /// <summary>Удаляет служебную копию; отсутствие копии считается корректным состоянием.</summary>
    public static async Task DeleteAsync(IObjectStorage storage, string originalKey,
        CancellationToken token = default)
    {
        // The manifest is removed before the copy. If deleting the copy then fails, the leftover
        // copy has no manifest and ResolveAsync will not select it. Missing objects are skipped,
        // so repeated calls are harmless.
        var manifestKey = ManifestKey(originalKey);
        if (await storage.ObjectExistsAsync(manifestKey, token).ConfigureAwait(false))
            await storage.DeleteAsync(manifestKey, token).ConfigureAwait(false);
        string key = PreviewKey(originalKey);
        if (await storage.ObjectExistsAsync(key, token).ConfigureAwait(false))
            await storage.DeleteAsync(key, token).ConfigureAwait(false);
        // Poster data is removed for every key passed in, including keys that are not videos.
        await VideoPosterCatalog.DeleteAsync(storage, originalKey, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Удаляет служебные копии после успешного удаления всех исходных объектов,
    /// накапливая ошибки отдельных точек удаления.
    /// </summary>
    public static async Task DeleteAfterOriginalsAsync(IObjectStorage storage,
        IEnumerable<string> originalKeys, CancellationToken token = default)
    {
        // The list is created on the first failure and stays null when every deletion succeeds.
        List<Exception>? errors = null;
        foreach (string key in originalKeys)
        {
            // A failure for one key does not stop the remaining keys. Cancellation is not
            // collected; it is rethrown at once and ends the loop.
            try { await DeleteAsync(storage, key, token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { (errors ??= []).Add(ex); }
        }
        // The message states that the originals are gone, so callers should call this only after
        // the originals have been deleted.
        if (errors is not null)
            throw new VideoPreviewCleanupException("Оригиналы удалены. Не удалось удалить часть служебных копий 720p из S3.", new AggregateException(errors));
    }

    /// <summary>Переносит готовую версию 720p вместе с оригиналом.</summary>
    public static async Task CopyAsync(IObjectStorage storage, ObjectEntry original,
        string destinationKey, CancellationToken token = default)
    {
        // The poster is copied for any video, even when no valid 720p copy exists.
        if (original.IsVideo) await VideoPosterCatalog.CopyAsync(storage, original, destinationKey, token).ConfigureAwait(false);
        var choice = await ResolveAsync(storage, original, token).ConfigureAwait(false);
        // Nothing more is copied unless the source has a valid, version-matched preview.
        if (!choice.IsPreview) return;
        var copiedOriginal = await storage.GetMetadataAsync(destinationKey, token).ConfigureAwait(false);
        // The original must already exist at the destination. Its metadata becomes the version
        // recorded in the new manifest, and if it is absent the method returns without copying the
        // preview.
        if (copiedOriginal is null) return;
        string previewKey = PreviewKey(destinationKey);
        await storage.CopyAsync(choice.Entry.Key, previewKey, token).ConfigureAwait(false);
        var copiedPreview = await storage.GetMetadataAsync(previewKey, token).ConfigureAwait(false) ??
            throw new IOException("Копия видео не найдена.");
        // The source manifest is re-read so that fields not replaced below, such as width and
        // height, carry over through the with-expression.
        await using var sourceInput = await storage.OpenReadAsync(ManifestKey(original.Key), token).ConfigureAwait(false);
        var info = (await JsonSerializer.DeserializeAsync<VideoPreviewInfo>(sourceInput, cancellationToken: token).ConfigureAwait(false)
            ?? throw new IOException("Некорректные данные копии видео.")) with
        {
            SourceKey = destinationKey,
            SourceSize = copiedOriginal.Size,
            SourceETag = copiedOriginal.ETag,
            SourceModified = copiedOriginal.LastModified?.ToUnixTimeSeconds(),
            PreviewKey = previewKey,
            PreviewSize = copiedPreview.Size,
            PreviewETag = copiedPreview.ETag
        };
        await using var json = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(info));
        // The destination manifest is written only after the preview copy exists and its metadata
        // has been read back.
        await storage.UploadAsync(ManifestKey(destinationKey), json, new ObjectUploadOptions("application/json"),
            cancellationToken: token).ConfigureAwait(false);
    }

    /// <summary>
    /// The hex digest is lowercased and has 64 characters, so any key, including one with slashes,
    /// maps to a flat name directly under PrivateRoot, for example ".jalsalor/video-previews/"
    /// followed by the hash and ".mp4".
    /// </summary>
    private static string Stem(string key) => (PrivateRoot +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant());

    /// <summary>
    /// Key and size must always match. If the original has an ETag, quote-stripped ETags are
    /// compared; otherwise the original must have a LastModified whose Unix seconds equal the
    /// recorded value. If it has neither, the result is false.
    /// </summary>
    private static bool SameVersion(VideoPreviewInfo info, ObjectEntry original)
    {
        if (info.SourceKey != original.Key || info.SourceSize != original.Size) return false;
        return string.IsNullOrEmpty(original.ETag)
            ? original.LastModified is { } modified && info.SourceModified == modified.ToUnixTimeSeconds()
            : info.SourceETag?.Trim('"') == original.ETag.Trim('"');
    }
}

/// <summary>Исходные данные уже завершены, но часть служебных копий не удалена.</summary>
public sealed class VideoPreviewCleanupException : IOException
{
    /// <summary>Создаёт пустое исключение очистки.</summary>
    public VideoPreviewCleanupException() { }

    /// <summary>Создаёт исключение с описанием очистки.</summary>
    public VideoPreviewCleanupException(string message) : base(message) { }

    /// <summary>Создаёт исключение с описанием и причиной.</summary>
    public VideoPreviewCleanupException(string message, Exception innerException)
        : base(message, innerException) { }
}
