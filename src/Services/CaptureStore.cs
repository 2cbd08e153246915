/*
 * Declares the kinds of captured media and the kinds of clip content.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;

namespace Glimp.Services;

public enum CaptureKind
{
    Image,
    Video,
    Gif,
}

public enum ClipKind
{
    Text,
    Image,
    Files,
}
