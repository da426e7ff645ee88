/*
 * Holds the user-tunable desktop settings with their defaults (200 items per page, a 30-second
 * refresh), plus the description of an available update.
 */
using System.Text.Json;

namespace JalsaLor.Desktop.Services;

public sealed record DesktopSettings
{
    public int ListPageSize { get; init; } = 200;
    public int DirectoryRefreshSeconds { get; init; } = 30;
    public bool StartWithWindows { get; init; }
}

public sealed record DesktopUpdateRelease(string Version, string Notes, long SizeBytes, bool IsDownloaded = false);
