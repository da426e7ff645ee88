/*
 * Sets two Desktop Window Manager attributes on a WPF window's native handle through a direct
 * dwmapi.dll call, passing each value as a 32-bit integer by reference.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace JalsaLor.Desktop;

internal static class NativeChrome
{
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    public static void Apply(Window window)
    {
        // The handle exists only once the Win32 source is created, which is why TextInputDialog
        // calls Apply from SourceInitialized.
        var handle = new WindowInteropHelper(window).Handle;
        var darkMode = 1;
        DwmSetWindowAttribute(handle, 20, ref darkMode, sizeof(int));

        var graphite = 0x181715;
        DwmSetWindowAttribute(handle, 35, ref graphite, sizeof(int));
    }
}
