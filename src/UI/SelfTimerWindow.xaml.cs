using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Glimp.Native;
using Point = System.Drawing.Point;
using Rect = System.Drawing.Rectangle;
using WinForms = System.Windows.Forms;

namespace Glimp.UI;

/// <summary>The small translucent countdown shown before a delayed capture takes its picture.</summary>
[SuppressMessage("Design", "CA1001", Justification = "A static entry point may close it; it lives for the whole countdown.")]
public partial class SelfTimerWindow : Window
{
    private static SelfTimerWindow? _current;

    /// <summary>True while a self-timer is counting from some press of the capture key.</summary>
    public static bool IsCounting => _current != null;

    /// <summary>
    /// Counts down <paramref name="seconds"/>, visibly and clearly outside any captured region.
    /// Completes with <c>true</c> when it reaches zero; <c>false</c> if cancelled first (by the key,
    /// a click, or another capture beginning — which cancels any previous countdown).
    /// </summary>
    public static Task<bool> CountDownAsync(int seconds)
    {
        // Ending the previous countdown first completes its task with false, so only one countdown
        // is ever active.
        _current?.Finish(reachedZero: false);
        // A zero or negative delay still counts for one second.
        var window = new SelfTimerWindow(Math.Max(1, seconds));
        _current = window;
        window.Show();
        return window._done.Task;
    }

    /// <summary>Cancels any countdown that is running; its task completes with <c>false</c>.</summary>
    public static void CancelCurrent() => _current?.Finish(reachedZero: false);

    private readonly TaskCompletionSource<bool> _done = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left;

    private SelfTimerWindow(int seconds)
    {
        InitializeComponent();
        _left = seconds;
        Number.Text = _left.ToString(CultureInfo.InvariantCulture);

        // The window handle exists from this point, so the tool-window style and capture exclusion
        // apply before the window is first drawn.
        SourceInitialized += (_, _) =>
        {
            WindowHelper.MakeToolWindow(this, noActivate: true);
            ScreenGrabber.ExcludeFromCapture(this);
        };

        // ActualWidth and ActualHeight are valid only after the first layout, so placement and the
        // timer wait for Loaded.
        Loaded += (_, _) =>
        {
            Place();
            _timer.Start();
        };
        _timer.Tick += (_, _) => Tick();
        MouseLeftButtonUp += (_, _) => Finish(reachedZero: false);
    }

    private void Tick()
    {
        _left--;
        // With 3 seconds the display reads 3, 2, 1, and the third tick finishes.
        if (_left <= 0)
        {
            Finish(reachedZero: true);
            return;
        }

        Number.Text = _left.ToString(CultureInfo.InvariantCulture);
    }

    private async void Finish(bool reachedZero)
    {
        // A click, a tick or a new capture can each call this, but only the first call acts.
        if (_done.Task.IsCompleted)
        {
            return;
        }

        _timer.Stop();
        // A newer countdown may already be current and must stay so.
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }

        // Close first, then give the screen a beat to repaint with the notice gone before the
        // capture path takes its picture — so the chip never appears in the shot.
        Close();
        if (reachedZero)
        {
            await Task.Delay(120);
        }

        _done.TrySetResult(reachedZero);
    }

    /// <summary>Bottom-center of the working area under the cursor, above the taskbar.</summary>
    private void Place()
    {
        var cursor = WinForms.Cursor.Position;
        var work = WinForms.Screen.FromPoint(cursor).WorkingArea;
        var scale = WindowHelper.GetScaleAt(cursor);
        // The window size is in device-independent units; at a scale of 1.5, a width of 100
        // becomes 150 pixels, and the 16-unit margin below becomes 24.
        var width = (int)Math.Ceiling(ActualWidth * scale);
        var height = (int)Math.Ceiling(ActualHeight * scale);
        var left = work.Left + (work.Width - width) / 2;
        var top = work.Bottom - height - (int)Math.Round(16 * scale);
        WindowHelper.Place(this, new Rect(left, top, width, height), movable: true);
    }
}
