namespace JalsaLor.Domain.Storage;

/// <summary>Normalizes bucket object keys without losing bucket root semantics.</summary>
public static class RemotePath
{
    /// <summary>Normalizes a path into an object key without a leading separator.</summary>
    /// <param name="path">The path to normalize.</param>
    /// <returns>The normalized object key. Null and empty paths normalize to the bucket root.</returns>
    /// <exception cref="ArgumentException">The path contains relative traversal segments.</exception>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // Backslashes become separators and empty segments drop out, so "/a//b/" and "a\b" both
        // give "a/b".
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Dot segments are rejected rather than resolved, so no key can climb above the given
        // path.
        if (parts.Any(segment => segment == "." || segment == ".."))
        {
            throw new ArgumentException("Relative path segments are not allowed.", nameof(path));
        }

        return string.Join('/', parts);
    }

    /// <summary>Normalizes a directory or prefix and ensures it ends with a separator unless it is the root.</summary>
    public static string NormalizeDirectory(string? path)
    {
        var normalized = Normalize(path);
        // The root stays empty so it can stand for the whole bucket.
        return normalized.Length == 0 ? string.Empty : normalized + '/';
    }

    /// <summary>Combines a normalized directory prefix with a normalized relative path.</summary>
    public static string Combine(string? prefix, string? path)
    {
        var normalizedPrefix = Normalize(prefix);
        var normalizedPath = Normalize(path);
        // An empty side adds no separator: ("a", "b") gives "a/b", ("", "b") gives "b".
        return normalizedPrefix.Length switch
        {
            0 => normalizedPath,
            _ when normalizedPath.Length == 0 => normalizedPrefix,
            _ => normalizedPrefix + '/' + normalizedPath
        };
    }
}
