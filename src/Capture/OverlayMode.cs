/*
 * Lists the three modes the capture overlay can be in: capture, color and ruler.
 */
namespace Glimp.Capture;

public enum OverlayMode
{
    Capture,
    Color,
    Ruler,
}
