/*
 * Resolves an export query against a cached play session. ExportFromSession checks the event
 * index, and ExportFromSessionEvent loads and deserializes that event's JSON.
 * ReadFromWindowScreenshotCropExport then walks from a completed window-reading task down to its
 * image data, picks the crop list for the requested binning factor and encodes one crop as PNG.
 * Failures on that path come back as error strings in the Result, and the outermost method also
 * turns thrown exceptions into such strings.
 */
using Pine.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Pine;
using SixLabors.ImageSharp.PixelFormats;

namespace BotLab.Client;

public class GuiExport
{
    public record ExportFile(
        ReadOnlyMemory<byte> fileContents,
        string contentType);


    /// <summary>
    /// Only SessionExportQueryEvent is handled. Its index must lie in [0, agentEvents.Count), so
    /// with 5 events an index of 5 or -1 yields the out-of-bounds error.
    /// </summary>
    public static Result<string, ExportFile> ExportFromSession(
        DevTools.LocalPlaySessionCachingProxy session,
        FromGuiSessionExportQuery query)
    {
        try
        {
            return
                query switch
                {
                    FromGuiSessionExportQuery.SessionExportQueryEvent eventQuery =>

                    eventQuery.eventIndex >= 0 && eventQuery.eventIndex < session.agentEvents.Count
                    ?
                    ExportFromSessionEvent(session.agentEvents[eventQuery.eventIndex], eventQuery.exportInEvent)
                    :
                    Result<string, ExportFile>.err("Event index is out of bounds: " + eventQuery.eventIndex),

                    _ =>
                    Result<string, ExportFile>.err("Unknown query type"),
                };
        }
        catch (Exception e)
        {
            // The full exception text, stack trace included, is returned so the caller can see why
            // a deeper step threw.
            return Result<string, ExportFile>.err("Runtime exception:\n" + e.ToString());
        }
    }


    /// <summary>
    /// A load failure is prefixed and returned as an error. A successfully loaded string is
    /// deserialized into an AgentEvent before the query is matched.
    /// </summary>
    static Result<string, ExportFile> ExportFromSessionEvent(
        DevTools.AgentEventDelegate agentEventDelegate,
        FromGuiSessionEventExportQuery query)
    {
        return
            agentEventDelegate.loadAgentEventString()
            .Map(agentEventSerial => System.Text.Json.JsonSerializer.Deserialize<BotInterface.AgentEvent>(agentEventSerial))
            .Unpack(
                fromErr: err => Result<string, ExportFile>.err("Failed to load agent event:\n" + err),
                fromOk: agentEvent =>
                query switch
                {
                    FromGuiSessionEventExportQuery.ReadFromWindowScreenshotCropExport readFromWindowScreenshotCropExport =>
                    ReadFromWindowScreenshotCropExport(agentEvent, readFromWindowScreenshotCropExport),

                    _ =>
                    Result<string, ExportFile>.err("Unknown query type"),
                });
    }


    static Result<string, ExportFile> ReadFromWindowScreenshotCropExport(
        BotInterface.AgentEvent agentEvent,
        FromGuiSessionEventExportQuery.ReadFromWindowScreenshotCropExport query)
    {
        // Only a completed task whose result is an InvokeMethodOnWindowResponse has an arm here.
        // Any other event or task result matches no arm, so the switch expression throws
        // SwitchExpressionException instead of returning an error.
        return
            agentEvent.eventAtTime switch
            {
                BotInterface.AgentEventAtTime.TaskCompletedEvent taskCompletedEvent =>
                taskCompletedEvent.CompletedTask.taskResult switch
                {
                    BotInterface.TaskResult.InvokeMethodOnWindowResponse invokeMethodOnWindowResponse =>
                    invokeMethodOnWindowResponse.Result
                    .MapError(err => "Failed to invoke method on window: " + err)
                    .AndThen(invokeMethodOnWindowOk =>

                    invokeMethodOnWindowOk switch
                    {
                        BotInterface.InvokeMethodOnWindowOk.ReadFromWindowMethodResult readFromWindowResult =>
                        ReadFromWindowScreenshotCropExport(readFromWindowResult.Result.imageData, query.Export),

                        _ =>
                        Result<string, ExportFile>.err("Task is not read from window")
                    }),
                },
            };
    }

    /// <summary>
    /// Factor 1 selects the unbinned crops, and 2 and 4 select the 2x2 and 4x4 binned lists. Any
    /// other value, such as 3, is an error. The crop index is then checked against the selected
    /// list only.
    /// </summary>
    static Result<string, ExportFile> ReadFromWindowScreenshotCropExport(
        BotInterface.ImageDataFromReadingCompleteStruct agentEventImageDataFromReading,
        ReadFromWindowScreenshotCropExportStruct query)
    {
        return
            query.binningFactor switch
            {
                1 =>
                screenshotCropsExportLogic(agentEventImageDataFromReading.screenshotCrops_original),
                2 =>
                screenshotCropsExportLogic(agentEventImageDataFromReading.screenshotCrops_binned_2x2),
                4 =>
                screenshotCropsExportLogic(agentEventImageDataFromReading.screenshotCrops_binned_4x4),
                _ =>
                Result<string, ExportFile>.err("Unknown binning factor: " + query.binningFactor),
            };

        Result<string, ExportFile> screenshotCropsExportLogic(IReadOnlyList<BotInterface.ImageCrop> screenshotCrops)
        {
            // With 3 crops, index 3 or -1 fails here before any pixel data is parsed.
            if (query.inBinningFactorCropIndex < 0 || screenshotCrops.Count <= query.inBinningFactorCropIndex)
            {
                return Result<string, ExportFile>.err("Invalid crop index: " + query.inBinningFactorCropIndex + ". There are " + screenshotCrops.Count + " crops in binning factor " + query.binningFactor);
            }

            var crop = screenshotCrops[query.inBinningFactorCropIndex];

            // pixelsString holds a JSON array with one uint per pixel.
            var pixelsArray = System.Text.Json.JsonSerializer.Deserialize<uint[]>(crop.pixelsString);

            {
                Span<uint> pixelsSpan = pixelsArray;

                for (int i = 0; i < pixelsSpan.Length; i++)
                {
                    // Setting the top byte makes every pixel fully opaque, for example 0x00336699
                    // becomes 0xFF336699.
                    pixelsSpan[i] |= 0xff_00_00_00;
                }
            }

            var pixelsBytesArray = new byte[pixelsArray.Length * 4];

            // BlockCopy copies the uints in memory order, so on a little-endian host 0xFF336699
            // lands as bytes 99 66 33 FF. That is the blue, green, red, alpha layout Bgra32 reads.
            Buffer.BlockCopy(pixelsArray, 0, pixelsBytesArray, 0, pixelsArray.Length * 4);

            // Height is derived from the pixel count, so 12 pixels at width 4 give 3 rows. A width
            // of zero makes this division throw.
            using var image =
                SixLabors.ImageSharp.Image.LoadPixelData<Bgra32>(
                    pixelsBytesArray, crop.widthPixels, pixelsArray.Length / crop.widthPixels);

            using var buffer = new System.IO.MemoryStream();

            image.SaveAsPng(buffer);

            // ToArray copies the written PNG bytes so they outlive the disposed stream.
            var bufferBytes = buffer.ToArray();

            return Result<string, ExportFile>.ok(new ExportFile(bufferBytes, "image/png"));
        }
    }

    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record ImageExportFunction
    {
        public record PngImageExportFunction : ImageExportFunction
        {
        }
    }

    /// <summary>
    /// Serialized through JsonConverterForChoiceType. SessionExportQueryEvent is the only case
    /// ExportFromSession accepts.
    /// </summary>
    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record FromGuiSessionExportQuery
    {
        public record SessionExportQueryEvent(
            int eventIndex,
            FromGuiSessionEventExportQuery exportInEvent)
            : FromGuiSessionExportQuery;
    }


    [JsonConverter(typeof(JsonConverterForChoiceType))]
    public abstract record FromGuiSessionEventExportQuery
    {
        public record ReadFromWindowScreenshotCropExport(
            ReadFromWindowScreenshotCropExportStruct Export)
            : FromGuiSessionEventExportQuery;
    }

    /// <summary>
    /// binningFactor chooses the crop list, and inBinningFactorCropIndex indexes into that list
    /// rather than across all crops.
    /// </summary>
    public record ReadFromWindowScreenshotCropExportStruct(
        int binningFactor,
        int inBinningFactorCropIndex,
        ImageExportFunction exportFunction);
}
