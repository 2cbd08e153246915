namespace Glimp.Services;

/// <summary>
/// Reads QR codes and other barcodes ZXing recognizes, so pasted codes can be decoded in place.
/// </summary>
public static class QrService
{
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
