/*
 * Mounts demo connections as drive letters through JalsaLorMountManager and checks when mounting
 * is refused. StartAsync seeds every connection before the manager is built. It keeps objects,
 * cache and recovery folders inside the test's own folder.
 */
using JalsaLor.Domain.Connections;
using JalsaLor.FileSystem;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

/// <summary>The mount manager over the demo session provider, joined as the demo start of the program joins them.</summary>
public sealed class DriveMountTests : IDisposable
{
    private readonly TestFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task ConnectionMountsAsItsDriveLetterAndUnmounts()
    {
        var connection = Connection('x');
        using var mounts = await StartAsync(connection);

        // The lowercase letter x must come back as the mount point "X:".
        Assert.Equal("X:", await mounts.MountAsync(connection));
        Assert.True(mounts.IsMounted(connection.Id));
        Assert.Equal("X:", mounts.GetMountPoint(connection.Id));

        await mounts.UnmountAsync(connection.Id);
        Assert.False(mounts.IsMounted(connection.Id));
        Assert.Null(mounts.GetMountPoint(connection.Id));
    }

    [Fact]
    public async Task MountingIsRefusedWithoutLetterOrOnTakenLetter()
    {
        var first = Connection('y');
        var second = Connection('Y');
        var withoutLetter = Connection(null);
        using var mounts = await StartAsync(first, second, withoutLetter);

        await Assert.ThrowsAsync<InvalidOperationException>(() => mounts.MountAsync(withoutLetter));
        await mounts.MountAsync(first);
        // Y and y name the same drive, so the second mount fails with IOException and leaves that
        // connection unmounted.
        await Assert.ThrowsAsync<IOException>(() => mounts.MountAsync(second));
        Assert.False(mounts.IsMounted(second.Id));
    }

    /// <summary>
    /// Each test connection reports a virtual capacity of 10 GiB, which is 10,737,418,240 bytes.
    /// </summary>
    private static StorageConnection Connection(char? letter) => new()
    {
        Id = Guid.NewGuid(),
        Name = "Демо · локальные файлы",
        DriveLetter = letter,
        VirtualCapacityBytes = 10L * 1024 * 1024 * 1024
    };

    private async Task<JalsaLorMountManager> StartAsync(params StorageConnection[] connections)
    {
        // All connections share one object folder, and each is seeded before the manager can mount
        // it.
        var sessions = new DemoStorageSessionProvider(new MemoryConnectionRepository(connections), _data["Objects"]);
        foreach (var connection in connections)
        {
            await sessions.InitializeAsync(connection.Id);
        }
        return new JalsaLorMountManager(sessions, null, new JalsaLorFileSystemOptions
        {
            CacheRootDirectory = _data["Cache"],
            RecoveryRootDirectory = _data["Recovery"]
        });
    }
}
