using ZXing;
using ZXing.Common;

namespace Glimp.Services;

/// <summary>
/// Reads QR codes and other barcodes ZXing recognizes, so codes on screen can be decoded in place.
/// </summary>
public static class QrService
{
    /// <summary>
    /// The text of every code ZXing finds in 32-bit BGRA pixels (rows top-down, no padding); an
    /// empty list when there is none.
    /// </summary>
    public static List<string> Decode(byte[] bgra, int width, int height)
    {
        var reader = new BarcodeReaderGeneric
        {
            // A capture is a small, sharp screen area, so the slower, thorough search is affordable.
            Options = new DecodingOptions { TryHarder = true },
        };
        var source = new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
        return reader.DecodeMultiple(source)?.Select(r => r.Text).ToList() ?? [];
    }

    /// <summary>True when the decoded text is an http(s) link that should become clickable.</summary>
    public static bool IsWebLink(string text, out Uri? uri)
    {
        uri = null;
        // Multi-line text is never a link; surrounding whitespace is trimmed before parsing.
        if (text.Contains('\n') || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme is not ("http" or "https"))
            return false;
        uri = parsed;
        return true;
    }
}
