using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Windows.Media.Ocr;

namespace Glimp.Services;

/// <summary>An OCR result word with its bounding rectangle on the source image.</summary>
/// <param name="Text">The recognized text.</param>
/// <param name="Bounds">The bounding rectangle in image pixels.</param>
public sealed record OcrWordBox(string Text, Rect Bounds);

/// <summary>An OCR result line with its words.</summary>
/// <param name="Text">The full line text.</param>
/// <param name="Words">The words making up the line.</param>
public sealed record OcrLineBox(string Text, IReadOnlyList<OcrWordBox> Words);

/// <summary>The recognized text plus the lines and words the engine reported.</summary>
/// <param name="Text">The full recognized text.</param>
/// <param name="Lines">The recognized lines with their words.</param>
public sealed record OcrOutput(string Text, IReadOnlyList<OcrLineBox> Lines);

/// <summary>
/// Windows' own text recognition: on-device, free, and already present inside WinRT.
/// No model download, no account, nothing leaves the PC.
/// </summary>
public static class OcrService
{
    /// <summary>Shown when Windows has no recognizer language pack installed.</summary>
    public const string MissingLanguageMessage =
        "Windows has no text recognition language installed. "
        + "Add one in Settings > Time & language > Language (with the optical character recognition option).";

    /// <summary>
    /// Reads the text in <paramref name="image"/> with the profile's OCR languages, or any
    /// installed one. Null when no engine is available.
    /// </summary>
    public static async Task<OcrOutput?> RecognizeAsync(BitmapSource image)
    {
        var engine = CreateEngine();
        if (engine is null)
            return null;

        // Scale up small captures: the engine reads small text poorly below ~20 px.
        var scale = Math.Max(image.PixelWidth, image.PixelHeight) < 1600 ? 2.0 : 1.0;

        // Never exceed what the engine accepts, and guard empty captures.
        var max = OcrEngine.MaxImageDimension;
        var longest = Math.Max(image.PixelWidth, image.PixelHeight) * scale;
        // Shrinks the scale so the longest side equals the engine's maximum exactly; this can take
        // scale below 1 for very large captures.
        if (longest > max)
            scale *= max / longest;
        // Tolerance rather than equality because scale may come out of the division above as a
        // double.
        var source = Math.Abs(scale - 1.0) < 0.001
            ? image
            : new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(scale, scale));
        var converted = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var w = converted.PixelWidth;
        var h = converted.PixelHeight;
        // An empty capture yields empty output, not null; null is reserved for "no engine".
        if (w < 1 || h < 1)
            return new OcrOutput(string.Empty, []);

        // Bgra32 is four bytes per pixel, so the stride is w × 4 and the buffer w × h × 4.
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);

        using var software = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
            pixels.AsBuffer(),
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            w,
            h,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);

        var result = await engine.RecognizeAsync(software);
        var lines = new List<OcrLineBox>();
        var text = new System.Text.StringBuilder();
        foreach (var line in result.Lines)
        {
            // Dividing by scale maps the engine's boxes back to the original image's pixels: a box
            // at x = 200 on a 2× capture lies at x = 100.
            var words = line.Words
                .Select(w => new OcrWordBox(w.Text, new Rect(
                    w.BoundingRect.X / scale,
                    w.BoundingRect.Y / scale,
                    w.BoundingRect.Width / scale,
                    w.BoundingRect.Height / scale)))
                .ToList();
            lines.Add(new OcrLineBox(line.Text, words));
            text.AppendLine(line.Text);
        }

        // TrimEnd drops the newline AppendLine leaves after the last line.
        return new OcrOutput(text.ToString().TrimEnd(), lines);
    }

    /// <summary>
    /// The engine for the profile's languages, else whatever language pack is installed.
    /// Creating an engine never throws: a failure is logged and reported as "no engine".
    /// </summary>
    private static OcrEngine? CreateEngine()
    {
        try
        {
            // Profile languages come first so the user's own languages are tried before any other.
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is not null)
                return engine;

            // Takes the first installed language in whatever order Windows lists them.
            var fallback = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
            return fallback is not null ? OcrEngine.TryCreateFromLanguage(fallback) : null;
        }
        catch (Exception ex)
        {
            Log.Error("Could not start the Windows OCR engine", ex);
            return null;
        }
    }
}
