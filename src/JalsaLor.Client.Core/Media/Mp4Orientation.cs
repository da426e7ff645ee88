/*
 * Finds a video's display rotation by walking the MP4 box tree through a caller-supplied
 * random-access reader, reading box headers and only the track-header bytes it needs. ReadAsync
 * descends moov → trak → tkhd. BoxesAsync yields the payload range of each child box of the wanted
 * type, and ReadExactlyAsync keeps reading until a buffer is full or the reader returns nothing.
 * The first track with nonzero width and height decides the result.
 */
using System.Buffers.Binary;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Media;

/// <summary>Поворот видео при показе, по часовой стрелке.</summary>
public sealed record VideoOrientation(int RotationDegrees);

/// <summary>Читает поворот видео из матрицы заголовка дорожки MP4 (moov → trak → tkhd), не скачивая файл целиком.</summary>
public static class Mp4Orientation
{
    /// <summary>Поворот первой дорожки с изображением или <see langword="null"/>, если его нет в файле.</summary>
    public static async Task<VideoOrientation?> ReadAsync(long length, RandomAccessReader readAt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(readAt);
        await foreach (var moov in BoxesAsync(readAt, 0, length, "moov", cancellationToken).ConfigureAwait(false))
        {
            await foreach (var trak in BoxesAsync(readAt, moov.Start, moov.End, "trak", cancellationToken).ConfigureAwait(false))
            {
                await foreach (var tkhd in BoxesAsync(readAt, trak.Start, trak.End, "tkhd", cancellationToken).ConfigureAwait(false))
                {
                    // Версия 0: 4+4+4+4+4 байта времени и номера дорожки, версия 1: 8+8+4+4+8; затем 16 байтов до матрицы.
                    var header = new byte[1];
                    // The first payload byte of tkhd is its version.
                    if (!await ReadExactlyAsync(readAt, tkhd.Start, header, cancellationToken).ConfigureAwait(false)) return null;
                    var matrix = new byte[36 + 8];
                    // Skips 4 bytes of version and flags, then 20 bytes for version 0 or 32 for
                    // version 1, then 16 more. The matrix is nine 32-bit values, followed by width
                    // and height, hence 36 + 8 bytes.
                    var at = tkhd.Start + 4 + (header[0] == 1 ? 32 : 20) + 16;
                    if (at + matrix.Length > tkhd.End
                        || !await ReadExactlyAsync(readAt, at, matrix, cancellationToken).ConfigureAwait(false)) return null;
                    // Index 0–8 reads a matrix entry, 9 the width and 10 the height, each as
                    // big-endian 32-bit.
                    int Fixed(int index) => BinaryPrimitives.ReadInt32BigEndian(matrix.AsSpan(index * 4));
                    if (Fixed(9) == 0 || Fixed(10) == 0) continue; // звук: нет ширины и высоты
                    // Uses matrix entries a and b. For a = 0 and b = 0x10000, atan2 gives 90°. For
                    // b = -0x10000 it gives -90°, which the next line turns into 270.
                    var degrees = (int)Math.Round(Math.Atan2(Fixed(1), Fixed(0)) * 180 / Math.PI);
                    return new VideoOrientation((degrees + 360) % 360);
                }
            }
        }
        return null;
    }

    private static async IAsyncEnumerable<(long Start, long End)> BoxesAsync(RandomAccessReader readAt, long start, long end,
        string type, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var header = new byte[16];
        // Each box needs at least 8 bytes: a 32-bit size and a 4-character type.
        while (start + 8 <= end && await ReadExactlyAsync(readAt, start, header.AsMemory(0, 8), cancellationToken).ConfigureAwait(false))
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var headerSize = 8;
            // Size 1 means a 64-bit size follows the type, and the header grows to 16 bytes.
            if (size == 1)
            {
                if (!await ReadExactlyAsync(readAt, start + 8, header.AsMemory(8, 8), cancellationToken).ConfigureAwait(false)) yield break;
                size = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(8));
                headerSize = 16;
            }
            else if (size == 0)
            {
                // Size 0 means the box runs to the end of the enclosing range.
                size = end - start;
            }
            // A size smaller than its header or past the range ends the scan of this level.
            if (size < headerSize || start + size > end) yield break;
            if (System.Text.Encoding.ASCII.GetString(header, 4, 4) == type) yield return (start + headerSize, start + size);
            start += size;
        }
    }

    private static async Task<bool> ReadExactlyAsync(RandomAccessReader readAt, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        for (var done = 0; done < buffer.Length;)
        {
            var read = await readAt(offset + done, buffer[done..], cancellationToken).ConfigureAwait(false);
            // A reader returning 0 or less counts as end of data, so the caller returns null or
            // stops scanning.
            if (read <= 0) return false;
            done += read;
        }
        return true;
    }
}
