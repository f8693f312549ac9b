/*
 * Hosts each opened browser window as a tab in a WPF tab control and serves the automation
 * interface's open, close, script-evaluation, zoom and close-all requests against those windows.
 * Each window gets an integer id from a shared counter and is stored in a concurrent dictionary
 * under that id; callers address windows by the id's decimal string. All changes to tabs and
 * browser controls go through the control's Dispatcher, so requests may arrive on any thread.
 * Lookups by string id go through FromWindowId, and its not-found error lists the ids that are
 * currently open.
 */
using Pine;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Windows.Controls;
using BotLab.Client.BotInterface;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using BotLab.Client.DotNetPlatform;

namespace BotLab.Client.GUI;

public partial class WindowsForPlayerControl : UserControl, IWindowsForPlayer, IDisposable
{
    /// <summary>
    /// Token that ends the app; it cancels pending dispatcher work for opening and closing windows,
    /// independent of the per-request tokens.
    /// </summary>
    private readonly CancellationToken appClosedCancellationToken;

    /// <summary>
    /// Invoked on the calling thread before the window is created on the UI thread.
    /// </summary>
    public Action<OpenWindowRequestStruct>? OnBeginOpenWindow { get; set; }

    /// <summary>
    /// Only changed through Interlocked.Increment, so ids start at 1 and are never reused within
    /// one instance, even after windows close.
    /// </summary>
    private int lastWindowId = 0;

    /// <summary>
    /// Maps window id to its browser control; entries are added on the UI thread and removed by
    /// close requests or RemoveAllWindows.
    /// </summary>
    private readonly ConcurrentDictionary<int, BotWebBrowser> webBrowserWindows = new();

    public WindowsForPlayerControl(CancellationToken appClosedCancellationToken)
    {
        this.appClosedCancellationToken = appClosedCancellationToken;

        InitializeComponent();
    }

    /// <summary>
    /// The result's error case carries the unsupported-type message from OpenWindowDispatched; on
    /// success only the OpenWindowSuccess part is returned, and the browser control stays internal.
    /// </summary>
    Task<Result<string, OpenWindowSuccess>> IWindowsForPlayer.OpenWindow(
        OpenWindowRequestStruct openWindowRequest, CancellationToken cancellationToken)
    {
        OnBeginOpenWindow?.Invoke(openWindowRequest);

        return Dispatcher
            .InvokeAsync(
                () => OpenWindowDispatched(openWindowRequest),
                DispatcherPriority.Normal,
                appClosedCancellationToken)
            .Task
            .ContinueWith(task =>
                task.Result.Map(result =>
                {
                    /*
                     A sometimes needed fix is to wait after opening the window.
                     This problem could be fixed better with a way to wait on the performing read-from-window.
                    */
                    var timer = Task.Delay(TimeSpan.FromSeconds(1));
                    // Blocks a thread-pool thread of the continuation, not the UI thread, for one
                    // second before the caller sees the result.
                    timer.Wait();

                    return result.Item1;
                }));
    }

    /// <summary>
    /// Must run on the UI thread, since it creates a WPF control and changes the tab control.
    /// </summary>
    private Result<string, (OpenWindowSuccess success, BotWebBrowser)> OpenWindowDispatched(OpenWindowRequestStruct openWindowRequest)
    {
        var errorResult = Result<string, (OpenWindowSuccess success, BotWebBrowser)>.err(
            "Unsupported window type: Use 'web browser' as window type.");

        // Both a missing window type and any type other than a web browser window give the same
        // error.
        if (!(openWindowRequest.windowType is Maybe<WindowType>.Just windowTypeJust))
            return errorResult;

        if (!(windowTypeJust.Value is WindowType.WebBrowserWindow webBrowserWindow))
            return errorResult;

        var nextWindowId = Interlocked.Increment(ref lastWindowId);

        var webBrowserWindowControl = new BotWebBrowser(
            webBrowserWindow.Parameters);

        var tabItem = new TabItem
        {
            Header = "Web Browser " + nextWindowId,
            Content = webBrowserWindowControl,
        };

        WindowsTabControl.Items.Add(tabItem);

        // Selecting the new tab makes the latest window the visible one.
        WindowsTabControl.SelectedItem = tabItem;

        // Registered only after the tab is added, so a successful lookup always finds a window
        // that already has a tab.
        webBrowserWindows[nextWindowId] = webBrowserWindowControl;

        return Result<string, (OpenWindowSuccess, BotWebBrowser)>.ok(
            (
            new OpenWindowSuccess(nextWindowId.ToString(), Environment.ProcessId.ToString()),
            webBrowserWindowControl
            ));
    }

    /// <summary>
    /// A non-numeric id such as "abc" and an unknown id such as "7" while only 1 and 2 are open
    /// both give WindowNotFoundError with the open ids ["1", "2"] in the dictionary's enumeration
    /// order.
    /// </summary>
    static Result<InvokeMethodOnWindowError, (int, OkT)> FromWindowId<OkT>(
        ConcurrentDictionary<int, OkT> windows,
        string windowId)
    {
        if (!int.TryParse(windowId, out var windowIdInt))
        {
            return Result<InvokeMethodOnWindowError, (int, OkT)>.err(
                new InvokeMethodOnWindowError.WindowNotFoundError(
                    new InvokeMethodOnWindowError.WindowNotFoundErrorStruct([..windows.Keys.Select(wid => wid.ToString())])));
        }

        if (!windows.TryGetValue(windowIdInt, out var window))
        {
            return Result<InvokeMethodOnWindowError, (int, OkT)>.err(
                new InvokeMethodOnWindowError.WindowNotFoundError(
                    new InvokeMethodOnWindowError.WindowNotFoundErrorStruct([..windows.Keys.Select(wid => wid.ToString())])));
        }

        return Result<InvokeMethodOnWindowError, (int, OkT)>.ok((windowIdInt, window));
    }

    /// <summary>
    /// The switch selects the handler task, which is then awaited; read-from-window and unknown
    /// methods throw NotSupportedException instead of returning an error result.
    /// </summary>
    async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>> IWindowsForPlayer.InvokeMethodOnWindow(
        string windowId,
        MethodOnWindow methodOnWindow,
        CancellationToken cancellationToken)
    {
        return await (
            methodOnWindow switch
            {
                MethodOnWindow.CloseWindowMethod =>
                CloseWindowMethod(windowId),

                MethodOnWindow.ChromeDevToolsProtocolRuntimeEvaluateMethod evaluate =>
                ChromeDevToolsProtocolRuntimeEvaluate(windowId, evaluate.Params),

                MethodOnWindow.SetZoomFactorOnWebViewMethod setZoomFactor =>
                SetZoomFactorOnWebView(windowId, setZoomFactor.Params.zoomFactorMikro * 0.000001),
                MethodOnWindow.ReadFromWindowMethod readFromWindow =>
                throw new NotSupportedException(),
                _ =>
                throw new NotSupportedException(),
            });
    }

    /// <summary>
    /// Runs continueForFound only when the id resolves; otherwise the not-found error is returned
    /// without calling it.
    /// </summary>
    async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>>
        OnWindow(
        string windowId,
        Func<(int windowId, BotWebBrowser webBrowserWindow), Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>>> continueForFound)
    {
        return await
            FromWindowId(webBrowserWindows, windowId).AndThenAsync(continueForFound);
    }

    async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>>
        CloseWindowMethod(
        string windowId)
    {
        return await
            OnWindow(
                windowId,
                async (windowIdAndRef) =>
                {
                    // If a concurrent close removed the entry after the lookup, nothing is
                    // disposed here and the call still reports success.
                    if (webBrowserWindows.TryRemove(windowIdAndRef.windowId, out var window))
                    {
                        await Dispatcher.InvokeAsync(
                            () =>
                            {
                                // Materialized before the loop because removing items while
                                // enumerating the live Items collection is not allowed.
                                var itemsToRemove =
                                    WindowsTabControl.Items
                                    .OfType<TabItem>()
                                    .Where(tabItem => tabItem.Content == window)
                                    .ToImmutableList();

                                foreach (var item in itemsToRemove)
                                {
                                    WindowsTabControl.Items.Remove(item);
                                }

                                // Disposed on the UI thread after its tab is removed.
                                window.Dispose();
                            },
                            DispatcherPriority.Normal,
                            appClosedCancellationToken);
                    }

                    return Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.ok(
                        new InvokeMethodOnWindowOk.InvokeMethodOnWindowResultWithoutValue());
                });
    }

    async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>>
        ChromeDevToolsProtocolRuntimeEvaluate(
        string windowId,
        ChromeDevToolsProtocolRuntimeEvaluateParams evaluate)
    {
        // Exceptions from the lookup or from the evaluation are returned as an error string inside
        // a successful method result, not as an InvokeMethodOnWindowError.
        try
        {
            return
                await
                this.OnWindow(
                    windowId,
                    async (windowIdAndRef) =>
                    await windowIdAndRef.webBrowserWindow.ChromeDevToolsProtocolRuntimeEvaluateAsync(
                        evaluate)
                        .ContinueWith(task =>
                        Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.ok(
                            new InvokeMethodOnWindowOk.ChromeDevToolsProtocolRuntimeEvaluateMethodResult(
                                Result<string, InvokeMethodOnWindowOk.ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess>.ok(
                                    new InvokeMethodOnWindowOk.ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess(
                                        task.Result ?? ""))))));
        }
        catch (Exception e)
        {
            return
                Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.ok(
                    new InvokeMethodOnWindowOk.ChromeDevToolsProtocolRuntimeEvaluateMethodResult(
                        Result<string, InvokeMethodOnWindowOk.ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess>.err(
                            "Runtime exception: " + e.ToString())));
        }
    }

    async Task<Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>>
        SetZoomFactorOnWebView(
        string windowId,
        double zoomFactor)
    {
        return
            await
            this.OnWindow(
            windowId,
            (windowIdAndRef) =>
            windowIdAndRef.webBrowserWindow.SetZoomFactorOnWebView(zoomFactor)
            .ContinueWith(task =>
            {
                // Rethrows a fault or cancellation of the zoom change instead of reporting success.
                task.GetAwaiter().GetResult();
                return Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.ok(
                    new InvokeMethodOnWindowOk.InvokeMethodOnWindowResultWithoutValue());
            }));
    }

    public void RemoveAllWindows()
    {
        // Runs synchronously on the UI thread, so the caller waits until every window is disposed.
        Dispatcher.Invoke(() =>
        {
            while (true)
            {
                // On an empty dictionary FirstOrDefault yields a default pair whose Value is null,
                // which ends the loop.
                var web = webBrowserWindows.FirstOrDefault();

                if (web.Value is null)
                    break;

                webBrowserWindows.TryRemove(web.Key, out var _);

                web.Value.Dispose();
            }

            // Clears every tab, including any whose window entry was already removed.
            WindowsTabControl.Items.Clear();
        });
    }

    /// <summary>
    /// Returns null for an id that is not numeric or not open; otherwise the handle of the window's
    /// WebView wrapped without an owning object.
    /// </summary>
    public HandleRef? GetWindowHandleFromId(string windowId)
    {
        if (!int.TryParse(windowId, out var windowIdInt))
            return null;

        if (!webBrowserWindows.TryGetValue(windowIdInt, out var windowRef))
            return null;

        return new HandleRef(null, windowRef.WebView.Handle);
    }

    void IWindowsForPlayer.CloseAllWindows()
    {
        RemoveAllWindows();
    }

    public void Dispose()
    {
        RemoveAllWindows();
    }
}
