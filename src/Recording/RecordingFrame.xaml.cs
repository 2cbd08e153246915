using System.Drawing;
using System.Windows;
using System.Windows.Media;
using Glimp.Native;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace Glimp.Recording;

/// <summary>
/// A red outline hugging the recorded area, so it is never a guess what will be captured.
/// it floats just outside the area because a window over the area itself would be part of the video.
/// </summary>
public partial class RecordingFrame : Window
{
    private readonly Rectangle _area;

    public RecordingFrame(Rectangle area, double scale)
    {
        InitializeComponent();
        _area = area;

        SourceInitialized += (_, _) =>
        {
            WindowHelper.MakeToolWindow(this, clickThrough: true);
            WindowHelper.MakeClickThrough(this);
            ScreenGrabber.ExcludeFromCapture(this);

            // Sits just outside the recorded area, so it never shows up in the recording.
            int gap = (int)Math.Ceiling(3 * scale);
            var frame = Rectangle.Inflate(_area, gap, gap);
            WindowHelper.Place(this, frame);
        };
    }

    public void SetPaused(bool paused)
    {
        // Resuming restores the same red that the XAML sets on the border.
        Line.BorderBrush = paused ? Brushes.Orange : new SolidColorBrush(Color.FromRgb(0xFF, 0x4B, 0x3E));
    }
}
