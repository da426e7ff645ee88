namespace JalsaLor.Domain.Storage;

/// <summary>One page of a listing: direct children of a prefix, or its whole subtree.</summary>
public sealed record ObjectListRequest(
    string Prefix,
    string? ContinuationToken = null,
    int PageSize = 1000,
    bool DirectChildrenOnly = false);

/// <summary>
/// Callers keep paging only while HasMore is true, passing the token back each time.
/// </summary>
public sealed record ObjectPage(IReadOnlyList<ObjectEntry> Entries, string? ContinuationToken, bool HasMore);
