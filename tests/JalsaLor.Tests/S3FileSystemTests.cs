/*
 * Mounts S3FileSystem over a DemoObjectStorage in a temporary folder seeded by DemoStorageSeed,
 * then calls its WinFsp entry points directly. Results are checked both through status codes and
 * by reading objects straight from the storage with StoredAsync. The tests show written content
 * reaching the storage on Close and listings refreshing on an interval. When the shared stopping
 * token is cancelled, unsaved data goes to the recovery folder. Cache and recovery roots, capacity
 * and options are handed over at mount.
 */
using Fsp;
using JalsaLor.FileSystem;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

/// <summary>The drive's file system over a seeded demo storage, called as the WinFsp driver would call it.</summary>
public sealed class S3FileSystemTests : IDisposable
{
    /// <summary>
    /// 1 GiB is reported as the volume's total size, and free size moves with the stored bytes as
    /// the tests below show.
    /// </summary>
    private const long Capacity = 1L << 30;
    private const int Success = FileSystemBase.STATUS_SUCCESS;
    private readonly TestFolder _root = new();
    private readonly DemoObjectStorage _storage;
    private readonly JalsaLorFileSystemOptions _options = new();
    /// <summary>
    /// Cancelling this token stands for unmount; the file system receives it at mount.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    public S3FileSystemTests() => _storage = new DemoObjectStorage(_root["objects"]);

    private string CacheRoot => _root["cache"];
    private string RecoveryRoot => _root["recovery"];

    public void Dispose()
    {
        _stopping.Dispose();
        _root.Dispose();
    }

    [Fact]
    public async Task ListsFoldersAndReadsSeededFileThroughCache()
    {
        var fs = await MountAsync();

        Assert.Equal(["Документы", "Начните здесь.txt", "Пустая папка", "Фото"], List(fs, "\\"));
        Assert.Equal(["Пример.csv"], List(fs, "\\Документы"));
        var file = Open(fs, "\\Документы\\Пример.csv");
        var buffer = new byte[4096];
        // The seeded file fits the 4 KiB buffer, so one read from offset 0 returns it whole, and a
        // read at its end gives STATUS_END_OF_FILE.
        Assert.Equal(Success, fs.Read(file, buffer, 0, out var read));
        Assert.Equal(await StoredAsync("Документы/Пример.csv"), buffer[..read]);
        Assert.Equal(FileSystemBase.STATUS_END_OF_FILE, fs.Read(file, buffer, read, out _));
        fs.Close(file);
        // The read went through the local cache, which mirrors the key path under CacheRoot.
        Assert.True(File.Exists(Path.Combine(CacheRoot, "Документы", "Пример.csv")));
    }

    [Fact]
    public async Task CreatedFileIsUploadedOnCloseOverwrittenRenamedAndDeleted()
    {
        var fs = await MountAsync();
        var bytes = "Заметка на диске"u8.ToArray();

        // The new file exists on the drive at once, but its content reaches the storage only when
        // it is closed.
        Assert.Equal(Success, fs.Create("\\Документы\\Заметка.txt", false, out var created, out _));
        fs.GetVolumeInfo(out var empty);
        Assert.Equal(("Демо", (ulong)Capacity), (empty.VolumeLabel, empty.TotalSize));
        // The draft is longer than the final text, so the overwrite below must truncate rather
        // than replace only the leading bytes.
        var draft = "Первый, более длинный черновик заметки"u8.ToArray();
        Assert.Equal(Success, fs.Write(created!, draft, 0, out _, out var info));
        Assert.Equal(draft.Length, info.FileSize);
        fs.Close(created!);
        Assert.Equal(draft, await StoredAsync("Документы/Заметка.txt"));

        var file = Open(fs, "\\Документы\\Заметка.txt");
        Assert.Equal(Success, fs.Overwrite(file, out _));
        fs.Write(file, bytes, 0, out _, out _);
        fs.Close(file);
        Assert.Equal(bytes, await StoredAsync("Документы/Заметка.txt"));
        fs.GetVolumeInfo(out var written);
        // Free space was measured before any content was stored. Afterwards it has fallen by the
        // final length alone, so the longer draft left nothing behind.
        Assert.Equal(empty.FreeSize - (ulong)bytes.Length, written.FreeSize);

        file = Open(fs, "\\Документы\\Заметка.txt");
        // A file open on the drive can be renamed into another folder, and after close its content
        // sits under the new key only.
        Assert.Equal(Success, fs.Rename(file, "\\Документы\\Заметка.txt", "\\Фото\\Итог.txt", false));
        fs.Close(file);
        Assert.Null(await StoredAsync("Документы/Заметка.txt"));
        Assert.Equal(bytes, await StoredAsync("Фото/Итог.txt"));

        fs.GetVolumeInfo(out var moved);
        file = Open(fs, "\\Фото\\Итог.txt");
        Assert.Equal(Success, fs.CanDelete(file, "\\Фото\\Итог.txt"));
        // Deletion happens at Cleanup with CleanupDelete after CanDelete has approved it.
        fs.Cleanup(file, "\\Фото\\Итог.txt", FileSystemBase.CleanupDelete);
        fs.Close(file);
        Assert.Null(await StoredAsync("Фото/Итог.txt"));
        Assert.Equal(["Демонстрация.bmp"], List(fs, "\\Фото"));
        fs.GetVolumeInfo(out var deleted);
        // Deleting the file returns its bytes to free space.
        Assert.Equal(moved.FreeSize + (ulong)bytes.Length, deleted.FreeSize);
    }

    [Fact]
    public async Task FolderMovesWithItsTreeButNotIntoItself()
    {
        var fs = await MountAsync();
        Assert.Equal(Success, fs.Create("\\Архив", true, out var archive, out _));
        fs.Close(archive!);
        Assert.Equal(Success, fs.Create("\\Документы\\Вложенная", true, out var nested, out _));
        fs.Close(nested!);

        var folder = Open(fs, "\\Документы");
        // Moving a folder into its own subtree is refused with STATUS_OBJECT_NAME_INVALID before
        // anything is moved.
        Assert.Equal(FileSystemBase.STATUS_OBJECT_NAME_INVALID, fs.Rename(folder, "\\Документы", "\\Документы\\Вложенная\\Я", false));
        Assert.Equal(Success, fs.Rename(folder, "\\Документы", "\\Архив\\Документы", false));
        fs.Close(folder);

        Assert.NotNull(await StoredAsync("Архив/Документы/Пример.csv"));
        // The empty nested folder moves as its trailing-slash key, and the source folder's key is
        // gone.
        Assert.True(await _storage.ObjectExistsAsync("Архив/Документы/Вложенная/"));
        Assert.False(await _storage.ObjectExistsAsync("Документы/"));
        Assert.Equal(["Архив", "Начните здесь.txt", "Пустая папка", "Фото"], List(fs, "\\"));
        Assert.Equal(["Вложенная", "Пример.csv"], List(fs, "\\Архив\\Документы"));
    }

    [Fact]
    public async Task RefusesNonEmptyFolderDeleteTakenNamesAndTheHiddenFolder()
    {
        // The key under ".jalsalor" is written straight to the storage, bypassing the drive, so
        // the following checks show that this folder cannot be listed, opened or created through
        // the drive.
        await _storage.UploadAsync(".jalsalor/albums/catalog.json", new MemoryStream([1]));
        var fs = await MountAsync();

        Assert.DoesNotContain(".jalsalor", List(fs, "\\"));
        Assert.Equal(FileSystemBase.STATUS_OBJECT_NAME_NOT_FOUND, fs.Open("\\.jalsalor\\albums\\catalog.json", out _, out _));
        Assert.Equal(FileSystemBase.STATUS_ACCESS_DENIED, fs.Create("\\.jalsalor", true, out _, out _));
        // "фото" clashes with the seeded "Фото", so names collide regardless of letter case.
        Assert.Equal(FileSystemBase.STATUS_OBJECT_NAME_COLLISION, fs.Create("\\фото", true, out _, out _));
        // A missing parent folder is reported as path-not-found rather than being created.
        Assert.Equal(FileSystemBase.STATUS_OBJECT_PATH_NOT_FOUND, fs.Create("\\Нет\\Файл.txt", false, out _, out _));

        var folder = Open(fs, "\\Документы");
        // A non-empty folder cannot be deleted and cannot be renamed onto an existing folder, and
        // its content stays in storage.
        Assert.Equal(FileSystemBase.STATUS_DIRECTORY_NOT_EMPTY, fs.CanDelete(folder, "\\Документы"));
        Assert.Equal(FileSystemBase.STATUS_OBJECT_NAME_COLLISION, fs.Rename(folder, "\\Документы", "\\Фото", false));
        fs.Close(folder);
        Assert.NotNull(await StoredAsync("Документы/Пример.csv"));
    }

    [Fact]
    public async Task FileAddedToStorageAppearsAfterRefreshInterval()
    {
        // Listings stay cached until this interval lapses, so a file added directly to the storage
        // is invisible at first and appears after 1.6 seconds.
        _options.DirectoryRefreshInterval = TimeSpan.FromSeconds(1.5);
        var fs = await MountAsync();
        Assert.Empty(List(fs, "\\Пустая папка"));

        await _storage.UploadAsync("Пустая папка/Новое.txt", new MemoryStream([1, 2, 3]));
        Assert.Empty(List(fs, "\\Пустая папка"));
        await Task.Delay(TimeSpan.FromSeconds(1.6));
        Assert.Equal(["Новое.txt"], List(fs, "\\Пустая папка"));
    }

    [Fact]
    public async Task UploadStoppedByUnmountLeavesFileInRecoveryFolder()
    {
        var fs = await MountAsync();
        var bytes = "Несохранённый черновик"u8.ToArray();
        Assert.Equal(Success, fs.Create("\\Документы\\Черновик.txt", false, out var file, out _));
        fs.Write(file!, bytes, 0, out _, out _);

        // Cancelling before Close stops the upload. The written bytes land under RecoveryRoot at
        // the same relative path, and the storage keeps only the empty object that Create made.
        await _stopping.CancelAsync();
        fs.Close(file!);

        Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(RecoveryRoot, "Документы", "Черновик.txt")));
        Assert.Empty((await StoredAsync("Документы/Черновик.txt"))!);
    }

    private async Task<S3FileSystem> MountAsync()
    {
        // Seeding runs before each mount, and the snapshot loaded from the storage is the file
        // system's starting view.
        await DemoStorageSeed.InitializeAsync(_storage);
        var snapshot = await S3Snapshot.LoadAsync(_storage);
        return new S3FileSystem(_storage, snapshot, "Демо", CacheRoot, Capacity, _options, _stopping.Token, RecoveryRoot);
    }

    private static object Open(S3FileSystem fs, string fileName)
    {
        Assert.Equal(Success, fs.Open(fileName, out var fileNode, out _));
        return fileNode!;
    }

    private static string[] List(S3FileSystem fs, string directory)
    {
        var fileNode = Open(fs, directory);
        Assert.Equal(Success, fs.ReadDirectory(fileNode, out var entries));
        fs.Close(fileNode);
        return entries.Select(entry => entry.FileName).ToArray();
    }

    private async Task<byte[]?> StoredAsync(string key)
    {
        // Null for a missing key is kept distinct from an empty object, which the recovery test
        // relies on.
        if (!await _storage.ObjectExistsAsync(key)) return null;
        await using var content = await _storage.OpenReadAsync(key);
        using var copy = new MemoryStream();
        await content.CopyToAsync(copy);
        return copy.ToArray();
    }
}
