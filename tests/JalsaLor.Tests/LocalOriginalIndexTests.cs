/*
 * Checks that LocalOriginalIndex remembers a downloaded original in a JSON file and finds it again
 * only for the same connection id, size and ETag. One instance writes and a separate instance over
 * the same file reads, so the lookup has to go through the file.
 */
using JalsaLor.Client.Core.Media;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Tests;

public sealed class LocalOriginalIndexTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task RememberedOriginalIsFoundOnlyForTheSameVersion()
    {
        var connection = new StorageConnection { Id = Guid.NewGuid(), Name = "Фото" };
        var entry = new ObjectEntry("Photos/sea.jpg", "sea.jpg", false, 1234, DateTimeOffset.UtcNow, "\"v1\"");
        var saved = Path.Combine(_folder.Path, "Загрузки", "sea.jpg");
        await new LocalOriginalIndex(_folder["local-originals.json"])
            .RememberAsync(connection, entry, saved, CancellationToken.None);

        var index = new LocalOriginalIndex(_folder["local-originals.json"]);
        Assert.Equal(new LocalOriginal(saved, 1234), await index.FindAsync(connection, entry, CancellationToken.None));
        // Each `with` copy changes a single attribute (size, ETag or connection id), and any one
        // mismatch is enough to yield null.
        Assert.Null(await index.FindAsync(connection, entry with { Size = 1235 }, CancellationToken.None));
        Assert.Null(await index.FindAsync(connection, entry with { ETag = "\"v2\"" }, CancellationToken.None));
        Assert.Null(await index.FindAsync(connection with { Id = Guid.NewGuid() }, entry, CancellationToken.None));
    }
}
