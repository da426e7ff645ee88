/*
 * Seeds a demo object storage with a welcome text, a sample CSV, a generated bitmap and an empty
 * folder. Each file goes through AddAsync, which uploads only absent keys, so a rerun fills in
 * what is missing and leaves existing or user-edited objects alone. CreateSampleBitmap builds the
 * picture in memory as an uncompressed 24-bit BMP.
 */
using System.Text;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Infrastructure.Demo;

/// <summary>Creates small user-visible sample objects for the first demo run.</summary>
public static class DemoStorageSeed
{
    public static async Task InitializeAsync(IObjectStorage storage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        await AddAsync(storage, "Начните здесь.txt", Encoding.UTF8.GetBytes(
            "Добро пожаловать в автономный демо-режим JalsaLor!\n\n" +
            "Это локальное учебное хранилище. Beget, интернет и ключи S3 не нужны.\n" +
            "Попробуйте загрузить файл, создать папку, скопировать или переименовать объект,\n" +
            "скачать результат, открыть фотографию и добавить её в альбом.\n" +
            $"Изменения сохраняются между запусками демо. Рабочие облака не затрагиваются.\n" +
            "\n" +
            $"Демо проверяет интерфейс и файловые операции. Совместимость конкретного S3,\n" +
            $"сетевые сбои и ограничения провайдера проверяются отдельно."),
            "text/plain; charset=utf-8",
            cancellationToken).ConfigureAwait(false);
        await AddAsync(storage, "Документы/Пример.csv", Encoding.UTF8.GetBytes(
            "Название;Количество;Примечание\r\nФотографии;12;Пример данных\r\nДокументы;3;Кириллица и пробелы работают\r\n"),
            "text/csv; charset=utf-8",
            cancellationToken).ConfigureAwait(false);
        await AddAsync(storage, "Фото/Демонстрация.bmp", CreateSampleBitmap(), "image/bmp", cancellationToken).ConfigureAwait(false);
        // The folder is checked by its key with a trailing slash but created by its name without
        // it.
        if (!await storage.ObjectExistsAsync("Пустая папка/", cancellationToken).ConfigureAwait(false))
        {
            await storage.CreateDirectoryAsync("Пустая папка", cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task AddAsync(
        IObjectStorage storage,
        string key,
        byte[] bytes,
        string contentType,
        CancellationToken cancellationToken)
    {
        if (await storage.ObjectExistsAsync(key, cancellationToken).ConfigureAwait(false)) return;
        await using var content = new MemoryStream(bytes, writable: false);
        await storage.UploadAsync(
            key,
            content,
            new ObjectUploadOptions(contentType, null, 64 * 1024 * 1024, 16 * 1024 * 1024),
            null,
            cancellationToken).ConfigureAwait(false);
    }

    private static byte[] CreateSampleBitmap()
    {
        const int width = 640;
        const int height = 360;
        // Each row is 640 × 3 = 1920 bytes, already a multiple of 4, so the BMP rows need no
        // padding bytes.
        var rowSize = width * 3;
        var pixelBytes = rowSize * height;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        // The 54-byte header is the 14-byte file header plus a 40-byte info header. For 640 × 360,
        // the pixel data is 1920 × 360 = 691200 bytes, so the file size field is 691254.
        writer.Write((ushort)0x4D42); writer.Write(54 + pixelBytes); writer.Write(0); writer.Write(54);
        writer.Write(40); writer.Write(width); writer.Write(height); writer.Write((ushort)1);
        writer.Write((ushort)24); writer.Write(0); writer.Write(pixelBytes); writer.Write(2835);
        writer.Write(2835); writer.Write(0); writer.Write(0);
        for (var y = 0; y < height; y++)
        {
            // With a positive height, BMP stores rows bottom-up, so file row y = 0 holds picture
            // row sourceY = 359, and the drawing math stays top-down.
            var sourceY = height - y - 1;
            for (var x = 0; x < width; x++)
            {
                var horizon = sourceY > 170 + Math.Sin(x / 85.0) * 50;
                var hill = sourceY > 270 + Math.Sin(x / 110.0) * 28;
                // The sun is a disc of radius 36 centred at (470, 90). The ternaries below give it
                // priority over the hills, then the lower band, then a sky gradient that brightens
                // downward; for example, at sourceY 0 the sky is (38, 71, 103).
                var sun = (x - 470) * (x - 470) + (sourceY - 90) * (sourceY - 90) < 36 * 36;
                var r = sun ? 225 : hill ? 40 : horizon ? 72 : 38 + sourceY / 5;
                var g = sun ? 244 : hill ? 63 : horizon ? 106 : 71 + sourceY / 4;
                var b = sun ? 154 : hill ? 56 : horizon ? 100 : 103 + sourceY / 5;
                // Pixels are written blue, green, red, the byte order 24-bit BMP uses.
                writer.Write((byte)b); writer.Write((byte)g); writer.Write((byte)r);
            }
        }
        return stream.ToArray();
    }
}
