/*
 * Keeps Back and Forward stacks around the current location. Visiting pushes the current location
 * onto Back and clears Forward. Moving pops one stack, pushes the current location onto the other
 * and returns the new location, or null when that stack is empty.
 */
namespace JalsaLor.Client.Core.Workspace;

/// <summary>Открытая папка подключения.</summary>
public sealed record WorkspaceLocation(Guid ConnectionId, string Prefix);

/// <summary>История переходов «Назад» и «Вперёд», как в браузере.</summary>
public sealed class NavigationHistory
{
    private readonly Stack<WorkspaceLocation> _back = new();
    private readonly Stack<WorkspaceLocation> _forward = new();
    private WorkspaceLocation? _current;

    public bool CanGoBack => _back.Count > 0;

    public bool CanGoForward => _forward.Count > 0;

    /// <summary>Запоминает новое место; прежнее уходит в «Назад», «Вперёд» очищается.</summary>
    public void Visit(WorkspaceLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Record equality: visiting the same connection and prefix again changes nothing and keeps
        // Forward.
        if (location == _current) return;
        if (_current is not null) _back.Push(_current);
        _forward.Clear();
        _current = location;
    }

    public WorkspaceLocation? GoBack() => Move(_back, _forward);

    public WorkspaceLocation? GoForward() => Move(_forward, _back);

    private WorkspaceLocation? Move(Stack<WorkspaceLocation> from, Stack<WorkspaceLocation> to)
    {
        if (!from.TryPop(out var location)) return null;
        // The first visit has no current location, so nothing is pushed.
        if (_current is not null) to.Push(_current);
        _current = location;
        return location;
    }
}
