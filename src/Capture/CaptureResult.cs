using System.Drawing;
using System.Windows.Media.Imaging;

namespace Glimp.Capture;

/// <summary>
/// A captured picture and where it came from. ScreenArea and WorkArea are physical
/// virtual-screen pixels; Scale is the DPI scale of the monitor it was taken on (1.5 at 144 DPI),
/// which the editor and pinned captures use to show it at its logical size.
/// </summary>
public sealed record CaptureResult(BitmapSource Image, Rectangle WorkArea, double Scale, Rectangle ScreenArea);
