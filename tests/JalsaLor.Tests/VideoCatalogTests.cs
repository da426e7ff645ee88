/*
 * Checks VideoPreviewCatalog and VideoPosterCatalog against a DemoObjectStorage in a temp folder.
 * A preview and poster are published for an original, resolved, carried over to a copy of the
 * original and deleted along with that copy. Once the original changes, resolving falls back to
 * the original with no poster.
 */
using JalsaLor.Client.Core.Media;
using JalsaLor.Domain.Storage;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

public sealed class VideoCatalogTests
{
    /// <summary>
    /// Builds a file entry from stored metadata, named by the last key segment; the null-forgiving
    /// operator assumes the key exists.
    /// </summary>
    private static async Task<ObjectEntry> EntryAsync(IObjectStorage storage, string key)
    {
        var metadata = (await storage.GetMetadataAsync(key))!;
        return new ObjectEntry(key, key.Split('/')[^1], false, metadata.Size, metadata.LastModified, metadata.ETag);
    }

    [Fact]
    public async Task PublishedPreviewAndPosterAreResolvedCopiedAndDeletedWithTheirOriginal()
    {
        using var folder = new TestFolder();
        await using var storage = new DemoObjectStorage(folder.Path);
        await storage.UploadAsync("Видео/clip.mp4", new MemoryStream(new byte[4096]));
        var original = await EntryAsync(storage, "Видео/clip.mp4");

        // Before anything is published, resolving gives the original itself.
        Assert.False((await VideoPreviewCatalog.ResolveAsync(storage, original)).IsPreview);
        await VideoPreviewCatalog.PublishAsync(storage, original, new MemoryStream(new byte[1024]), 1280, 720);
        await VideoPosterCatalog.PublishAsync(storage, original, new byte[100], 320, 180, 1500);
        var choice = await VideoPreviewCatalog.ResolveAsync(storage, original);
        Assert.True(choice.IsPreview);
        // The 1024-byte size tells the preview apart from the 4096-byte original.
        Assert.Equal((VideoPreviewCatalog.PreviewKey(original.Key), 1024L), (choice.Entry.Key, choice.Entry.Size));
        Assert.Equal(VideoPosterCatalog.PosterKey(original.Key), (await VideoPosterCatalog.ResolveAsync(storage, original))!.Key);

        await storage.CopyAsync(original.Key, "Копия/clip.mp4");
        // Copying the object alone is followed by VideoPreviewCatalog.CopyAsync; after it, the
        // copy resolves to its own preview key and a poster.
        await VideoPreviewCatalog.CopyAsync(storage, original, "Копия/clip.mp4");
        var copy = await EntryAsync(storage, "Копия/clip.mp4");
        Assert.Equal(VideoPreviewCatalog.PreviewKey(copy.Key), (await VideoPreviewCatalog.ResolveAsync(storage, copy)).Entry.Key);
        Assert.NotNull(await VideoPosterCatalog.ResolveAsync(storage, copy));

        // Deleting for the copy removes only the copy's preview and poster manifest, and the
        // original's preview stays.
        await VideoPreviewCatalog.DeleteAfterOriginalsAsync(storage, [copy.Key]);
        Assert.False(await storage.ObjectExistsAsync(VideoPreviewCatalog.PreviewKey(copy.Key)));
        Assert.False(await storage.ObjectExistsAsync(VideoPosterCatalog.ManifestKey(copy.Key)));
        Assert.True(await storage.ObjectExistsAsync(VideoPreviewCatalog.PreviewKey(original.Key)));

        // A changed original no longer matches its copies: play and show the original.
        await storage.UploadAsync(original.Key, new MemoryStream(new byte[5000]));
        // Re-uploading 5000 bytes changes the original's metadata.
        var changed = await EntryAsync(storage, original.Key);
        var fallback = await VideoPreviewCatalog.ResolveAsync(storage, changed);
        // The fallback plays the original, labelled "Оригинал".
        Assert.Equal((false, original.Key, "Оригинал"), (fallback.IsPreview, fallback.Entry.Key, fallback.Quality));
        Assert.Null(await VideoPosterCatalog.ResolveAsync(storage, changed));
    }
}
