using System.Text.Json;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Media;

/// <summary>A source video paired with its preview rendition.</summary>
/// <remarks>Holds the size and ETag of both objects, the source's modification time
/// and the preview's dimensions.</remarks>
public sealed record VideoPreviewInfo(
    string SourceKey,
    long SourceSize,
    string? SourceETag,
    long? SourceModified,
    string PreviewKey,
    long PreviewSize,
    string? PreviewETag,
    int Width,
    int Height);

/// <summary>Which object to play and how it was chosen.</summary>
public sealed record VideoPlaybackChoice(ObjectEntry Entry, string Quality, bool IsPreview = false);

/// <summary>A source video paired with its poster image; the manifest format of <c>*.poster.json</c>.</summary>
public sealed record VideoPosterInfo(
    string SourceKey,
    long SourceSize,
    string? SourceETag,
    long? SourceModified,
    string PosterKey,
    long PosterSize,
    string? PosterETag,
    int Width,
    int Height,
    long RequestedTimeMs);
