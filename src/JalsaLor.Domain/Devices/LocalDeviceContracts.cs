/*
 * Defines the data exchanged with a local device (its announcement, pairing request and response,
 * and paged file listings) plus a helper that turns a device path into a slash-separated relative
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalsaLor.Domain.Devices;

public sealed record LocalDeviceAnnouncement(
    Guid DeviceId,
    string DeviceName,
    string Platform,
    string ApiBaseUrl,
    int ProtocolVersion,
    LocalDeviceCapabilities Capabilities,
    string CertificateFingerprint);

public sealed record DevicePairRequest(Guid ClientId, string ClientName, string ClientPublicKey, string OneTimeCode);

public sealed record DevicePairResponse(
    Guid DeviceId,
    string DeviceName,
    string AccessToken,
    string DevicePublicKey,
    string CertificateFingerprint);

public sealed record LocalDeviceFile(
    string Path,
    string Name,
    bool IsDirectory,
    long Size,
    DateTimeOffset? LastModified,
    string? ContentType);

public sealed record LocalDeviceFilePage(IReadOnlyList<LocalDeviceFile> Entries, string? ContinuationToken);

public static class LocalDevicePath
{
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var normalized = path.Replace('\\', '/');
        // Backslashes become slashes and empty segments are dropped, so leading, trailing and
        // doubled separators vanish: "\docs//a\" yields segments docs and a, joined as "docs/a".
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Rejecting dot segments keeps a normalized path from pointing above the device root.
        if (segments.Any(segment => segment is "." or ".."))
            throw new ArgumentException("Путь устройства не должен содержать . или ..", nameof(path));
        // The invalid-character set comes from the host OS, so what gets rejected varies by
        // platform.
        if (segments.Any(segment => segment.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0))
            throw new ArgumentException("Путь устройства содержит недопустимые символы.", nameof(path));

        return string.Join('/', segments);
    }
}
