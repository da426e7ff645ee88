/*
 * Turns start with Windows on or off through a value named JalsaLor under the current user's Run
 * key, holding the quoted path of the running executable.
 */
using Microsoft.Win32;

namespace JalsaLor.Desktop.Services;

public sealed class WindowsStartupService : IWindowsStartupService
{
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "JalsaLor";

    public bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
        // Counts as enabled for any non-blank string value; the stored path is not compared with
        // the current executable.
        return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    public void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
        if (enabled)
        {
            string executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("Не удалось определить путь JalsaLor.");
            // The path is quoted so that a path containing spaces is read as one command.
            key.SetValue(ValueName, "\"" + executable + "\"");
        }
        else
        {
            // Turning it off when the value is already absent does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
