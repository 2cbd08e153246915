using System.Drawing;
using System.Windows.Media.Imaging;

namespace Glimp.Services;

/// <summary>
/// A finished capture: the raw capture plus, when corners/shadow are on, the beautified version.
/// Everything downstream (copy, export, pin, OCR, the clipboard history) should use <see cref="Output"/>
/// when it wants the version the user will actually share.
///
/// 0.3.0 adds Kind: screenshots and recordings share this one pipeline (thumbnail, toast, hover
/// actions), so a recording needs to say which it is.
/// </summary>
public sealed class CaptureItem
{
    /// <summary>
    /// The unprocessed capture, kept even when Beautified is set.
    /// </summary>
    public required BitmapSource Image { get; init; }
    /// <summary>
    /// Beautified wins whenever it is set; otherwise the raw Image is returned, so this is never
    /// null.
    /// </summary>
    public BitmapSource Output => Beautified ?? Image;
    public BitmapSource? Beautified { get; init; }
    public required string FilePath { get; init; }
    public required DateTime CreatedAt { get; init; }

    /// <summary>Which monitor this capture came from (physical pixels), so the quick-access card
    /// and the editor/pin windows open on the same screen they captured.</summary>
    public required Rectangle WorkArea { get; init; }

    public CaptureKind Kind { get; init; }
    /// <summary>
    /// Every CaptureKind value other than Image counts as a recording.
    /// </summary>
    public bool IsRecording => Kind != CaptureKind.Image;

    /// <summary>96-DPI scale (0.2.30), so the editor/pin can reopen the capture down-scaled to
    /// logical size and render at the display's native pixel density. 1.0 = saved as captured.</summary>
    public double Scale { get; init; } = 1.0;

    /// <summary>The panel's thumbnail (0.3.0); null falls back to the file.</summary>
    public string? ThumbnailPath { get; init; }
}
