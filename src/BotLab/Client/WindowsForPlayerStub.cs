/*
 * Implements the window interface with no real windows, for automated tests: opening always fails
 * with a fixed message, every method call reports the requested window as not found and lists one
 * placeholder window id, and closing does nothing.
 */
using BotLab.Client.BotInterface;
using Pine;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace BotLab.Client;

public class WindowsForPlayerStub : IWindowsForPlayer
{
    /// <summary>
    /// A single shared instance is enough because the stub holds no state.
    /// </summary>
    public static readonly WindowsForPlayerStub Instance = new();

    public Task<Result<string, OpenWindowSuccess>> OpenWindow(
        OpenWindowRequestStruct openWindowRequest,
        CancellationToken cancellationToken) =>
        Task.FromResult(Result<string, OpenWindowSuccess>.err("Stub does not support this method."));

    public Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>> InvokeMethodOnWindow(
        string windowId,
        MethodOnWindow methodOnWindow,
        CancellationToken cancellationToken) =>
        Task.FromResult(
            Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.err(new InvokeMethodOnWindowError
            .WindowNotFoundError(new InvokeMethodOnWindowError.WindowNotFoundErrorStruct(ListInWindow:
                new[] { "stub-for-automated-tests" }))));

    public void CloseAllWindows()
    {
    }
}
