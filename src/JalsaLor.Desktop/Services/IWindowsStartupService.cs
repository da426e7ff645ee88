/*
 * Contract for reading and switching whether the app is registered to start with Windows.
 */
namespace JalsaLor.Desktop.Services;

public interface IWindowsStartupService
{
    bool IsEnabled();

    void SetEnabled(bool enabled);
}
