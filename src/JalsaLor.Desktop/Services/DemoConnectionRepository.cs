/*
 * Supplies a fixed, read-only connection list for demo mode: one local storage connection with no
 * credentials and a 10 GiB virtual capacity, built once in a static field. Listing returns that
 * single entry, and lookup returns it only for its own id. Saving or deleting always throws, so
 * the demo profile cannot be changed through this repository.
 */
using System.IO;
using JalsaLor.Domain.Connections;

namespace JalsaLor.Desktop.Services;

public sealed class DemoConnectionRepository : IConnectionRepository
{
    public static Guid ConnectionId { get; } = Guid.Parse("183a05f6-ea66-4620-96a3-ff1f927511c1");

    private static readonly StorageConnection Connection = new()
    {
        Id = ConnectionId,
        Name = "Демо · локальные файлы",
        Endpoint = "Локально · интернет не требуется",
        Region = "local", Bucket = "demo", CredentialId = "demo-no-credentials",
        DriveLetter = FindFreeDriveLetter(), VirtualCapacityBytes = 10L * 1024 * 1024 * 1024
    };

    /// <summary>
    /// Scans from Z down to D and returns the first letter no current drive uses, or null when all
    /// are taken, so A to C are never offered. It runs once, when the static connection is created,
    /// so a drive mounted later is not seen.
    /// </summary>
    private static char? FindFreeDriveLetter()
    {
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        for (var letter = 'Z'; letter >= 'D'; letter--)
            if (!used.Contains(letter)) return letter;
        return null;
    }

    public Task<IReadOnlyList<StorageConnection>> ListAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<StorageConnection>>([Connection]);
    }

    public Task<StorageConnection> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any other id yields null, even though the return type is non-nullable.
        return Task.FromResult(id == ConnectionId ? Connection : null!);
    }

    public Task SaveAsync(StorageConnection connection, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("В демо используется только локальное хранилище. Для настройки S3 запустите обычную версию приложения.");

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException("Демо-хранилище нельзя отключить от профиля. Его файлы можно изменять в разделе «Файлы».");
}
