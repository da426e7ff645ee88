/*
 * Builds minimal MP4 files in memory from boxes (a 32-bit big-endian size, a four-letter type and
 * a body). It checks that Mp4Orientation.ReadAsync derives rotation from the video track's tkhd
 * matrix. The reader is either a delegate over a byte array or a RemoteRandomAccessReader over a
 * demo object storage, whose storage factory must be invoked just once for all reads. A file
 * without moov yields null.
 */
using System.Buffers.Binary;
using System.Text;
using JalsaLor.Client.Core.Media;
using JalsaLor.Domain.Storage;
using JalsaLor.Infrastructure.Demo;

namespace JalsaLor.Tests;

public sealed class Mp4OrientationTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task TrackMatrixOfTheVideoTrackGivesItsRotation()
    {
        // Звуковая дорожка без размеров идёт первой, moov — после большого mdat.
        var file = Concat(Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0")), Box("mdat", new byte[4096]),
            Box("moov", Box("mvhd", new byte[100]), Box("trak", TrackHeader(1, 0, 0, 0)), Box("trak", TrackHeader(0, 1, 1920, 1080))));

        // The first trak has zero width and height, so it is not taken as the video. The second
        // has cosine 0 and sine 1, giving a=0, b=1, c=-1, d=0 and hence 90 degrees.
        Assert.Equal(new VideoOrientation(90), await Mp4Orientation.ReadAsync(file.Length, ReaderOver(file), CancellationToken.None));

        var storage = new DemoObjectStorage(_folder.Path);
        await storage.UploadAsync("Videos/rotated.mp4", new MemoryStream(file));
        var opened = 0;
        // The factory counts how often the reader asks for a storage, and the assertion below
        // expects one open across all reads.
        await using var reader = new RemoteRandomAccessReader(_ => { opened++; return Task.FromResult<IObjectStorage>(storage); },
            "Videos/rotated.mp4", file.Length, false);
        Assert.Equal(90, (await Mp4Orientation.ReadAsync(reader.Size, reader.ReadAtAsync, CancellationToken.None))?.RotationDegrees);
        Assert.Equal(1, opened);
    }

    [Fact]
    public async Task FileWithoutMoovHasNoRotation()
    {
        var file = Concat(Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\0\0")), Box("mdat", new byte[64]));

        Assert.Null(await Mp4Orientation.ReadAsync(file.Length, ReaderOver(file), CancellationToken.None));
    }

    private static RandomAccessReader ReaderOver(byte[] file) => (offset, buffer, _) =>
    {
        // A read at or past the end returns 0 bytes, and a tail shorter than the buffer returns a
        // partial count.
        var count = (int)Math.Clamp(file.Length - offset, 0, buffer.Length);
        file.AsMemory((int)offset, count).CopyTo(buffer);
        return ValueTask.FromResult(count);
    };

    /// <summary>tkhd версии 0 с матрицей поворота (a, b, c, d в 16.16) и размерами кадра.</summary>
    private static byte[] TrackHeader(int cosine, int sine, int width, int height)
    {
        // The body has 4 bytes of version and flags, then 20 and 16 bytes, then 36 bytes of matrix
        // and 8 bytes of width and height, so the matrix starts at offset 40. The 11 values
        // written fill 44 bytes and end at 84, the body length.
        var body = new byte[4 + 20 + 16 + 36 + 8];
        // In 16.16 fixed point the cosine goes to a and d, the sine to b and its negation to c,
        // and the last matrix value is 1.0 in 2.30 (1 << 30). Width and height follow, also in
        // 16.16: 1920 becomes 1920 << 16.
        int[] matrix = [cosine << 16, sine << 16, 0, -sine << 16, cosine << 16, 0, 0, 0, 1 << 30, width << 16, height << 16];
        for (var index = 0; index < matrix.Length; index++)
            BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(40 + index * 4), matrix[index]);
        return Box("tkhd", body);
    }

    private static byte[] Box(string type, params byte[][] content)
    {
        var body = Concat(content);
        var box = new byte[8 + body.Length];
        // The size field counts the 8-byte header too, so a box with an empty body has size 8.
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        body.CopyTo(box, 8);
        return box;
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();
}
