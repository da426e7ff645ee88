namespace JalsaLor.Client.Core.Albums;

/// <summary>
/// Ссылка на объект облачного хранилища, добавленный в локальный альбом.
/// </summary>
public sealed record MediaReference(
    Guid Id,
    Guid ConnectionId,
    string Key,
    string Name,
    long Size,
    DateTimeOffset? LastModified,
    string? ETag);

/// <summary>
/// Локальный альбом изображений, видео и других объектов выбранного подключения.
/// </summary>
public sealed record MediaAlbum(
    Guid Id,
    string Name,
    DateTimeOffset CreatedAt,
    IReadOnlyList<MediaReference> Items)
{
    /// <summary>
    /// Стабильный идентификатор хранилища, в котором создан локальный альбом.
    /// </summary>
    public string? StorageScopeId { get; init; }

    /// <summary>Локальная область действия для старых локальных альбомов.</summary>
    public Guid? LocalConnectionId { get; init; }

    /// <summary>Локальная ревизия альбома.</summary>
    public long LocalRevision { get; init; }

    /// <summary>Конфликтующие имена альбома.</summary>
    public IReadOnlyList<string> ConflictingNames { get; init; } = [];

    /// <summary>Последняя согласованная с облаком версия альбома.</summary>
    public CloudAlbumTracking? CloudTracking { get; init; }

    /// <summary>Пользователь удалил общий альбом локально, но ещё не подтвердил удаление файла в облаке.</summary>
    public bool PendingCloudDeletion { get; init; }
}

/// <summary>
/// Сопоставление локального идентификатора ссылки с ключом облачного состава.
/// </summary>
public sealed record CloudAlbumMemberKey(Guid Id, string Key);

/// <summary>
/// Одно изменение альбома, отправляемое при публикации в облако.
/// </summary>
public sealed record CloudAlbumEdit(Guid Id, string? Name, IReadOnlyList<string>? Keys, bool Delete);
