/*
 * Encodes, decodes and validates album sync events stored as JSON. Each event's key carries the
 * event id and the SHA-256 of its exact bytes, so content can be checked against its name.
 * AlbumSyncLocalStore keeps the local side on disk: prepared transactions holding encoded events
 * plus the album state to apply, marker files for applied and sent steps, and a per-scope cache of
 * remote events. All its writes go through one write-once helper. RecoverAsync replays any
 * transaction without an applied marker, and ReadEventsAsync merges cached remote events with
 * those of applied transactions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Albums.Sync;

public static class AlbumSyncCodec
{
    /// <summary>
    /// Every event key starts with this prefix. The local cache names files by the part of the key
    /// after it.
    /// </summary>
    public const string Root = ".jalsalor/albums/v1/events/";
    /// <summary>
    /// Upper bound for one encoded event (256 KiB). It is checked on encode, on decode and on
    /// cached files.
    /// </summary>
    public const int MaximumBytes = 262_144;
    /// <summary>
    /// Caps both the total count of item and removal keys in one event and the length of an item
    /// name.
    /// </summary>
    public const int MaximumReferences = 512;
    private const long MaximumSequence = 9_007_199_254_740_991;

    /// <summary>
    /// Validates, serializes with the source-generated context, then builds the key as Root + id in
    /// 32 hex digits + '-' + SHA-256 of the bytes + '.json'. The returned bytes must be stored
    /// unchanged, because Decode recomputes the hash over them.
    /// </summary>
    public static (StoredAlbumSyncEvent Event, byte[] Bytes) Encode(AlbumSyncEnvelope envelope)
    {
        Validate(envelope);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, AlbumSyncJsonContext.Default.AlbumSyncEnvelope);
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Запись каталога слишком велика.");
        return (new StoredAlbumSyncEvent(Root + envelope.Id.ToString("N") + "-" + Convert.ToHexStringLower(SHA256.HashData(bytes)) + ".json", envelope), bytes);
    }

    /// <summary>
    /// The key shape, the size range 1..MaximumBytes and the digest match are checked before any
    /// parsing. Only then is the JSON parsed with depth 12, screened for repeated names, validated,
    /// and its id compared to the key's id. JsonException is rewrapped as InvalidDataException with
    /// the original as inner exception.
    /// </summary>
    public static StoredAlbumSyncEvent Decode(string key, ReadOnlyMemory<byte> bytes)
    {
        if (!TryReadKey(key, out var id, out var digest) || bytes.Length is <= 0 or > MaximumBytes
            || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes.Span)), digest, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Не совпадает контрольная сумма каталога.");
        }

        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
            // Repeated property names anywhere in the tree are refused, so one event cannot carry
            // two differing values for a field.
            RejectDuplicateProperties(document.RootElement);
            var envelope = JsonSerializer.Deserialize(document.RootElement, AlbumSyncJsonContext.Default.AlbumSyncEnvelope)
                ?? throw new JsonException("Empty envelope");
            Validate(envelope);
            if (envelope.Id != id) throw new InvalidDataException("Не совпадает идентификатор записи.");
            return new StoredAlbumSyncEvent(key, envelope);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Не удалось прочитать запись каталога.", exception);
        }
    }

    /// <summary>
    /// Accepts Root followed by exactly 102 characters: a 32-digit lowercase hex id, '-', a
    /// 64-digit lowercase hex digest, and '.json'. The id must also parse and not be Guid.Empty. On
    /// failure the outs stay empty.
    /// </summary>
    public static bool TryReadKey(string key, out Guid id, out string digest)
    {
        id = Guid.Empty;
        digest = string.Empty;
        if (!key.StartsWith(Root, StringComparison.Ordinal)) return false;
        var name = key.AsSpan(Root.Length);
        if (name.Length != 32 + 1 + 64 + ".json".Length || name[32] is not '-'
            || !name.EndsWith(".json".AsSpan(), StringComparison.Ordinal)
            || !Guid.TryParseExact(name[..32], "N", out id) || id == Guid.Empty)
        {
            return false;
        }

        // Guid.TryParseExact accepts uppercase digits, so these loops also require lowercase. This
        // keeps a single canonical key per id and digest.
        static bool IsHex(char character) => character is >= '0' and <= '9' or >= 'a' and <= 'f';
        foreach (var character in name[..32]) if (!IsHex(character)) return false;
        foreach (var character in name.Slice(33, 64)) if (!IsHex(character)) return false;
        digest = name.Slice(33, 64).ToString();
        return true;
    }

    /// <summary>
    /// Shared rules for Encode and Decode: schema version 1, non-empty ids, sequence in
    /// 1..MaximumSequence, at most 64 distinct parents, and 1 to 256 operations.
    /// </summary>
    public static void Validate(AlbumSyncEnvelope value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.SchemaVersion != 1 || value.Id == Guid.Empty || value.DeviceId == Guid.Empty || value.AlbumId == Guid.Empty
            || value.Sequence is < 1 or > MaximumSequence || value.Parents is null || value.Operations is null
            || value.Parents.Count > 64 || value.Operations.Count is 0 or > 256
            || value.Parents.Distinct(StringComparer.Ordinal).Count() != value.Parents.Count)
        {
            throw new InvalidDataException("Неподдерживаемая структура каталога.");
        }

        // Parents must themselves be well-formed event keys. Only their form is checked, not
        // whether they exist.
        if (value.Parents.Any(key => key is null || !TryReadKey(key, out _, out _)))
            throw new InvalidDataException("Некорректная ссылка на предыдущую запись.");

        // One key set spans all operations, so a media key appears at most once per event, whether
        // it is added or removed.
        var references = 0;
        var creates = 0;
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var operation in value.Operations)
        {
            if (operation is null || !Enum.IsDefined(operation.Kind)) throw new InvalidDataException("Неизвестное изменение каталога.");
            switch (operation.Kind)
            {
                // Create and Rename share one counter, so an event holds at most one of them. Each
                // needs a name of at most 256 characters and no items or keys. Create also needs
                // AlbumCreatedAt.
                case AlbumSyncOperationKind.Create or AlbumSyncOperationKind.Rename:
                    if (++creates <= 1 && ValidText(operation.Name, 256)
                        && operation.Items is null && operation.Keys is null
                        && (operation.Kind == AlbumSyncOperationKind.Rename || operation.AlbumCreatedAt is not null))
                    {
                        break;
                    }
                    throw new InvalidDataException("Некорректное название альбома.");
                case AlbumSyncOperationKind.Upsert:
                    if (operation.Items is null || operation.Items.Count == 0 || operation.Keys is not null || operation.Name is not null)
                        throw new InvalidDataException("Нет добавляемых ссылок.");
                    foreach (var item in operation.Items)
                    {
                        // Name must equal the key's last segment: key 'trips/summer/a.jpg'
                        // requires name 'a.jpg'. Size must lie in 0..MaximumSequence. An ETag, if
                        // present, is at most 256 characters with no control characters.
                        if (item is null || !ValidMediaKey(item.Key) || !ValidText(item.Name, MaximumReferences)
                            || item.Name != item.Key[(item.Key.LastIndexOf('/') + 1)..]
                            || item.Size is < 0 or > MaximumSequence
                            || item.ETag?.Length > 256 || item.ETag?.Any(char.IsControl) == true || !keys.Add(item.Key))
                        {
                            throw new InvalidDataException("Некорректная ссылка на файл.");
                        }
                        references++;
                    }
                    break;
                case AlbumSyncOperationKind.Remove:
                    if (operation.Keys is null || operation.Keys.Count == 0 || operation.Items is not null || operation.Name is not null)
                        throw new InvalidDataException("Нет удаляемых ссылок.");
                    foreach (var key in operation.Keys)
                    {
                        if (!ValidMediaKey(key) || !keys.Add(key)) throw new InvalidDataException("Некорректная удаляемая ссылка.");
                        references++;
                    }
                    break;
                // Delete must be the only operation, so any sibling operation makes Count exceed 1
                // and throws.
                case AlbumSyncOperationKind.Delete:
                    if (value.Operations.Count != 1 || operation.Name is not null || operation.Items is not null || operation.Keys is not null)
                        throw new InvalidDataException("Удаление альбома должно быть отдельной записью.");
                    break;
            }
        }
        // The total is checked after the loop. Two Upserts of 300 items each give 600 and fail,
        // even though each alone is under 512.
        if (references > MaximumReferences) throw new InvalidDataException("Слишком много ссылок в одной записи.");
    }

    private static bool ValidText(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);

    /// <summary>
    /// A media key must be relative and use only '/'. It must have no empty, '.' or '..' segment
    /// and stay outside the .jalsalor tree. ObjectEntry.IsMedia must also accept it, judged from
    /// the key and its last segment. 'a//b.jpg' fails on its empty segment and '.jalsalor/x.jpg'
    /// fails as internal.
    /// </summary>
    private static bool ValidMediaKey(string key)
    {
        if (!ValidText(key, 4096) || key[0] is '/' || key.Contains('\\') || IsInternal(key)
            || key.Split('/').Any(part => part.Length is 0 || part is "." or ".."))
        {
            return false;
        }
        static bool IsInternal(string path) => path == ".jalsalor" || path.StartsWith(".jalsalor/", StringComparison.Ordinal);
        return new ObjectEntry(key, key[(key.LastIndexOf('/') + 1)..], false, 0, null, null).IsMedia;
    }

    /// <summary>
    /// Recurses through objects and arrays, comparing names ordinally, so 'a' and 'A' count as
    /// different. Depth is bounded by the MaxDepth used when parsing.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException("Duplicate property");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
        }
    }
}

/// <summary>
/// Stores everything under &lt;data&gt;/AlbumSync/v1. The transactions folder holds {id}.json with
/// .applied and .sent markers. remote/{scope} holds cached events named by the key after Root. A
/// one-time backup of the old albums file also lives here.
/// </summary>
public sealed class AlbumSyncLocalStore
{
    private readonly string _root;
    public AlbumSyncLocalStore(string dataDirectory) => _root = Path.Combine(Path.GetFullPath(dataDirectory), "AlbumSync", "v1");

    private string Transactions => Path.Combine(_root, "transactions");

    /// <summary>
    /// Any file over 16 MiB, unreadable, named differently from its Id, or failing
    /// ValidateTransaction throws, so one bad file stops the whole read. Leftover .pending temp
    /// files do not match *.json.
    /// </summary>
    public async Task<IReadOnlyList<AlbumSyncTransaction>> ReadTransactionsAsync(CancellationToken token = default)
    {
        if (!Directory.Exists(Transactions)) return [];
        var result = new List<AlbumSyncTransaction>();
        foreach (var path in Directory.EnumerateFiles(Transactions, "*.json"))
        {
            token.ThrowIfCancellationRequested();
            if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("Повреждена локальная очередь альбомов.");
            await using var input = File.OpenRead(path);
            var item = await JsonSerializer.DeserializeAsync(input, AlbumSyncJsonContext.Default.AlbumSyncTransaction, token).ConfigureAwait(false)
                ?? throw new InvalidDataException("Не прочитана локальная очередь альбомов.");
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var id) || id != item.Id)
                throw new InvalidDataException("Неверная локальная транзакция альбомов.");
            ValidateTransaction(item);
            result.Add(item);
        }
        // Sorted by Revision, with ties broken by the ordinal hex id, to give a stable replay
        // order.
        return result.OrderBy(item => item.Revision).ThenBy(item => item.Id.ToString("N"), StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Validates, then writes the transaction once. Preparing again with identical bytes does
    /// nothing, while different bytes under the same Id throw.
    /// </summary>
    public Task PrepareAsync(AlbumSyncTransaction transaction, CancellationToken token = default)
    {
        ValidateTransaction(transaction);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(transaction, AlbumSyncJsonContext.Default.AlbumSyncTransaction);
        if (bytes.Length > 16 * 1024 * 1024) throw new InvalidDataException("Транзакция альбома слишком велика.");
        return WriteImmutableAsync(TransactionPath(transaction.Id, ".json"), bytes, token);
    }

    /// <summary>
    /// A marker's existence alone records progress. Its content is a fixed word, so marking twice
    /// passes the write-once check.
    /// </summary>
    public bool IsApplied(Guid transactionId) => File.Exists(TransactionPath(transactionId, ".applied"));
    public bool IsSent(Guid transactionId) => File.Exists(TransactionPath(transactionId, ".sent"));
    public Task MarkAppliedAsync(Guid transactionId, CancellationToken token = default) =>
        WriteImmutableAsync(TransactionPath(transactionId, ".applied"), "applied"u8.ToArray(), token);
    public Task MarkSentAsync(Guid transactionId, CancellationToken token = default) =>
        WriteImmutableAsync(TransactionPath(transactionId, ".sent"), "sent"u8.ToArray(), token);

    private string TransactionPath(Guid id, string extension)
    {
        if (id == Guid.Empty) throw new ArgumentException("Пустой идентификатор транзакции.", nameof(id));
        return Path.Combine(Transactions, id.ToString("N") + extension);
    }

    /// <summary>
    /// Replays in revision order. A DesiredAlbum is saved, a null one deletes the album, and then
    /// the marker is written. A crash before marking repeats that save or delete on the next run.
    /// </summary>
    public async Task RecoverAsync(IAlbumRepository local, CancellationToken token = default)
    {
        var transactions = await ReadTransactionsAsync(token).ConfigureAwait(false);
        foreach (var transaction in transactions)
        {
            if (IsApplied(transaction.Id)) continue;
            if (transaction.DesiredAlbum is { } album) await local.SaveAsync(album, token).ConfigureAwait(false);
            else await local.DeleteAsync(transaction.AlbumId, token).ConfigureAwait(false);
            await MarkAppliedAsync(transaction.Id, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Results are keyed by event key, so an event that is both cached and in a transaction appears
    /// once. Every event is decoded and fully checked again. No ordering is applied to the result.
    /// </summary>
    public async Task<IReadOnlyList<StoredAlbumSyncEvent>> ReadEventsAsync(string scope, CancellationToken token = default)
    {
        ValidateScope(scope);
        var result = new Dictionary<string, StoredAlbumSyncEvent>(StringComparer.Ordinal);
        var remote = Path.Combine(_root, "remote", scope);
        if (Directory.Exists(remote))
        {
            foreach (var path in Directory.EnumerateFiles(remote, "*.json"))
            {
                token.ThrowIfCancellationRequested();
                if (new FileInfo(path).Length > AlbumSyncCodec.MaximumBytes) throw new InvalidDataException("Повреждён кэш альбомов.");
                // The file name is turned back into a full key, so a cached file whose name is not
                // a valid key makes Decode throw.
                var key = AlbumSyncCodec.Root + Path.GetFileName(path);
                result[key] = AlbumSyncCodec.Decode(key, await File.ReadAllBytesAsync(path, token).ConfigureAwait(false));
            }
        }
        // Only transactions already applied locally contribute, so events of prepared but
        // unapplied transactions stay hidden.
        foreach (var transaction in (await ReadTransactionsAsync(token).ConfigureAwait(false)).Where(item => item.ScopeId == scope && IsApplied(item.Id)))
            foreach (var encoded in transaction.Events)
                result[encoded.Key] = AlbumSyncCodec.Decode(encoded.Key, encoded.Bytes);
        return result.Values.ToArray();
    }

    /// <summary>
    /// Decode runs only to verify the key and bytes, and its result is dropped. It also rejects
    /// keys not starting with Root, which the slice below relies on.
    /// </summary>
    public Task CacheRemoteAsync(string scope, string key, byte[] bytes, CancellationToken token = default)
    {
        ValidateScope(scope);
        AlbumSyncCodec.Decode(key, bytes);
        return WriteImmutableAsync(Path.Combine(_root, "remote", scope, key[AlbumSyncCodec.Root.Length..]), bytes, token);
    }

    /// <summary>
    /// Copies the albums file once. Later calls return as soon as the backup exists, and nothing
    /// happens when the source is missing.
    /// </summary>
    public void BackupLegacyOnce(string albumsPath)
    {
        var backup = Path.Combine(_root, "albums-before-sync-v1.json");
        if (!File.Exists(albumsPath) || File.Exists(backup)) return;
        Directory.CreateDirectory(_root);
        File.Copy(albumsPath, backup, overwrite: false);
    }

    /// <summary>
    /// Accepts only 64 lowercase hex characters, the form Identify returns. A scope used as a
    /// directory name therefore contains no separators or dots.
    /// </summary>
    public static void ValidateScope(string scope)
    {
        if (scope is null || scope.Length != 64 || scope.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new InvalidDataException("Неверная привязка хранилища.");
    }

    /// <summary>
    /// Every event is decoded and must target AlbumId. A Delete must appear exactly when
    /// DesiredAlbum is null. A desired album alongside a Delete throws, and so does a null album
    /// with no Delete.
    /// </summary>
    private static void ValidateTransaction(AlbumSyncTransaction value)
    {
        ValidateScope(value.ScopeId);
        if (value.Id == Guid.Empty || value.AlbumId == Guid.Empty || value.Revision < 1 || value.Events is not { Count: > 0 and <= 128 }
            || value.DesiredAlbum is { } desired && (desired.Id != value.AlbumId || desired.StorageScopeId != value.ScopeId || desired.Items is null || string.IsNullOrWhiteSpace(desired.Name)))
            throw new InvalidDataException("Неверная локальная транзакция альбомов.");
        var hasDelete = false;
        foreach (var item in value.Events)
        {
            var decoded = AlbumSyncCodec.Decode(item.Key, item.Bytes).Envelope;
            if (decoded.AlbumId != value.AlbumId) throw new InvalidDataException("Не совпадает альбом в локальной очереди.");
            hasDelete |= decoded.Operations.Any(operation => operation.Kind == AlbumSyncOperationKind.Delete);
        }
        if (hasDelete != (value.DesiredAlbum is null))
            throw new InvalidDataException("Не совпадает действие локальной очереди.");
    }

    /// <summary>
    /// If the target exists, identical bytes return quietly and different bytes throw. Otherwise
    /// the bytes go to a uniquely named .pending file opened with CreateNew, flushed to the device,
    /// and moved into place, so the target only appears with full content.
    /// </summary>
    private static async Task WriteImmutableAsync(string path, byte[] bytes, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
        {
            var existing = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
            if (!bytes.AsSpan().SequenceEqual(existing)) throw new InvalidDataException("Неизменяемая запись уже существует с другим содержимым.");
            return;
        }

        var temp = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, useAsync: true))
            {
                await output.WriteAsync(bytes, token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }
            // Cancellation after flushing still stops before the move, leaving the target absent.
            token.ThrowIfCancellationRequested();
            // File.Move does not overwrite, so a concurrent writer that got there first makes it
            // throw. The temp file is then removed by the finally block.
            File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
