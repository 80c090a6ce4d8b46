using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace Braverio.PosHost.Host;

public sealed class Printing
{
    /// <summary>
    /// Largest payload Raw accepts: 1 &lt;&lt; 20 is 1,048,576 bytes, and an empty array is
    /// rejected as well.
    /// </summary>
    public const int MaxRawBytes = 1 << 20;

    /// <summary>
    /// Stays null until Attach runs, and RenderAsync refuses to work without it, so Attach must
    /// come before HtmlAsync or ImageAsync.
    /// </summary>
    private CoreWebView2Environment? _environment;
    private nint _window;

    public void Attach(CoreWebView2Environment environment, nint window)
    {
        _environment = environment;
        _window = window;
    }

    /// <summary>
    /// Lists local and connected queues with the default first and the rest sorted by name. The
    /// list is built with ToList before the using blocks dispose the server and queues.
    /// </summary>
    public static IReadOnlyList<Printer> List()
    {
        using var server = new LocalPrintServer();
        // Null when no default queue can be read, and then no printer is marked default.
        var defaultName = SafeDefault(server);
        using var queues = server.GetPrintQueues(new[]
        {
            EnumeratedPrintQueueTypes.Local,
            EnumeratedPrintQueueTypes.Connections
        });
        return new ReadOnlyCollection<Printer>(queues
            .Select(q => new Printer(q.FullName, q.FullName == defaultName, DriverOf(q)))
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToList());
    }

    // A printer that never accepted the job (switched off, no paper) must not look printed
    public static void Raw(string printer, byte[] data, string document = "QualeDor")
    {
        // Checked before the network branch, so both paths share the same size limit.
        if (data.Length is 0 or > MaxRawBytes)
            throw new ArgumentException("data must be 1 byte to 1 MB");
        // A network printer has no Windows driver: bytes go to it directly
        if (NetworkPrinter.IsNetwork(printer))
        {
            NetworkPrinter.Send(printer, data);
            return;
        }
        // A local printer must appear in List under exactly this name, compared case-sensitively,
        // before winspool is touched.
        EnsureInstalled(printer);
        // Win32Exception built without arguments takes the last error of the failed call, which
        // the SetLastError imports keep.
        if (!OpenPrinter(printer, out var handle, 0))
            throw new InvalidOperationException($"Printer \"{printer}\" could not be opened ({new Win32Exception().Message})");
        try
        {
            // The RAW data type passes the bytes to the spooler as they are. DocName is the job
            // name the queue shows.
            var info = new DocInfo { DocName = document, DataType = "RAW" };
            if (StartDocPrinter(handle, 1, info) == 0)
                throw new InvalidOperationException($"Printer \"{printer}\" refused the job ({new Win32Exception().Message})");
            // EndDocPrinter runs once the document has started, even if the write throws. The
            // outer finally closes the handle after any successful open.
            try
            {
                StartPagePrinter(handle);
                // A short write counts as a failure: if 1,000 bytes are sent and 600 are reported
                // written, the message says "took 600 of 1000 bytes".
                if (!WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    throw new InvalidOperationException($"Printer \"{printer}\" took {written} of {data.Length} bytes ({new Win32Exception().Message})");
                EndPagePrinter(handle);
            }
            finally
            {
                EndDocPrinter(handle);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    // Windows has no way to print HTML without showing its dialog, so the receipt page is
    // printed by WebView2 with the same settings every time: no headers, no grey margins
    public async Task HtmlAsync(string printer, string html, double? widthMm = null, double? heightMm = null)
    {
        if (NetworkPrinter.IsNetwork(printer))
            throw new ArgumentException("A network printer has no Windows driver: print to it in Direct or Picture mode");
        EnsureInstalled(printer);
        await RenderAsync(html, async view =>
        {
            // RenderAsync has already checked _environment before it calls this delegate.
            var settings = _environment!.CreatePrintSettings();
            settings.PrinterName = printer;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
            // The page size is given in inches; without a height the page is as tall as the receipt
            if (widthMm is > 0)
            {
                // Converts millimetres to inches: an 80 mm roll gives 80 / 25.4 ≈ 3.15 in. Without
                // a width, the page size stays as CreatePrintSettings set it.
                settings.PageWidth = widthMm.Value / 25.4;
                // With no height, a body 1440 px tall gives 1440 / 96 + 0.1 = 15.1 in, a tenth of
                // an inch more than the measured body.
                settings.PageHeight = heightMm is > 0
                    ? heightMm.Value / 25.4
                    : (await ReceiptSizeAsync(view)).height / 96 + 0.1;
            }
            // Any status other than Succeeded throws. PrinterUnavailable gets its own message.
            var status = await view.PrintAsync(settings);
            if (status is not CoreWebView2PrintStatus.Succeeded)
                throw new InvalidOperationException(status is CoreWebView2PrintStatus.PrinterUnavailable
                    ? $"Printer \"{printer}\" is not available (switched off, offline or out of paper?)"
                    : $"Printer \"{printer}\" could not print the receipt");
            // The value only fills RenderAsync's generic result. HtmlAsync discards it.
            return true;
        });
    }

    // The receipt page is rendered and read back as a 1-bit bitmap, then printed as raw GS v 0
    public async Task ImageAsync(string printer, string html, int dots, bool cut)
    {
        // dots is both the raster width and the capture width, so it is bounded before any
        // rendering.
        if (dots is < 96 or > 1280)
            throw new ArgumentException("dots must be 96 to 1280");
        // Network printers skip this check because Raw sends to them directly.
        if (!NetworkPrinter.IsNetwork(printer))
            EnsureInstalled(printer);
        var png = await RenderAsync(html, async view =>
        {
            var (width, height) = await ReceiptSizeAsync(view);
            // Example: a body 384 px wide with dots 576 gives scale 1.5, so the PNG comes back 576
            // pixels wide.
            var request = new JsonObject
            {
                ["format"] = "png",
                // The whole receipt is captured, scaled to the printer's width in dots
                ["captureBeyondViewport"] = true,
                ["fromSurface"] = true,
                ["clip"] = new JsonObject
                {
                    ["x"] = 0,
                    ["y"] = 0,
                    ["width"] = width,
                    ["height"] = height,
                    ["scale"] = dots / width
                }
            };
            var shot = await view.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", request.ToJsonString());
            // The DevTools reply is JSON, and its data field holds the PNG as base64.
            return Convert.FromBase64String(JsonNode.Parse(shot)!["data"]!.GetValue<string>());
        });
        // OnLoad decodes the frame at once. Gray8 leaves one byte per pixel, which the stride
        // below relies on.
        var image = new FormatConvertedBitmap(new PngBitmapDecoder(new MemoryStream(png),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Gray8, null, 0);
        // Rounding can make the PNG wider than dots, so the raster width is clamped while each row
        // keeps its full stride.
        var width = Math.Min(image.PixelWidth, dots);
        // Rows are padded to a multiple of 4 bytes: a 577-pixel row gets stride 580, and pixels
        // holds stride × height bytes.
        var stride = (image.PixelWidth + 3) / 4 * 4;
        var pixels = new byte[stride * image.PixelHeight];
        image.CopyPixels(pixels, stride, 0);
        var tail = cut ? new byte[] { 10, 10, 10, 10, 0x1d, 0x56, 0x42, 0x00 } : new byte[] { 10, 10 };
        // Prefix, raster and tail go out as a single Raw job, so the 1 MB limit covers the whole
        // stream.
        Raw(printer,
            new List<byte> { 0x1b, (byte)'@' }.Concat(EscPosRaster.FromGray(pixels, width, image.PixelHeight, stride, 160))
                .Concat(tail).ToArray(),
            "QualeDor receipt");
    }

    /// <summary>
    /// Creates a throwaway WebView2 controller on the attached window, loads the HTML and runs use
    /// on the loaded view. It returns use's result and closes the controller whether use succeeds
    /// or throws.
    /// </summary>
    private async Task<T> RenderAsync<T>(string html, Func<CoreWebView2, Task<T>> use)
    {
        if (_environment is null)
            throw new InvalidOperationException("The till window is not ready to print yet");
        var controller = await _environment.CreateCoreWebView2ControllerAsync(_window);
        try
        {
            // Off-screen and wide enough for any receipt width the till is set to
            controller.Bounds = new System.Drawing.Rectangle(-20000, 0, 1000, 2000);
            controller.IsVisible = true;
            var view = controller.CoreWebView2;
            // With scripts off, the receipt HTML renders as markup only.
            view.Settings.IsScriptEnabled = false;
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // NavigationCompleted handler.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is subscribed before NavigateToString so the completion cannot be
            // missed. TrySetResult ignores any later completions.
            view.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            view.NavigateToString(html);
            if (!await loaded.Task)
                throw new InvalidOperationException("The receipt page could not be prepared");
            return await use(view);
        }
        finally
        {
            controller.Close();
        }
    }

    /// <summary>
    /// Measures the body with three DevTools calls in order. getDocument gives the root node id,
    /// querySelector finds body under it, and getBoxModel returns its size.
    /// </summary>
    private static async Task<(double width, double height)> ReceiptSizeAsync(CoreWebView2 view)
    {
        var root = JsonNode.Parse(await view.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{}"))!;
        var find = new JsonObject { ["nodeId"] = root["root"]!["nodeId"]!.GetValue<int>(), ["selector"] = "body" };
        var body = JsonNode.Parse(await view.CallDevToolsProtocolMethodAsync("DOM.querySelector", find.ToJsonString()))!;
        var box = new JsonObject { ["nodeId"] = body["nodeId"]!.GetValue<int>() };
        var model = JsonNode.Parse(await view.CallDevToolsProtocolMethodAsync("DOM.getBoxModel", box.ToJsonString()))!["model"]
            ?? throw new InvalidOperationException("The receipt page has no size");
        // Layout units at CSS resolution; screen pixels are 1/96 inch
        return (Math.Max(1, model["width"]!.GetValue<double>()), Math.Max(1, model["height"]!.GetValue<double>()));
    }

    /// <summary>
    /// A PrintSystemException while reading the driver yields null, so one queue cannot stop List.
    /// </summary>
    private static string? DriverOf(PrintQueue queue)
    {
        try { return queue.QueueDriver?.Name; }
        catch (PrintSystemException) { return null; }
    }

    /// <summary>
    /// Re-enumerates every queue through List on each call. Blank names fail before any lookup.
    /// </summary>
    private static void EnsureInstalled(string printer)
    {
        if (string.IsNullOrWhiteSpace(printer) ||
            !List().Any(p => string.Equals(p.Name, printer, StringComparison.Ordinal)))
            throw new ArgumentException($"\"{printer}\" is not a printer installed on this PC");
    }

    private static string? SafeDefault(LocalPrintServer server)
    {
        try { return LocalPrintServer.GetDefaultPrintQueue().FullName; }
        catch (PrintQueueException) { return null; }
    }

    /// <summary>
    /// Name is the queue's full name, which is the printer string that Raw, HtmlAsync and
    /// ImageAsync expect.
    /// </summary>
    public sealed record Printer(string Name, bool IsDefault, string? Driver);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint handle, int level, [In] DocInfo info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);

    /// <summary>
    /// Passed to StartDocPrinter at level 1. The three strings are marshalled in declaration order,
    /// so the order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DocName = null!;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DataType = null!;
    }
}

public sealed record ReleaseManifest(string Channel, string Version, string FeedUrl, string Sha256, long Size, bool Required = false);

// Checks a release manifest signed with ES256 against the given public keys
public static class ManifestVerifier
{
    private const string Issuer = "qualedor-licensing";
    private const string Audience = "qualedor";
    private const string TokenType = "pos-release+jwt";

    /// <summary>
    /// Header and key checks come first, then the signature. No claim is read until the signature
    /// over the first two segments has verified.
    /// </summary>
    public static ReleaseManifest Verify(string jws, JsonObject keys, DateTimeOffset now)
    {
        var parts = jws.Split('.');
        if (parts.Length != 3)
            throw new InvalidOperationException("The update manifest is not a signed token");
        var header = JsonNode.Parse(Base64Url(parts[0])) as JsonObject
                     ?? throw new InvalidOperationException("The update manifest has no header");
        // alg and typ must match exactly. A missing field reads as null and fails.
        if (header["alg"]?.GetValue<string>() != "ES256" || header["typ"]?.GetValue<string>() != TokenType)
            throw new InvalidOperationException("The update manifest is not a Braverio release");
        var kid = header["kid"]?.GetValue<string>();
        // A keys object without a "keys" array counts as empty, so the lookup ends in the
        // unknown-key error.
        var key = (keys["keys"] as JsonArray ?? [])
                      .OfType<JsonObject>()
                      .FirstOrDefault(k => k["kid"]?.GetValue<string>() == kid)
                  ?? throw new InvalidOperationException("The update manifest is signed by a key this till does not know");
        // Builds a P-256 public key from the JWK's base64url x and y. A missing coordinate throws
        // from Text.
        using var ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Base64Url(Text(key, "x")), Y = Base64Url(Text(key, "y")) }
        });
        // On the dotted text exactly as received: re-encoding the claims would change the bytes
        if (!ecdsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                Base64Url(parts[2]), HashAlgorithmName.SHA256))
            throw new InvalidOperationException("The update manifest's signature is not valid");
        var claims = JsonNode.Parse(Base64Url(parts[1])) as JsonObject
                     ?? throw new InvalidOperationException("The update manifest has no claims");
        // iss and aud must equal the constants exactly, using ordinal string equality.
        if (Text(claims, "iss") != Issuer || Text(claims, "aud") != Audience)
            throw new InvalidOperationException("The update manifest is not for Braverio tills");
        // A missing exp counts as expired. An exp equal to now still passes, because only an
        // earlier time is rejected.
        if (claims["exp"]?.GetValue<long>() is not { } exp || DateTimeOffset.FromUnixTimeSeconds(exp) < now)
            throw new InvalidOperationException("The update manifest has expired");
        // required is true only for a JSON true literal. An absent value, false or the string
        // "true" all give false. A missing size gives 0.
        return new ReleaseManifest(Text(claims, "channel"), Text(claims, "version"), Text(claims, "feedUrl"),
            Text(claims, "sha256").ToLowerInvariant(), claims["size"]?.GetValue<long>() ?? 0, claims["required"]?.GetValueKind() == System.Text.Json.JsonValueKind.True);
    }

    /// <summary>
    /// Every string field the verifier needs passes through here, so a missing or null field ends
    /// in one error that names it.
    /// </summary>
    private static string Text(JsonObject node, string name)
    {
        var value = node[name]?.GetValue<string>();
        if (value is null)
            throw new InvalidOperationException($"The update manifest has no {name}");
        return value;
    }

    /// <summary>
    /// Turns - and _ into + and /, then pads with = to a multiple of 4. A 22-character segment gets
    /// 2 pads, and a 24-character one gets none.
    /// </summary>
    private static byte[] Base64Url(string text)
        => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
}
