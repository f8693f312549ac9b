/*
 * A web browser window for a bot: a WPF control holding a WebView2 control. Script evaluation goes
 * through the Chrome DevTools protocol (Runtime.evaluate). Requests may arrive on any thread; each
 * goes through the control's Dispatcher and waits for the WebView2 core to be ready.
 */
using BotLab.Client.BotInterface;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Windows.Controls;

namespace BotLab.Client.GUI;

public class BotWebBrowser : UserControl, IDisposable
{
    /// <summary>
    /// The browser control; its Handle addresses the window for reading its pixels.
    /// </summary>
    public WebView2 WebView { get; }

    /// <summary>
    /// Completes once the WebView2 core exists, which is after the control is shown in its tab.
    /// </summary>
    private readonly Task coreReady;

    /// <summary>
    /// Must be created on the UI thread. The parameters hold no settings yet.
    /// </summary>
    public BotWebBrowser(WebBrowserWindowParameters parameters)
    {
        WebView = new WebView2();
        Content = WebView;
        coreReady = WebView.EnsureCoreWebView2Async();
    }

    /// <summary>
    /// Returns the protocol's JSON response, e.g. {"result":{"type":"number","value":2}}.
    /// </summary>
    public Task<string?> ChromeDevToolsProtocolRuntimeEvaluateAsync(ChromeDevToolsProtocolRuntimeEvaluateParams evaluateParams) =>
        Dispatcher.InvokeAsync(async () =>
        {
            await coreReady;

            return (string?)await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                methodName: "Runtime.evaluate",
                parametersAsJson: JsonSerializer.Serialize(evaluateParams));
        }).Task.Unwrap();

    public Task SetZoomFactorOnWebView(double zoomFactor) =>
        Dispatcher.InvokeAsync(() => WebView.ZoomFactor = zoomFactor).Task;

    /// <summary>
    /// Called on the UI thread.
    /// </summary>
    public void Dispose() =>
        WebView.Dispose();
}
