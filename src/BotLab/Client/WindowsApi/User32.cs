/*
 * Exposes the Windows user-input call that tells whether a key is down. On other operating
 * systems no key counts as down.
 */
using System;
using System.Runtime.InteropServices;

namespace BotLab.Client.WindowsApi;

/// <summary>
/// https://learn.microsoft.com/en-us/windows/win32/api/winuser/
/// </summary>
public static class User32
{
    /// <summary>
    /// The most significant bit of the result is set while the key is down.
    /// </summary>
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState([In] int virtualKey);

    /// <summary>
    /// Whether the key with the given virtual-key code is down now; always false outside Windows.
    /// </summary>
    public static bool IsKeyDown(int virtualKey) =>
        OperatingSystem.IsWindows() && (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}
