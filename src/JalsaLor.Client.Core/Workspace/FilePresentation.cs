using JalsaLor.Domain.Storage;

namespace JalsaLor.Client.Core.Workspace;

/// <summary>Что показывает список файлов: заголовок папки и отбор по поиску.</summary>
public static class FilePresentation
{
    /// <summary>Имя последней папки префикса; для корня — «Облако», как в навигационной цепочке.</summary>
    public static string FolderTitle(string prefix)
    {
        var name = RemotePath.Normalize(prefix);
        // With no slash LastIndexOf gives -1, so the whole name is the title. An empty normalized
        // prefix is the root.
        return name.Length == 0 ? "Облако" : name[(name.LastIndexOf('/') + 1)..];
    }

    /// <summary>Объекты, в имени которых есть искомый текст; при <paramref name="mediaOnly"/> — только фото, видео и папки для перехода.</summary>
    public static IEnumerable<ObjectEntry> Filter(IEnumerable<ObjectEntry> objects, string searchText, bool mediaOnly)
    {
        // Whitespace-only search text applies no name filter.
        var text = searchText.Trim();
        // Folders stay in the media-only view so the user can still navigate into them.
        return objects.Where(item => (!mediaOnly || item.IsMedia || item.IsDirectory)
            && (text.Length == 0 || item.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)));
    }
}
