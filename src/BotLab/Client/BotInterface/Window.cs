/*
 * The windows a bot can open and the methods it can invoke on them: reading the window's pixels,
 * closing it, evaluating a script through the Chrome DevTools protocol and setting the zoom factor.
 */
using Pine;
using Pine.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BotLab.Client.BotInterface;

public record OpenWindowRequestStruct(Maybe<WindowType> windowType);

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record WindowType
{
    public record WebBrowserWindow(WebBrowserWindowParameters Parameters) : WindowType;
}

/// <summary>
/// Settings of a new web browser window; none are defined yet.
/// </summary>
public record WebBrowserWindowParameters();

/// <summary>
/// The id that addresses the opened window in later calls, and the id of the process holding it.
/// </summary>
public record OpenWindowSuccess(string windowId, string processId);

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record MethodOnWindow
{
    public record ReadFromWindowMethod() : MethodOnWindow;

    public record CloseWindowMethod() : MethodOnWindow;

    public record ChromeDevToolsProtocolRuntimeEvaluateMethod(ChromeDevToolsProtocolRuntimeEvaluateParams Params) : MethodOnWindow;

    public record SetZoomFactorOnWebViewMethod(SetZoomFactorOnWebViewParams Params) : MethodOnWindow;
}

/// <summary>
/// The JavaScript expression to evaluate in the window's page (CDP Runtime.evaluate).
/// </summary>
public record ChromeDevToolsProtocolRuntimeEvaluateParams(string expression);

/// <summary>
/// The zoom factor in millionths: 1_000_000 means 1.0.
/// </summary>
public record SetZoomFactorOnWebViewParams(long zoomFactorMikro);

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record InvokeMethodOnWindowOk
{
    public record ReadFromWindowMethodResult(ReadFromWindowCompleteStruct Result) : InvokeMethodOnWindowOk;

    public record InvokeMethodOnWindowResultWithoutValue() : InvokeMethodOnWindowOk;

    public record ChromeDevToolsProtocolRuntimeEvaluateMethodResult(
        Result<string, ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess> Result) : InvokeMethodOnWindowOk;

    /// <summary>
    /// The evaluation's result as returned by the browser, empty when there was none.
    /// </summary>
    public record ChromeDevToolsProtocolRuntimeEvaluateMethodSuccess(string returnValueJsonSerialized);
}

[JsonConverter(typeof(JsonConverterForChoiceType))]
public abstract record InvokeMethodOnWindowError
{
    public record WindowNotFoundError(WindowNotFoundErrorStruct Value) : InvokeMethodOnWindowError;

    /// <summary>
    /// The ids of the windows that are open.
    /// </summary>
    public record WindowNotFoundErrorStruct(IReadOnlyList<string> ListInWindow);
}

public record ReadFromWindowCompleteStruct(ImageDataFromReadingCompleteStruct imageData);

/// <summary>
/// Crops of the window's pixels, unbinned and binned by 2x2 and 4x4.
/// </summary>
public record ImageDataFromReadingCompleteStruct(
    IReadOnlyList<ImageCrop> screenshotCrops_original,
    IReadOnlyList<ImageCrop> screenshotCrops_binned_2x2,
    IReadOnlyList<ImageCrop> screenshotCrops_binned_4x4);

/// <summary>
/// pixelsString is a JSON array of one 0x00RRGGBB value per pixel, row by row; the height is the
/// pixel count divided by widthPixels.
/// </summary>
public record ImageCrop(string pixelsString, int widthPixels);
