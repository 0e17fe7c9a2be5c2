using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GaldaRen.WPF.Helpers;

/// <summary>
/// Enables Windows 11 DWM rounded corners on WPF borderless windows.
/// Call EnableRoundedCorners(window) before the window raises SourceInitialized.
/// </summary>
public static class WindowHelper
{
    // DWMWA_WINDOW_CORNER_PREFERENCE = 33
    // Values: 0 = default, 1 = don't round, 2 = round, 3 = round small
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    /// <summary>
    /// Valid values are 0 for the default, 1 for no rounding, 2 for round and 3 for small round.
    /// </summary>
    private const int DWMWCP_ROUND       = 2;
    private const int DWMWCP_ROUNDSMALL  = 3;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>Call once before the window is shown; the corners are applied when its handle is created.</summary>
    public static void EnableRoundedCorners(Window window, bool small = false)
    {
        // The handle exists only from SourceInitialized on, so subscribing after that event has
        // fired never applies the corners. Each call adds another handler.
        window.SourceInitialized += (_, _) => Apply(window, small);
    }

    private static void Apply(Window window, bool small)
    {
        try
        {
            var hwnd    = new WindowInteropHelper(window).Handle;
            int corner  = small ? DWMWCP_ROUNDSMALL : DWMWCP_ROUND;
            // The HRESULT is ignored. On systems without this attribute the call fails silently,
            // and the catch covers a missing dwmapi.dll.
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, Marshal.SizeOf<int>());
        }
        catch { /* Silently ignore when DWM is unavailable */ }
    }
}
