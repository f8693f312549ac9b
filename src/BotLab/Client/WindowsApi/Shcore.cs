/*
 * Exposes the Windows shell-scaling call that reports a monitor's horizontal and vertical DPI.
 */
using System;
using System.Runtime.InteropServices;

using static BotLab.Client.Infrastructure;

namespace BotLab.Client.WindowsApi;

/// <summary>
/// https://docs.microsoft.com/en-us/windows/win32/api/shcore/
/// </summary>
public static class Shcore
{
    /// <summary>
    /// A zero result signals success; otherwise dpiX and dpiY should not be used.
    /// </summary>
    [DllImport("Shcore.dll")]
    public static extern nint GetDpiForMonitor([In] nint hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);
}
