/*
 * View-model wrappers that present a MediaAlbum and its MediaReference items in the desktop UI.
 * The text properties are computed on each read rather than stored. Setters, Update and
 * RefreshSources therefore raise change notifications for each dependent property by name.
 * AlbumMember wraps a single reference together with its source label, thumbnail path and
 * missing-connection flag.
 */
using JalsaLor.Client.Core.Albums;
using JalsaLor.Domain.Storage;
using System.Collections.Generic;
using System;
using System.Linq;

namespace JalsaLor.Desktop.ViewModels;

public sealed class AlbumCard : ObservableObject
{
    private string? _coverPath;
    private int _missingSourceCount;
    private string _storageName = "На этом устройстве";

    public AlbumCard(MediaAlbum album) => Album = album;

    public string StorageName
    {
        get => _storageName;
        set
        {
            if (SetProperty(ref _storageName, value))
                OnPropertyChanged(nameof(SourcesText));
        }
    }

    public MediaAlbum Album { get; private set; }
    public Guid Id => Album.Id;
    public string Name => Album.Name;
    /// <summary>
    /// Each item is converted through Entry and counted as image or video by that entry. An item
    /// that is neither is left out of both counts.
    /// </summary>
    public string Description => $"{Album.Items.Count(item => Entry(item).IsImage)} фото · {Album.Items.Count(item => Entry(item).IsVideo)} видео";
    /// <summary>
    /// With StorageName "S" and ConflictingNames ["A","B"], this yields "S · разные названия: A /
    /// B". An empty list yields "S" alone.
    /// </summary>
    public string SourcesText => StorageName + (Album.ConflictingNames.Count == 0 ? string.Empty : " · разные названия: " + string.Join(" / ", Album.ConflictingNames));
    public string? CoverPath
    {
        get => _coverPath;
        set => SetProperty(ref _coverPath, value);
    }
    public int MissingSourceCount => _missingSourceCount;
    public bool HasMissingSources => MissingSourceCount > 0;
    public string SourceWarning => $"Подключение удалено · ссылок: {MissingSourceCount}";

    public void RefreshSources(IReadOnlySet<Guid> connectionIds)
    {
        // Counts the items whose ConnectionId is not in the given set. For example, 3 items with
        // one unknown id gives 1. The dependent properties are notified only when this count
        // actually changes.
        if (!SetProperty(ref _missingSourceCount, Album.Items.Count(item => !connectionIds.Contains(item.ConnectionId)), nameof(MissingSourceCount)))
            return;
        OnPropertyChanged(nameof(HasMissingSources));
        OnPropertyChanged(nameof(SourceWarning));
    }

    /// <summary>
    /// Builds a new ObjectEntry from the reference fields on every call, so nothing is cached. The
    /// third argument is always false.
    /// </summary>
    public static ObjectEntry Entry(MediaReference item) => new(item.Key, item.Name, false, item.Size, item.LastModified, item.ETag);
    /// <summary>
    /// Only Name, Description and SourcesText are re-announced. MissingSourceCount keeps its old
    /// value until RefreshSources runs against the new album.
    /// </summary>
    public void Update(MediaAlbum value)
    {
        Album = value;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(SourcesText));
    }
}

public sealed class AlbumMember(MediaReference reference, string sourceName) : ObservableObject
{
    private string? _thumbnailPath;
    private string _sourceName = sourceName;
    private bool _isConnectionMissing;
    public MediaReference Reference { get; private set; } = reference;
    /// <summary>
    /// Recomputed on each read with the current thumbnail attached. This is why ThumbnailPath and
    /// UpdateMetadata both raise a change for Entry.
    /// </summary>
    public ObjectEntry Entry => AlbumCard.Entry(Reference) with { ThumbnailPath = ThumbnailPath };
    public string Name => Reference.Name;
    public string SourceName => _sourceName;
    public bool IsConnectionMissing => _isConnectionMissing;
    /// <summary>
    /// A null name marks the connection as gone: the label falls back to fixed text, the flag is
    /// set and the thumbnail is cleared. A later non-null name clears the flag but does not restore
    /// the thumbnail.
    /// </summary>
    public void UpdateSource(string? name)
    {
        SetProperty(ref _sourceName, name ?? "Подключение удалено", nameof(SourceName));
        SetProperty(ref _isConnectionMissing, name == null, nameof(IsConnectionMissing));
        if (name == null)
            ThumbnailPath = null;
    }
    public string? ThumbnailPath
    {
        get => _thumbnailPath;
        set
        {
            if (SetProperty(ref _thumbnailPath, value))
                OnPropertyChanged(nameof(Entry));
        }
    }
    public void UpdateMetadata(ObjectMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        // Copies only size, ETag and last-modified time. Key and name stay unchanged.
        Reference = Reference with { Size = metadata.Size, ETag = metadata.ETag, LastModified = metadata.LastModified };
        OnPropertyChanged(nameof(Entry));
    }
}
