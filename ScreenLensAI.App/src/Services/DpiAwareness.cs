using System;
using System.Runtime.InteropServices;

namespace ScreenLensAI.Services;

/// <summary>
/// Opts the process into per-monitor v2 DPI scaling before any window exists.
/// </summary>
internal static class DpiAwareness
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    /// <summary>
    /// False where Windows lacks the call or refuses it.
    /// </summary>
    public static bool TryEnablePerMonitorV2()
    {
        try
        {
            return SetProcessDpiAwarenessContext(PerMonitorAwareV2);
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);
}
