using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Media;

/// <summary>Чтение объекта хранилища по смещению через запросы диапазонов; хранилище открывается при первом чтении.</summary>
public sealed class RemoteRandomAccessReader(
    Func<CancellationToken, Task<IObjectStorage>> openStorage,
    string key,
    long size,
    bool leaveOpen) : IAsyncDisposable
{
    private IObjectStorage? _storage;

    /// <summary>Размер объекта в байтах.</summary>
    public long Size { get; } = size;

    /// <summary>Читает не больше буфера с указанного смещения; за концом объекта возвращает 0.</summary>
    public async ValueTask<int> ReadAtAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // Clamps to the bytes left in the object. Size 100, offset 90, buffer 64 gives 10; an
        // offset at or past Size gives 0 without a request.
        var length = (int)Math.Min(buffer.Length, Math.Max(0, Size - offset));
        if (length == 0) return 0;
        // Storage is opened on the first non-empty read and reused for later ones.
        _storage ??= await openStorage(cancellationToken).ConfigureAwait(false);
        await using var range = await _storage.OpenReadRangeAsync(key, offset, length, cancellationToken).ConfigureAwait(false);
        var total = 0;
        int read;
        // The range stream can return fewer bytes per call, so reading repeats. If the stream ends
        // early, total can be less than length.
        while (total < length && (read = await range.ReadAsync(buffer[total..length], cancellationToken).ConfigureAwait(false)) > 0)
            total += read;
        return total;
    }

    /// <summary>Закрывает открытое читателем хранилище, если его не просили оставить открытым.</summary>
    public async ValueTask DisposeAsync()
    {
        // With leaveOpen the caller owns the storage, so only the reference is dropped.
        if (_storage is not null && !leaveOpen) await _storage.DisposeAsync().ConfigureAwait(false);
        _storage = null;
    }
}
