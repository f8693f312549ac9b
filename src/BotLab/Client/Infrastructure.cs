/*
 * Values shared with the Windows API wrappers.
 */
namespace BotLab.Client;

public static class Infrastructure
{
    /// <summary>
    /// Which DPI a monitor reports, with the values of Win32 MONITOR_DPI_TYPE.
    /// </summary>
    public enum DpiType
    {
        Effective = 0,
        Angular = 1,
        Raw = 2,
    }
}
