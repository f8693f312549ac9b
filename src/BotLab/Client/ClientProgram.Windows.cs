/*
 * The program's start on Windows (net10.0-windows): a WPF window holds the bot's browser windows
 * as tabs, and the bot reads a window's pixels by its handle (PrintWindow) into full-window crops
 * at binning 1, 2 and 4. The GUI page is served as on the console start; the window shows the
 * title the GUI sets, and imports are picked with a folder dialog.
 */
using BotLab.Client.BotInterface;
using BotLab.Client.GUI;
using Microsoft.Win32;
using Pine;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace BotLab.Client;

public static partial class ClientProgram
{
    /// <summary>
    /// Shows the window for the bot's windows and serves the GUI page until that window is closed;
    /// then stops the server and closes the process log.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        using var appClosedCancellation = new CancellationTokenSource();

        var application = new Application();

        var windowsForPlayerControl = new WindowsForPlayerControl(appClosedCancellation.Token);

        var window = new Window { Title = "BotLab", Width = 1200, Height = 900, Content = windowsForPlayerControl };

        window.Closed += (_, _) => appClosedCancellation.Cancel();

        var windowsForPlayer = new WindowsForPlayerBranchReadFromWindow(
            defaultHandler: windowsForPlayerControl,
            readFromWindowHandler: (windowId, cancellationToken) =>
            System.Threading.Tasks.Task.Run(() => ReadFromWindow(windowsForPlayerControl, windowId), cancellationToken));

        var clientHttpApi = StartClientHttpApi(
            windowSetTitle: title => window.Dispatcher.InvokeAsync(() => window.Title = title ?? "BotLab"),
            appClosedCancellationToken: appClosedCancellation.Token,
            importArtifactPath: () => window.Dispatcher.Invoke(() =>
            {
                var dialog = new OpenFolderDialog();

                return dialog.ShowDialog(window) is true ? dialog.FolderName : null;
            }),
            startWindowsForPlayer: () => windowsForPlayer);

        Console.WriteLine("BotLab client GUI at " + string.Join(", ", clientHttpApi.Urls));

        application.Run(window);

        clientHttpApi.DisposeAsync().AsTask().Wait();

        ProcessLog.CloseLogFile(["Main window closed"]);
    }

    /// <summary>
    /// A window that is not open gives WindowNotFoundError with an empty list, since the control
    /// does not expose its open ids.
    /// </summary>
    static Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk> ReadFromWindow(
        WindowsForPlayerControl control, string windowId) =>
        control.GetWindowHandleFromId(windowId) is { } windowHandle
        ?
        Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.ok(
            new InvokeMethodOnWindowOk.ReadFromWindowMethodResult(
                new ReadFromWindowCompleteStruct(ImageDataFromWindow(windowHandle.Handle))))
        :
        Result<InvokeMethodOnWindowError, InvokeMethodOnWindowOk>.err(
            new InvokeMethodOnWindowError.WindowNotFoundError(
                new InvokeMethodOnWindowError.WindowNotFoundErrorStruct(ListInWindow: [])));

    static ImageDataFromReadingCompleteStruct ImageDataFromWindow(nint windowHandle)
    {
        var (pixels, width, height) = ReadWindowPixels(windowHandle);

        return new ImageDataFromReadingCompleteStruct(
            screenshotCrops_original: [CropBinned(pixels, width, height, binning: 1)],
            screenshotCrops_binned_2x2: [CropBinned(pixels, width, height, binning: 2)],
            screenshotCrops_binned_4x4: [CropBinned(pixels, width, height, binning: 4)]);
    }

    /// <summary>
    /// Each binned pixel holds the mean of each colour channel over its binning x binning block;
    /// rows and columns left over at the right and bottom edges are dropped.
    /// </summary>
    static ImageCrop CropBinned(uint[] pixels, int width, int height, int binning)
    {
        var binnedWidth = width / binning;
        var binnedHeight = height / binning;
        var binned = new uint[binnedWidth * binnedHeight];

        for (var binnedIndex = 0; binnedIndex < binned.Length; binnedIndex++)
        {
            var sums = new uint[3];

            for (var blockY = 0; blockY < binning; blockY++)
                for (var blockX = 0; blockX < binning; blockX++)
                {
                    var pixel = pixels[
                        (binnedIndex / binnedWidth * binning + blockY) * width + binnedIndex % binnedWidth * binning + blockX];

                    for (var channel = 0; channel < 3; channel++)
                        sums[channel] += (pixel >> (channel * 8)) & 0xff;
                }

            for (var channel = 0; channel < 3; channel++)
                binned[binnedIndex] |= sums[channel] / (uint)(binning * binning) << (channel * 8);
        }

        return new ImageCrop(pixelsString: JsonSerializer.Serialize(binned), widthPixels: binnedWidth);
    }

    /// <summary>
    /// Renders the whole window into a memory bitmap and returns its pixels row by row from the top,
    /// each as 0x00RRGGBB.
    /// </summary>
    static (uint[] pixels, int width, int height) ReadWindowPixels(nint windowHandle)
    {
        GetWindowRect(windowHandle, out var rect);

        var (width, height) = (rect.right - rect.left, rect.bottom - rect.top);

        var windowDC = GetDC(windowHandle);
        var memoryDC = CreateCompatibleDC(windowDC);
        var bitmap = CreateCompatibleBitmap(windowDC, width, height);
        var previousObject = SelectObject(memoryDC, bitmap);

        PrintWindow(windowHandle, memoryDC, flags: PW_RENDERFULLCONTENT);

        SelectObject(memoryDC, previousObject);

        var pixels = new uint[width * height];

        // A negative height asks for the rows from the top; 32 bits per pixel give B, G, R, unused.
        var bitmapInfo = new BitmapInfoHeader { size = 40, width = width, height = -height, planes = 1, bitCount = 32 };

        GetDIBits(memoryDC, bitmap, 0, (uint)height, pixels, ref bitmapInfo, usage: 0);

        DeleteObject(bitmap);
        DeleteDC(memoryDC);
        ReleaseDC(windowHandle, windowDC);

        for (var i = 0; i < pixels.Length; i++)
            pixels[i] &= 0x00_ff_ff_ff;

        return (pixels, width, height);
    }

    /// <summary>
    /// Lets PrintWindow capture content that the window composes with DirectComposition, as WebView2 does.
    /// </summary>
    const uint PW_RENDERFULLCONTENT = 2;

    struct Rect
    {
        public int left, top, right, bottom;
    }

    struct BitmapInfoHeader
    {
        public uint size;
        public int width, height;
        public ushort planes, bitCount;
        public uint compression, sizeImage;
        public int xPelsPerMeter, yPelsPerMeter;
        public uint clrUsed, clrImportant;
    }

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint hWnd, out Rect rect);

    [DllImport("user32.dll")]
    static extern bool PrintWindow(nint hWnd, nint hdcBlt, uint flags);

    [DllImport("user32.dll")]
    static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    [DllImport("gdi32.dll")]
    static extern nint SelectObject(nint hdc, nint gdiObject);

    [DllImport("gdi32.dll")]
    static extern int GetDIBits(nint hdc, nint hbitmap, uint startScan, uint scanLines, [Out] uint[] bits, ref BitmapInfoHeader bitmapInfo, uint usage);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    static extern bool DeleteDC(nint hdc);
}
