/*
 * Stores connection keys on disk as JSON encrypted with Windows DPAPI under the current user, so
 * only the same Windows account can decrypt them. Each credential id maps to one .secret file in
 * the store folder. Saving overwrites that file, and reading an id that has no file gives null.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using JalsaLor.Domain.Connections;

namespace JalsaLor.Infrastructure.Security;

/// <summary>Connection keys protected by Windows DPAPI for the current user, one file per credential id.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore(string directory) : ISecretStore
{
    private readonly string _directory = Path.GetFullPath(directory);

    public async Task SaveAsync(string credentialId, StorageCredentials credentials, CancellationToken cancellationToken = default)
    {
        // The constructor only resolves the path, so the folder is created on the first save.
        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(credentials), null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(PathOf(credentialId), protectedBytes, cancellationToken).ConfigureAwait(false);
    }

    public async Task<StorageCredentials?> GetAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        var path = PathOf(credentialId);
        if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // Unprotect throws CryptographicException when the bytes were protected by another user or
        // are damaged. GetAsync does not catch it.
        return JsonSerializer.Deserialize<StorageCredentials>(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
    }

    public Task DeleteAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        File.Delete(PathOf(credentialId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The id is used verbatim as the file name, so it must be valid in a file name. For example,
    /// id abc maps to abc.secret in the store folder.
    /// </summary>
    private string PathOf(string credentialId) => Path.Combine(_directory, credentialId + ".secret");
}
