/*
 * Runs LocalS3SessionProvider against the shared moto endpoint. Each test saves a
 * StorageConnection to a SQLite repository in a temporary folder and its credentials to an
 * in-memory secret store, then opens a session by connection id. The storage works relative to the
 * connection's prefix, which a second storage over the bare bucket confirms. Tests cover uploads
 * with progress including multipart, listings with and without direct-children mode and paging,
 * metadata, range reads, copy, move and folder deletion. They also cover refusal of an unknown id
 * or missing credentials.
 */
using System.Security.Cryptography;
using System.Text;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;
using JalsaLor.Infrastructure.Persistence;
using JalsaLor.Infrastructure.Sessions;
using JalsaLor.Storage.S3;

namespace JalsaLor.Tests;

public sealed class S3SessionTests(MotoS3Fixture moto) : IClassFixture<MotoS3Fixture>, IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder for the SQLite file, and Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("jalsalor-s3-").FullName;
    private readonly InMemorySecretStore _secrets = new();

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task SavedS3ConnectionOpensAStorageThatWorksUnderItsPrefix()
    {
        // The prefix "Фото/2024" places every key the session writes below that path in the
        // bucket.
        var (provider, connection) = await SaveConnectionAsync("Фото/2024");
        var session = await provider.OpenAsync(connection.Id);
        Assert.Equal(("Бакет", connection.Id), (session.DisplayName, session.ConnectionId));
        await using var storage = session.Storage;

        var progress = new ProgressRecorder();
        await storage.UploadAsync("Документы/привет.txt", new MemoryStream("hello world"u8.ToArray()), progress: progress);
        // The last report gives 11 of 11 bytes, the length of "hello world".
        Assert.Equal(new TransferProgress(11, 11), progress.Reports[^1]);
        var big = RandomNumberGenerator.GetBytes(6 * 1024 * 1024);
        // 6 MiB exceeds the 1 MiB threshold, so it is sent in 5 MiB parts, giving two parts of 5
        // MiB and 1 MiB. S3 multipart ETags end in a dash and the part count, hence the "-2" check
        // below.
        await storage.UploadAsync("Документы/Видео/big.bin", new MemoryStream(big),
            new ObjectUploadOptions(MultipartThresholdBytes: 1024 * 1024, PartSizeBytes: 5 * 1024 * 1024), progress);
        Assert.Equal(new TransferProgress(big.Length, big.Length), progress.Reports[^1]);
        await storage.CreateDirectoryAsync("Пустая папка");

        // "Документы/" shows up as a folder from the keys under it; Describe marks folders with
        // "/" and sorts ordinally so the comparison is order-independent.
        Assert.Equal(["Документы/", "Пустая папка/"], Describe(await storage.ListAsync(new ObjectListRequest("", DirectChildrenOnly: true))));
        Assert.Equal(["Документы/Видео/", "Документы/привет.txt"],
            Describe(await storage.ListAsync(new ObjectListRequest("Документы/", DirectChildrenOnly: true))));
        Assert.Equal(["Документы/Видео/", "Документы/Видео/big.bin", "Документы/привет.txt"],
            Describe(await storage.ListAsync(new ObjectListRequest("Документы"))));
        // Clearing the prefix gives a storage over the bucket root, where the uploaded key appears
        // with the prefix in front.
        await using (var bucketRoot = new S3ObjectStorageFactory().Create(connection with { Prefix = "" }, new("test", "test", null)))
        {
            Assert.True(await bucketRoot.ObjectExistsAsync("Фото/2024/Документы/привет.txt"));
        }

        var metadata = await storage.GetMetadataAsync("Документы/Видео/big.bin");
        Assert.Equal((big.Length, "Документы/Видео/big.bin"), (metadata!.Size, metadata.Key));
        Assert.EndsWith("-2\"", metadata.ETag);
        Assert.Null(await storage.GetMetadataAsync("Документы/нет такого.txt"));
        // Only files were uploaded under "Документы", while "Пустая папка" was created explicitly,
        // and both answer as existing folders.
        Assert.True(await storage.ObjectExistsAsync("Документы/") && await storage.ObjectExistsAsync("Пустая папка/"));
        await using (var whole = await storage.OpenReadAsync("Документы/Видео/big.bin"))
        {
            Assert.Equal(big, await ReadAllAsync(whole));
        }
        // Offset 6 and length 5 over "hello world" select "world".
        await using (var range = await storage.OpenReadRangeAsync("Документы/привет.txt", 6, 5))
        {
            Assert.Equal("world", Encoding.UTF8.GetString(await ReadAllAsync(range)));
        }

        await storage.CopyAsync("Документы/привет.txt", "Документы/копия.txt");
        await storage.MoveAsync("Документы/копия.txt", "Пустая папка/перенос.txt");
        Assert.Equal(new[] { true, false, true }, new[] {
            await storage.ObjectExistsAsync("Документы/привет.txt"),
            await storage.ObjectExistsAsync("Документы/копия.txt"),
            await storage.ObjectExistsAsync("Пустая папка/перенос.txt") });

        await storage.DeleteDirectoryAsync("Документы");
        Assert.False(await storage.ObjectExistsAsync("Документы/"));
        // The recursive delete leaves only the created folder and the file moved into it.
        Assert.Equal(["Пустая папка/", "Пустая папка/перенос.txt"], Describe(await storage.ListAsync(new ObjectListRequest(""))));
    }

    [Fact]
    public async Task ListingPagesFollowContinuationTokens()
    {
        var (provider, connection) = await SaveConnectionAsync("Страницы");
        await using var storage = (await provider.OpenAsync(connection.Id)).Storage;
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
        {
            await storage.UploadAsync(name, new MemoryStream([1]));
        }

        var keys = new List<string>();
        var pages = 0;
        string? token = null;
        do
        {
            // PageSize 2 over three keys gives a and b with HasMore on the first page and c on the
            // second, so exactly two pages.
            var page = await storage.ListAsync(new ObjectListRequest("", token, PageSize: 2, DirectChildrenOnly: true));
            keys.AddRange(page.Entries.Select(entry => entry.Key));
            // The continuation token is followed only while HasMore is set.
            token = page.HasMore ? page.ContinuationToken : null;
            pages++;
        }
        while (token is not null);
        Assert.Equal(["a.txt", "b.txt", "c.txt"], keys);
        Assert.Equal(2, pages);
    }

    [Fact]
    public async Task SessionProviderRefusesUnknownConnectionsAndMissingKeys()
    {
        var (provider, connection) = await SaveConnectionAsync("");
        // An unknown connection id gives KeyNotFoundException, and the same open fails with
        // InvalidOperationException once the connection's credentials are deleted.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => provider.OpenAsync(Guid.NewGuid()));
        await _secrets.DeleteAsync(connection.CredentialId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.OpenAsync(connection.Id));
    }

    private async Task<(LocalS3SessionProvider Provider, StorageConnection Connection)> SaveConnectionAsync(string prefix)
    {
        // Every call opens a repository over the same database file and initializes it before
        // saving.
        var repository = new SqliteConnectionRepository(Path.Combine(_directory, "JalsaLor.db"));
        await repository.InitializeAsync();
        var connection = new StorageConnection
        {
            Id = Guid.NewGuid(),
            Name = "Бакет",
            Endpoint = moto.ServiceUrl,
            Region = "us-east-1",
            Bucket = moto.Bucket,
            Prefix = prefix,
            ForcePathStyle = true,
            CredentialId = $"local-s3-{Guid.NewGuid():N}"
        };
        await _secrets.SaveAsync(connection.CredentialId, new StorageCredentials("test", "test", null));
        await repository.SaveAsync(connection);
        return (new LocalS3SessionProvider(repository, _secrets, new S3ObjectStorageFactory()), connection);
    }

    /// <summary>
    /// Folders get a trailing "/" so they differ from files of the same name, and the ordinal sort
    /// makes the result independent of listing order.
    /// </summary>
    private static string[] Describe(ObjectPage page)
        => page.Entries.Select(entry => entry.IsDirectory ? entry.Key + "/" : entry.Key).Order(StringComparer.Ordinal).ToArray();

    private static async Task<byte[]> ReadAllAsync(Stream stream)
    {
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }

    private sealed class ProgressRecorder : IProgress<TransferProgress>
    {
        public List<TransferProgress> Reports { get; } = [];

        public void Report(TransferProgress value)
        {
            // Reports are added under the list's lock so concurrent calls cannot corrupt it.
            lock (Reports) Reports.Add(value);
        }
    }
}
