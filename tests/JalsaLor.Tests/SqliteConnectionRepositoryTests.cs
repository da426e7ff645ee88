/*
 * Checks that SqliteConnectionRepository keeps connections in a database file across a full cycle.
 * It initializes twice, then saves two connections of different kinds and reads them back. It
 * overwrites one by saving under the same Id, deletes it, and finally rereads the file through a
 * fresh repository instance so the deletion is seen as persisted.
 */
using JalsaLor.Domain.Connections;
using JalsaLor.Infrastructure.Persistence;

namespace JalsaLor.Tests;

public sealed class SqliteConnectionRepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own temp directory
    /// and database file, and Dispose removes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("jalsalor-db-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task ConnectionsAreSavedListedUpdatedAndDeleted()
    {
        var repository = new SqliteConnectionRepository(Path.Combine(_directory, "JalsaLor.db"));
        await repository.InitializeAsync();
        // The second call checks that initializing an already prepared database does not fail.
        await repository.InitializeAsync();
        // Sets every optional field, including non-ASCII text and a capacity of 1L << 40 =
        // 1,099,511,627,776 bytes, so the round trip covers more than defaults.
        var bucket = new StorageConnection
        {
            Id = Guid.NewGuid(),
            Name = "Бакет",
            Endpoint = "https://s3.yandexcloud.net",
            Region = "ru-central1",
            Bucket = "photos",
            Prefix = "Фото/2024",
            ForcePathStyle = true,
            DriveLetter = 'S',
            CredentialId = "local-s3-1",
            AutoConnect = true,
            VirtualCapacityBytes = 1L << 40
        };
        // Sets only a few fields and a different Kind, leaving the rest at their defaults.
        var cloud = new StorageConnection
        {
            Id = Guid.NewGuid(),
            Kind = StorageConnectionKind.JalmeTorCloud,
            Name = "Облако",
            Endpoint = "https://cloud.example",
            CredentialId = "jalmetor-cloud-1"
        };
        await repository.SaveAsync(bucket);
        await repository.SaveAsync(cloud);
        // Records compare by value, and the expected order is the order of saving.
        Assert.Equal([bucket, cloud], await repository.ListAsync());
        Assert.Equal(cloud, await repository.GetAsync(cloud.Id));

        var toggled = bucket with { AutoConnect = !bucket.AutoConnect };
        await repository.SaveAsync(toggled);
        Assert.Equal(toggled, await repository.GetAsync(bucket.Id));
        // Saving under an existing Id replaced the row rather than adding a third.
        Assert.Equal(2, (await repository.ListAsync()).Count);

        await repository.DeleteAsync(bucket.Id);
        Assert.Null(await repository.GetAsync(bucket.Id));
        Assert.Null(await repository.GetAsync(Guid.NewGuid()));
        // A new instance on the same path, without InitializeAsync, still reads only the surviving
        // connection.
        Assert.Equal([cloud], await new SqliteConnectionRepository(Path.Combine(_directory, "JalsaLor.db")).ListAsync());
    }
}
