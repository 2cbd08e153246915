/*
 * Runs the floating toolbar for a recording through three stages: setup (format and pointer
 * choice), live controls (pause, stop, timer) and a saving message. Each stage is one panel made
 * visible while the others are collapsed. Button clicks and the setup-stage keys only raise
 * events, and the owner of the bar decides what they do. The bar places itself in physical screen
 * pixels next to the recorded area on that area's monitor and keeps itself out of screen capture.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Glimp.Native;
using Screen = System.Windows.Forms.Screen;

namespace Glimp.Recording;

/// <summary>
/// The floating toolbar shown while recording is set up, while it runs and while it saves.
/// </summary>
public partial class RecordingBar : Window
{
    /// <summary>
    /// Recorded area in screen pixels, the only input to placement.
    /// </summary>
    private readonly Rectangle _area;

    public RecordingBar(Rectangle area, bool gif, bool cursor)
    {
        InitializeComponent();
        _area = area;
        (gif ? GifOption : Mp4Option).IsChecked = true;
        CursorToggle.IsChecked = cursor;

        // Runs once the native window handle exists, which the tool-window and capture-exclusion
        // calls need.
        SourceInitialized += (_, _) =>
        {
            WindowHelper.MakeToolWindow(this);
            ScreenGrabber.ExcludeFromCapture(this);
        };
        Loaded += (_, _) => PlaceNearArea();

        KeyDown += (_, e) =>
        {
            // Escape and Enter act only while the setup panel is visible; during recording and
            // saving these keys do nothing here.
            if (e.Key == Key.Escape && SetupPanel.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                CancelRequested?.Invoke();
            }
            else if (e.Key == Key.Enter && SetupPanel.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                StartRequested?.Invoke();
            }
        };
    }

    public event Action? StartRequested, PauseRequested, StopRequested, CancelRequested;

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true counts an unset state as false.
    /// </summary>
    public bool Gif => GifOption.IsChecked == true;
    public bool ShowPointer => CursorToggle.IsChecked == true;

    /// <summary>Switches to the recording controls.</summary>
    public void ShowRecording()
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        LivePanel.Visibility = Visibility.Visible;

        // The red dot pulses while recording.
        var pulse = new DoubleAnimation(1.0, 0.25, TimeSpan.FromMilliseconds(700))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        LiveDot.BeginAnimation(OpacityProperty, pulse);
        // Deferred through the dispatcher so placement runs after the panel switch has been laid
        // out and the actual size matches the live panel.
        Dispatcher.BeginInvoke(new Action(PlaceNearArea));
    }

    public void ShowPaused(bool paused)
    {
        PauseGlyph.Text = paused ? "\uE768" : "\uE769";
        PauseButton.ToolTip = paused ? "Resume" : "Pause";
        // A running animation overrides the local Opacity value, so it is cleared before the
        // dimmed opacity is set.
        if (paused)
            LiveDot.BeginAnimation(OpacityProperty, null);
        LiveDot.Opacity = paused ? 0.4 : 1;
        if (!paused)
        {
            var pulse = new DoubleAnimation(1.0, 0.25, TimeSpan.FromMilliseconds(700))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            LiveDot.BeginAnimation(OpacityProperty, pulse);
        }
    }

    public void ShowSaving(string text)
    {
        SetupPanel.Visibility = Visibility.Collapsed;
        LivePanel.Visibility = Visibility.Collapsed;
        SavingPanel.Visibility = Visibility.Visible;
        SavingText.Text = text;
    }

    public void SetTime(TimeSpan elapsed)
    {
        // Hours appear only from one hour on: 62 minutes 3 seconds shows as 1:02:03, and 2 minutes
        // 3 seconds as 2:03.
        TimeText.Text = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"m\:ss");
    }

    private void PlaceNearArea()
    {
        // Uses the area's centre to pick the monitor and its scale factor, because the bar's size
        // is in device-independent units.
        var screenPt = new System.Drawing.Point(_area.Left + _area.Width / 2, _area.Top + _area.Height / 2);
        var workArea = Screen.FromPoint(screenPt).WorkingArea;
        double scale = WindowHelper.GetScaleAt(screenPt);

        // Example: a 300 by 40 bar at scale 1.5 becomes 450 by 60 pixels, with a gap of 6.
        int w = (int)Math.Ceiling(ActualWidth * scale);
        int h = (int)Math.Ceiling(ActualHeight * scale);
        int gap = (int)(4 * scale);

        // Centred under the area, then kept inside the work area; Math.Max keeps the clamp range
        // valid when the bar is wider than the work area.
        int x = Math.Clamp(screenPt.X - w / 2, workArea.Left, Math.Max(workArea.Left, workArea.Right - w));

        // Below the area, else above it, else just inside its bottom edge.
        int y = _area.Bottom + gap;
        // Below doesn't fit, so it tries just above the area.
        if (y + h > workArea.Bottom)
            y = _area.Top - h - gap;
        // Above doesn't fit either, so the bar goes inside the area, four gaps up from its bottom
        // edge.
        if (y < workArea.Top)
            y = _area.Bottom - h - gap * 4;
        y = Math.Clamp(y, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - h));

        WindowHelper.Place(this, new Rectangle(x, y, w, h));
    }

    private void Bar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove throws InvalidOperationException when the left button is no longer pressed,
            // so that case is ignored.
            DragMove();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e) => StartRequested?.Invoke();
    private void Pause_Click(object sender, RoutedEventArgs e) => PauseRequested?.Invoke();
    private void Stop_Click(object sender, RoutedEventArgs e) => StopRequested?.Invoke();
    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();
}
