/*
 * Loads and saves DesktopSettings as indented JSON at the single file path given at construction.
 */
using System.IO;
using System.Text.Json;
using JalsaLor.Desktop.ViewModels;

namespace JalsaLor.Desktop.Services;

public sealed class JsonDesktopSettingsStore : IDesktopSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private string _filePath;

    public JsonDesktopSettingsStore(string filePath) => _filePath = filePath;

    public async Task<DesktopSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file, or a file holding JSON null, yields default settings. Malformed JSON
        // throws from the deserializer.
        if (!File.Exists(_filePath))
            return new DesktopSettings();

        await using var stream = File.OpenRead(_filePath);
        var value = await JsonSerializer.DeserializeAsync<DesktopSettings>(stream, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return value ?? new DesktopSettings();
    }

    public async Task SaveAsync(DesktopSettings settings, CancellationToken cancellationToken = default)
    {
        // The parent folder is created first. File.Create then replaces any earlier content of the
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken).ConfigureAwait(false);
    }
}
