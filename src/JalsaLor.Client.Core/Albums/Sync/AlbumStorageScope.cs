/*
 * Derives a fixed-length lowercase hex SHA-256 identifier for a storage location from the
 * connection kind, its normalized HTTPS endpoint, bucket, prefix and optional account id. Equal
 * locations get equal scopes. No connection secret enters the hash.
 */
using System.Security.Cryptography;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;
using System.Text;

namespace JalsaLor.Client.Core.Albums.Sync;

/// <summary>Порождает осмысленную, но не включающую секреты область. Совпадают доступ и имя, а не хэш ключа.</summary>
public static class AlbumStorageScope
{
    public static string Identify(StorageConnection connection, string? managedAccountId = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Only absolute HTTPS endpoints with no user info, query or fragment are accepted.
        // Anything else throws before hashing.
        if (!Uri.TryCreate(connection.Endpoint.Trim(), UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.UserInfo.Length > 0
            || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0)
        {
            throw new ArgumentException("Некорректный адрес хранилища.", nameof(connection));
        }

        if (connection.Kind == StorageConnectionKind.JalmeTorCloud && string.IsNullOrWhiteSpace(managedAccountId))
        {
            throw new ArgumentException("Для облачного каталога нужен подтверждённый аккаунт.", nameof(managedAccountId));
        }

        var authority = endpoint.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        var path = endpoint.AbsolutePath.TrimEnd('/');
        // Two equivalent hosts on the default port with no path are folded into one authority, so
        // either spelling yields the same scope.
        var yandex = endpoint.IsDefaultPort && path.Length == 0
            && endpoint.Host is "storage.yandexcloud.net" or "s3.yandexcloud.net";
        if (yandex)
        {
            authority = "https://s3.yandexcloud.net";
        }
        var prefix = RemotePath.NormalizeDirectory(connection.Prefix);
        string[] parts = ["jalsalor-albums-v1", connection.Kind.ToString(), authority + path, connection.Bucket.Trim(),
            prefix, managedAccountId?.Trim() ?? string.Empty];
        // Fields are joined by newlines after a version tag. A null account id adds an empty last
        // field, so the hashed text then ends in a bare newline.
        var material = string.Join('\n', parts);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}
