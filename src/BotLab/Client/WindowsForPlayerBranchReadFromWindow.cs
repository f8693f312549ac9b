/*
 * Decorates another window handler so that read-from-window calls go to the supplied function,
 * while opening, closing and every other window method pass through to the default handler
 * unchanged. The switch matches on the method's runtime type, so only ReadFromWindowMethod is
 * diverted, and the supplied function receives the window id and cancellation token but not the
 * method value itself.
 */
using BotLab.Client.BotInterface;
using Pine;
using System.Threading;
using System.Threading.Tasks;

namespace BotLab.Client;

public class WindowsForPlayerBranchReadFromWindow(
    IWindowsForPlayer defaultHandler,
    System.Func<string, CancellationToken, Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>>>
    readFromWindowHandler)
    : IWindowsForPlayer
{
    public void CloseAllWindows() =>
        defaultHandler.CloseAllWindows();

    public Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>> InvokeMethodOnWindow(
        string windowId,
        MethodOnWindow methodOnWindow,
        CancellationToken cancellationToken) =>
        methodOnWindow switch
        {
            MethodOnWindow.ReadFromWindowMethod => readFromWindowHandler(windowId, cancellationToken),
            _ => defaultHandler.InvokeMethodOnWindow(windowId, methodOnWindow, cancellationToken)
        };

    public Task<Result<string, OpenWindowSuccess>> OpenWindow(
        OpenWindowRequestStruct openWindowRequest,
        CancellationToken cancellationToken) =>
        defaultHandler.OpenWindow(openWindowRequest, cancellationToken);
}
