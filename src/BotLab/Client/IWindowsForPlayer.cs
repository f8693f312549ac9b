/*
 * The windows a bot plays in: opening them, invoking methods on them and closing them all. The
 * program hands one implementation to each play session.
 */
using BotLab.Client.BotInterface;
using Pine;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client;

public interface IWindowsForPlayer
{
    /// <summary>
    /// Opens a window; the success carries the id that addresses it in later calls.
    /// </summary>
    Task<Result<string, OpenWindowSuccess>> OpenWindow(
        OpenWindowRequestStruct openWindowRequest,
        CancellationToken cancellationToken);

    Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>> InvokeMethodOnWindow(
        string windowId,
        MethodOnWindow methodOnWindow,
        CancellationToken cancellationToken);

    void CloseAllWindows();
}
