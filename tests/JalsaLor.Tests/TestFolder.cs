/*
 * Shared test helpers. TestFolder hands out a unique temp folder with a path indexer, and
 * MemoryConnectionRepository serves saved connections from a list.
 */
using JalsaLor.Domain.Connections;

namespace JalsaLor.Tests;

/// <summary>A fresh folder under the system temp folder, removed at the end of a test.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("jalsalor-test-").FullName;

    /// <summary>
    /// Only combines paths and creates nothing; for example, folder["A/albums.json"] points inside
    /// the folder.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        // A failed cleanup is ignored so it cannot fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Saved connections kept in memory, for starts that need an <see cref="IConnectionRepository"/>.</summary>
internal sealed class MemoryConnectionRepository(params StorageConnection[] connections) : IConnectionRepository
{
    private readonly List<StorageConnection> _items = [.. connections];

    public Task<IReadOnlyList<StorageConnection>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<StorageConnection>>([.. _items]);

    public Task<StorageConnection?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => Task.FromResult(_items.FirstOrDefault(item => item.Id == id));

    public Task SaveAsync(StorageConnection connection, CancellationToken cancellationToken = default)
    {
        // Saving upserts by Id, keeping one entry per Id, and the saved one moves to the end of
        // the list order.
        _items.RemoveAll(item => item.Id == connection.Id);
        _items.Add(connection);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        _items.RemoveAll(item => item.Id == id);
        return Task.CompletedTask;
    }
}
