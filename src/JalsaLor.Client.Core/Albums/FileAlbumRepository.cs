/*
 * Keeps the album list in one JSON file and lets only one read or write run at a time through a
 * single-slot semaphore. Each change reads the whole file, applies a delegate to the in-memory
 * list and writes only when the delegate returns true. The new list is written to a ".pending"
 * file first, which then replaces the original. Bulk reference removals first copy the current
 * file to a ".before-cleanup.bak" backup. Reads reject malformed entries and fill missing conflict
 * lists in memory only.
 */
using System.Text.Json;

namespace JalsaLor.Client.Core.Albums;

/// <summary>
/// Репозиторий альбомов, хранящий JSON-файл с безопасной заменой содержимого.
/// </summary>
public sealed class FileAlbumRepository : IAlbumRepository, IDisposable
{
    private string _path;
    /// <summary>
    /// ReadAsync does not take this gate, so every caller must already hold it; otherwise a read
    /// could see a half-replaced file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Инициализирует репозиторий указанного расположения.
    /// </summary>
    public FileAlbumRepository(string path) => _path = path;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<MediaAlbum>> ListAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ReadAsync(cancellationToken).ConfigureAwait(false); }
        finally { _ = _gate.Release(); }
    }

    /// <inheritdoc/>
    public async Task SaveAsync(MediaAlbum album, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(album);
        ArgumentException.ThrowIfNullOrWhiteSpace(album.Name);

        await MutateAsync(albums =>
        {
            var index = albums.FindIndex(item => item.Id == album.Id);
            // Name " Trip " is stored as "Trip". Items that share a (ConnectionId, Key) pair keep
            // only their first occurrence.
            var normalized = album with
            {
                Name = album.Name.Trim(),
                Items = [.. album.Items.DistinctBy(item => (item.ConnectionId, item.Key))]
            };

            if (index < 0)
            {
                albums.Add(normalized);
            }
            else
            {
                albums[index] = normalized;
            }

            // Saving always rewrites the file, even when the stored album was already identical.
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task DeleteAsync(Guid albumId, CancellationToken cancellationToken = default)
        => MutateAsync(albums => albums.RemoveAll(album => album.Id == albumId) > 0, cancellationToken);

    /// <inheritdoc/>
    public async Task<int> RemoveObjectReferencesAsync(
        Guid connectionId,
        string key,
        bool directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // With directory set, "photos/2020" and "photos/2020/" both become "photos/2020/", so
        // "photos/20201/x" is not matched. A key made only of slashes collapses to "/" and is
        // rejected below.
        var prefix = directory ? key.TrimEnd('/') + "/" : key;
        if (directory && prefix == "/")
        {
            throw new ArgumentException("Нельзя очистить ссылки корня хранилища.", nameof(key));
        }

        var removed = 0;
        await MutateAsync(albums =>
        {
            for (var index = 0; index < albums.Count; index++)
            {
                var album = albums[index];
                // An item is kept if it belongs to another connection or its key does not match.
                var items = album.Items.Where(item => item.ConnectionId != connectionId || !(directory
                    ? item.Key.StartsWith(prefix, StringComparison.Ordinal)
                    : item.Key == key)).ToArray();

                if (items.Length == album.Items.Count)
                {
                    continue;
                }

                // The count is summed over all albums and is read after MutateAsync returns.
                removed += album.Items.Count - items.Length;
                albums[index] = album with { Items = items };
            }

            // Returning false skips both the write and the backup.
            return removed > 0;
        }, cancellationToken, createBackup: true).ConfigureAwait(false);

        return removed;
    }

    /// <inheritdoc/>
    public async Task<AlbumCleanupPlan> RemoveMissingConnectionsAsync(
        IReadOnlySet<Guid> connectionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);

        // In-lock list is the same list passed to the mutation — the return value must be derived from
        // inside the mutation, not from an earlier ReadAsync, to avoid acting on stale data.
        var retainedIds = connectionIds.ToHashSet();
        // Set inside the delegate, which runs on the freshly read list. It is non-null whenever
        // MutateAsync returns normally, because the delegate always runs unless the read throws
        // first.
        AlbumCleanupPlan? result = null;

        await MutateAsync(albums =>
        {
            result = AlbumLinks.PlanMissingConnectionCleanup(albums, retainedIds);
            // Nothing to remove, so the file and the backup are left untouched.
            if (result.RemovedReferences == 0)
            {
                return false;
            }

            albums.Clear();
            albums.AddRange(result.Albums);
            return true;
        }, cancellationToken, createBackup: true).ConfigureAwait(false);

        return result!;
    }

    private async Task<List<MediaAlbum>> ReadAsync(CancellationToken token)
    {
        // A missing file counts as no albums, so the first save creates it.
        if (!File.Exists(_path))
        {
            return [];
        }

        await using var stream = File.OpenRead(_path);
        var loaded = await JsonSerializer.DeserializeAsync(
            stream,
            AlbumJsonContext.Default.ListMediaAlbum,
            token).ConfigureAwait(false) ?? [];

        // One bad entry rejects the whole file. Every later mutation then throws before writing,
        // so the stored file is never overwritten from a partial list.
        if (loaded.Any(album => album is null
            || string.IsNullOrWhiteSpace(album.Name)
            || album.Items is null
            || album.Items.Any(item => item is null || string.IsNullOrEmpty(item.Key) || string.IsNullOrEmpty(item.Name) || item.Size < 0)))
        {
            throw new JsonException("Метаданные альбомов содержат недопустимые записи.");
        }

        // Альбомы из более старых сборок могли не содержать список конфликтов.
        // Нормализация не требует записи существующего файла.
        for (var index = 0; index < loaded.Count; index++)
        {
            if (loaded[index].ConflictingNames is null)
            {
                loaded[index] = loaded[index] with { ConflictingNames = [] };
            }
        }

        return loaded;
    }

    private async Task MutateAsync(Func<List<MediaAlbum>, bool> mutation, CancellationToken token, bool createBackup = false)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        // The name is fixed per repository. It is safe only because the gate serializes writers
        // within this instance.
        var temporaryPath = _path + ".pending";
        try
        {
            var albums = await ReadAsync(token).ConfigureAwait(false);
            if (!mutation(albums))
            {
                return;
            }

            // The target directory may not exist before the first save.
            _ = Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);

            var options = new FileStreamOptions
            {
                Access = FileAccess.Write,
                Mode = FileMode.Create,
                Share = FileShare.None,
                BufferSize = 16384,
                Options = FileOptions.Asynchronous
            };
            await using (var output = new FileStream(temporaryPath, options))
            {
                await JsonSerializer.SerializeAsync(
                    output,
                    albums,
                    AlbumJsonContext.Default.ListMediaAlbum,
                    token).ConfigureAwait(false);
            }

            // A cancellation after the temporary file is written still leaves the original
            // untouched. The finally block then deletes the leftover ".pending" file.
            token.ThrowIfCancellationRequested();
            // The backup is overwritten on every cleanup, so it holds only the state before the
            // most recent one.
            if (createBackup && File.Exists(_path))
            {
                // Резервная копия перед массовым удалением ссылок.
                File.Copy(_path, _path + ".before-cleanup.bak", true);
            }

            // The move with overwrite swaps in the new content in one step, instead of truncating
            // the original file and rewriting it.
            File.Move(temporaryPath, _path, true);
        }
        finally
        {
            // Failures to delete the temporary file are ignored so the gate is always released.
            // Otherwise every later call would wait forever.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                _ = _gate.Release();
            }
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // After disposal, any further call fails when it tries to wait on the disposed semaphore.
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}
