/*
 * Moves album sync event records between a shared object store and a local journal. PullAsync
 * pages through the store's listing under AlbumSyncCodec.Root, checks each entry's key and size,
 * and caches only the entries the journal does not yet hold for the scope. PushAsync uploads the
 * events of transactions that are applied but not yet sent, reads each one back to confirm the
 * stored bytes match, and then marks the transaction sent. Both read object bodies through
 * ReadBoundedAsync, which stops once a body passes AlbumSyncCodec.MaximumBytes. Each returns a
 * count: entries pulled or transactions sent.
 */
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Albums.Sync;

public static class AlbumSyncTransport
{
    public static async Task<int> PullAsync(IObjectStorage storage, AlbumSyncLocalStore journal,
        string scope, CancellationToken token = default)
    {
        AlbumSyncLocalStore.ValidateScope(scope);
        // Holds the keys already journaled for this scope, compared ordinally. The set grows as
        // entries are cached, so a key that is listed twice is downloaded only once.
        var known = (await journal.ReadEventsAsync(scope, token).ConfigureAwait(false))
            .Select(static item => item.Key).ToHashSet(StringComparer.Ordinal);
        // Holds every continuation token seen so far. A token that comes back again would make the
        // loop repeat pages.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        var pulled = 0;
        var listed = 0;
        do
        {
            var page = await storage.ListAsync(new ObjectListRequest(AlbumSyncCodec.Root,
                cursor, 200, true), token).ConfigureAwait(false);
            foreach (var item in page.Entries)
            {
                token.ThrowIfCancellationRequested();
                if (item.IsDirectory)
                {
                    continue;
                }
                // Counts every file entry, including ones already known. A catalog of 20001
                // records therefore fails on its last entry even when nothing on it is new.
                if (++listed > 20000)
                {
                    throw new InvalidDataException("Для большого каталога нужен снимок журнала.");
                }
                // An unparseable key aborts the whole pull rather than being skipped.
                if (!AlbumSyncCodec.TryReadKey(item.Key, out _, out _))
                {
                    throw new InvalidDataException("В каталоге есть неподдерживаемая запись.");
                }
                // The listed size must fall within 1..MaximumBytes. ReadBoundedAsync still
                // enforces the limit on the bytes actually read.
                if (item.Size <= 0 || item.Size > AlbumSyncCodec.MaximumBytes)
                {
                    throw new InvalidDataException("Неверный размер записи каталога.");
                }
                if (known.Contains(item.Key))
                {
                    continue;
                }
                await using var input = await storage.OpenReadAsync(item.Key, token).ConfigureAwait(false);
                var bytes = await ReadBoundedAsync(input, token).ConfigureAwait(false);
                // The key joins known only after caching succeeds. If caching throws, the pull
                // ends and the next pull tries that key again.
                await journal.CacheRemoteAsync(scope, item.Key, bytes, token).ConfigureAwait(false);
                known.Add(item.Key);
                pulled++;
            }
            // When HasMore is false the loop ends, even if the page carries a token.
            cursor = page.HasMore ? page.ContinuationToken : null;
            // A missing or repeated token while HasMore is true throws instead of looping forever.
            if (page.HasMore && (string.IsNullOrEmpty(cursor) || !cursors.Add(cursor)))
            {
                throw new InvalidDataException("Каталог вернул повторяющуюся страницу.");
            }
        } while (cursor != null);
        return pulled;
    }

    public static async Task<int> PushAsync(IObjectStorage storage, AlbumSyncLocalStore journal,
        string scope, CancellationToken token = default)
    {
        AlbumSyncLocalStore.ValidateScope(scope);
        var sent = 0;
        var transactions = await journal.ReadTransactionsAsync(token).ConfigureAwait(false);
        foreach (var transaction in transactions)
        {
            // Only applied, unsent transactions of this scope are handled. A transaction is pushed
            // again only if MarkSentAsync never completed for it.
            if (transaction.ScopeId != scope || !journal.IsApplied(transaction.Id) ||
                journal.IsSent(transaction.Id))
            {
                continue;
            }
            foreach (var entry in transaction.Events)
            {
                token.ThrowIfCancellationRequested();
                // Decoding the local bytes first makes an invalid record throw before anything is
                // uploaded.
                AlbumSyncCodec.Decode(entry.Key, entry.Bytes);
                // Uploads only when the key is absent. An existing object is left in place and
                // must then match byte for byte below.
                if (await storage.GetMetadataAsync(entry.Key, token).ConfigureAwait(false) == null)
                {
                    await using var content = new MemoryStream(entry.Bytes, writable: false);
                    await storage.UploadAsync(entry.Key, content,
                        new ObjectUploadOptions("application/json; charset=utf-8", null,
                            64L * 1024 * 1024, 16 * 1024 * 1024), null, token).ConfigureAwait(false);
                }
                // Reads back whatever the store now holds under the key, whether it was just
                // uploaded or was already there.
                await using var actual = await storage.OpenReadAsync(entry.Key, token).ConfigureAwait(false);
                var bytes = await ReadBoundedAsync(actual, token).ConfigureAwait(false);
                AlbumSyncCodec.Decode(entry.Key, bytes);
                if (!((ReadOnlySpan<byte>)bytes).SequenceEqual(entry.Bytes))
                {
                    throw new InvalidDataException("Не совпали отправленные данные альбома.");
                }
            }
            // Reached only after every event has been verified. An exception midway leaves the
            // transaction unsent, so the next push repeats it and the existence check avoids a
            // second upload.
            await journal.MarkSentAsync(transaction.Id, token).ConfigureAwait(false);
            sent++;
        }
        return sent;
    }

    private static async Task<byte[]> ReadBoundedAsync(Stream input, CancellationToken token)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        for (; ; )
        {
            var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) break;
            // Checked before writing. For example, if output holds MaximumBytes − 10 and read
            // returns 20, this throws and nothing more is kept.
            if (output.Length + read > AlbumSyncCodec.MaximumBytes)
            {
                throw new InvalidDataException("Запись каталога слишком велика.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        return output.ToArray();
    }
}
