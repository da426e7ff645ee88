/*
 * Lazily loaded tree node for a folder prefix under one connection. A real node starts with a
 * single placeholder child so the tree shows an expander. Expanding a node that has not yet loaded
 * hands it to the loader delegate. This repeats on every expand until HasLoaded is set true.
 */
using System.Collections.ObjectModel;

namespace JalsaLor.Desktop.ViewModels;

public sealed class FolderNode : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isLoading;
    private readonly Func<FolderNode, Task> _loadChildren;

    public FolderNode(Guid connectionId, string name, string prefix, Func<FolderNode, Task> loadChildren, bool placeholder = false)
    {
        _loadChildren = loadChildren;
        ConnectionId = connectionId;
        Name = name;
        Prefix = prefix;
        IsPlaceholder = placeholder;
        // The placeholder has no children of its own, which stops the recursion at one level.
        Children = placeholder ? [] : [new FolderNode(connectionId, "Загрузка…", prefix, _loadChildren, placeholder: true)];
    }

    public Guid ConnectionId { get; }
    public string Name { get; }
    public string Prefix { get; }
    public bool IsRoot => Prefix.Length == 0;
    public bool IsPlaceholder { get; }
    public ObservableCollection<FolderNode> Children { get; }
    public bool HasLoaded { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Fires only on a change to true. The loader's task is discarded without being
            // awaited.
            if (SetProperty(ref _isExpanded, value) && value && !HasLoaded)
                _ = _loadChildren(this);
        }
    }
}
