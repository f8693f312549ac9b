/*
 * Export of a screenshot crop from a recorded read-from-window event: the bot reads a window through
 * WindowsForPlayerBranchReadFromWindow, as the Windows start joins it, and the export route of the
 * recorded session gives the crop as PNG.
 */
using BotLab.Client.BotInterface;
using Pine;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Xunit;
using static BotLab.Client.Tests.ClientTestHost;

namespace BotLab.Client.Tests;

public class WindowExportTests
{
    [Fact]
    public async Task Screenshot_crop_of_a_recorded_read_from_window_event_exports_as_png()
    {
        // Two rows of two pixels: red, green, blue, white.
        var crop = new ImageCrop(pixelsString: "[16711680,65280,255,16777215]", widthPixels: 2);

        // Every read is answered by the lambda, which ignores the window id and token and returns
        // a completed reading holding only the crop and two empty lists.
        IWindowsForPlayer windowsForPlayer =
            new WindowsForPlayerBranchReadFromWindow(
                WindowsForPlayerStub.Instance,
                (windowId, cancellationToken) => Task.FromResult(
                    Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.ok(
                        new InvokeMethodOnWindowOk.ReadFromWindowMethodResult(
                            new ReadFromWindowCompleteStruct(
                                new ImageDataFromReadingCompleteStruct([crop], [], []))))));

        // The API is started with this window source, so the bot's read task reaches the lambda
        // above.
        await using var api = StartApi(startWindowsForPlayer: () => windowsForPlayer);
        var (_, botFiles) = await LoadBot(api);
        var sessionId = NewSessionId();
        // One task invokes ReadFromWindowMethod on window "1".
        var settings = """[{"taskId":"read","task":{"InvokeMethodOnWindowRequest":["1",{"ReadFromWindowMethod":[]}]}}]""";

        await RunRecordedSession(api, botFiles, sessionId, settings,
            status => BotStatusText(status).EndsWith("last event: TaskCompletedEvent"));

        var events = await RecordedAgentEvents(api, sessionId);
        // The position of the completed task in the recording is the event index the export query
        // refers to.
        var readEventIndex = events.ToList().FindIndex(e => e.eventAtTime is AgentEventAtTime.TaskCompletedEvent);

        // Builds the export query for the read event with the given binning factor, 0, and PNG
        // output. It is serialized as the base query type and URL-escaped for the queryJson
        // parameter.
        string Query(int binningFactor) =>
            Uri.EscapeDataString(
                JsonSerializer.Serialize<GuiExport.FromGuiSessionExportQuery>(
                    new GuiExport.FromGuiSessionExportQuery.SessionExportQueryEvent(
                        readEventIndex,
                        new GuiExport.FromGuiSessionEventExportQuery.ReadFromWindowScreenshotCropExport(
                            new GuiExport.ReadFromWindowScreenshotCropExportStruct(
                                binningFactor, 0, new GuiExport.ImageExportFunction.PngImageExportFunction())))));

        var png = await Get(api, "/api/gui/session/" + sessionId + "/export?queryJson=" + Query(1));

        using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(png);
        // Width 2 splits the four pixels into two rows.
        Assert.Equal((2, 2), (image.Width, image.Height));
        // Pixel (x 0, y 1) is the third listed value, 255, which is blue with full alpha.
        Assert.Equal(new SixLabors.ImageSharp.PixelFormats.Rgba32(0, 0, 255, 255), image[0, 1]);

        // The 2x2 binned list of this reading holds no crop.
        var missingCrop = await http.GetAsync(api.Urls.Single() + "/api/gui/session/" + sessionId + "/export?queryJson=" + Query(2));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, missingCrop.StatusCode);
    }
}
