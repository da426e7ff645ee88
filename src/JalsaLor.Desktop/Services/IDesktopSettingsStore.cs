/*
 * Contract for loading and saving the desktop settings as one object, with both operations
 * asynchronous and cancellable.
 */
namespace JalsaLor.Desktop.Services;

public interface IDesktopSettingsStore
{
    Task<DesktopSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(DesktopSettings settings, CancellationToken cancellationToken = default);
}
