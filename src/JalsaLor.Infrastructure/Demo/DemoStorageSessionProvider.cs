/*
 * Opens demo storage sessions backed by a local folder per connection and seeds each folder once.
 * OpenAsync looks up the connection and points a DemoObjectStorage at the directory, then the
 * connection id without hyphens, then "objects". InitializeAsync opens a session, disposes its
 * storage when done, and runs DemoStorageSeed unless a marker file beside the objects folder
 * already exists.
 */
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Sessions;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Infrastructure.Demo;

/// <summary>Creates an isolated empty local-filesystem storage for the autonomous demo connection.</summary>
public sealed class DemoStorageSessionProvider(IConnectionRepository connections, string directory) : IStorageSessionProvider
{
    private readonly string _directory = Path.GetFullPath(directory);

    public async Task<StorageSession> OpenAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var connection = await connections.GetAsync(connectionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Demo connection '{connectionId}' was not found.");
        return new StorageSession(connection.Id, connection.Name, new DemoObjectStorage(Path.Combine(_directory, connectionId.ToString("N"), "objects")));
    }

    public async Task InitializeAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var session = await OpenAsync(connectionId, cancellationToken).ConfigureAwait(false);
        await using var storage = session.Storage;
        var marker = Path.Combine(_directory, connectionId.ToString("N"), "seed-v1.complete");
        if (File.Exists(marker)) return;
        await DemoStorageSeed.InitializeAsync(storage, cancellationToken).ConfigureAwait(false);
        // The marker is written only after seeding finishes, so an interrupted seed is retried on
        // the next call and skips items that were already uploaded.
        await File.WriteAllTextAsync(marker, "JalsaLor offline demo v1", cancellationToken).ConfigureAwait(false);
    }
}
