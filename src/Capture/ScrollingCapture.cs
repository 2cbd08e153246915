/*
 * Runs a scrolling capture from area selection to delivered picture: Start asks for an area, runs
 * a Session on it and hands the stitched image on, and a second call during a run only asks that
 * session to stop. The session parks the cursor on the area, turns the wheel, waits for the
 * picture to settle and feeds each frame to a Stitcher, whose answer decides whether to turn more
 * notches, finish, back off or let the user scroll. Esc, the Stop button and Start all set one
 * flag that the loop checks, and cleanup always runs before the result is judged.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Glimp.Native;
using Glimp.Recording;
using Glimp.Services;
using WpfApplication = System.Windows.Application;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using static Glimp.Native.NativeMethods;

namespace Glimp.Capture;

/// <summary>
/// Takes one picture of an area that is longer than the screen, by scrolling
/// it under the frame while recording the frames, and putting them together.
///
/// Glimp scrolls with the mouse wheel: the cursor is put on the area and the
/// wheel is turned one notch, the frame is read back, and the notch is read
/// from the result - how far it moved, how often to turn the wheel at once,
/// or that the area stopped.
///
/// If that does not work, the area is scrolled by hand: the user turns the
/// wheel and Glimp only records the frames.
///
/// Once the cursor has been put on the area the mouse stays there for the
/// whole capture: a mouse left where somebody is working would send every
/// turn of the wheel after the first into their window.
/// </summary>
public static class ScrollingCapture
{
    /// <summary>Longest result, in pixels of area. Beyond that the memory use
    /// explodes - so the capture stops there and keeps what it has.</summary>
    const long MaxPixels = 60_000_000; // 30 000 px of a 2000 px wide area, ~240 MB

    /// <summary>
    /// The running session, if any; it is set only while Start awaits it and is cleared in Start's
    /// finally block, so it also tells whether a capture is in progress.
    /// </summary>
    static Session _current;

    /// <summary>
    /// Areas narrower than 40 or lower than 60 device pixels are refused with a tray message. A
    /// cancelled selection, or a capture that returns null, delivers nothing. Any exception is
    /// logged and reported instead of escaping the async void method.
    /// </summary>
    public static async void Start()
    {
        // While a capture runs, the same command acts as its stop: it raises the session's flag
        // and returns without starting anything.
        if (_current != null) { _current.RequestStop(); return; }
        try
        {
            var area = await CaptureService.SelectAreaAsync(
                "Select the part that scrolls (for example a web page)  ·  Esc cancels");
            if (area is null) return;
            if (area.ScreenArea.Width < 40 || area.ScreenArea.Height < 60)
            {
                App.Tray?.Notify("Area too small",
                    "Select a bigger part of the window that scrolls.");
                return;
            }

            _current = new Session(area);
            // Awaits the whole capture; RunAsync returns null when nothing was added, so no empty
            // result is delivered.
            var image = await _current.RunAsync();
            if (image != null)
                CaptureService.Deliver(new CaptureResult(image, area.WorkArea, area.Scale, area.ScreenArea));
        }
        catch (Exception ex)
        {
            Log.Error("Scrolling capture failed", ex);
            App.Tray?.Notify("Scrolling capture failed", ex.Message + " (details in glimp.log)", true);
        }
        finally { _current = null; }
    }

    /// <summary>
    /// Holds one capture's state: the stop flag, the one-way switch to manual scrolling, and the
    /// status text of the bar, which stays null until CreateBar sets it.
    /// </summary>
    sealed class Session
    {
        readonly CaptureResult _area;
        /// <summary>
        /// Raised by Escape, the Stop button or a second Start. The loop reads it at the top and
        /// right after each grab, so a stop takes effect once the current wait is over.
        /// </summary>
        bool _stop;
        bool _manual;                      // the user scrolls, Glimp only records
        TextBlock _status;

        public Session(CaptureResult area) => _area = area;

        public void RequestStop() => _stop = true;

        /// <summary>null when the capture was cancelled or produced nothing.</summary>
        public async Task<BitmapSource> RunAsync()
        {
            Rectangle region = _area.ScreenArea;
            // The cursor is parked at half height near the right edge; for example, scale 1.5
            // gives 18 px in from the right, and at very small scales it is never less than 2 px.
            int parkX = region.Right - Math.Max(2, (int)(12 * _area.Scale));   // 12 DIP from the right edge
            int parkY = region.Y + region.Height / 2;

            // The cursor stays on the area for the whole capture. Otherwise it
            // would come back wherever it was parked - possibly over the window
            // that has the focus, so that the next turn of the wheel after the
            // first one would go into it.
            nint hoverRoot = RootAt(parkX, parkY);

            // There are two conventions: some applications scroll the window
            // the cursor is over, others the one with the focus. Which one
            // Windows uses is only written to the log.
            bool followsFocus = WheelFollowsFocus();
            Log.Info($"Scrolling capture {region.Width}x{region.Height} on {ClassName(hoverRoot)}, " +
                     "the wheel goes to " + (followsFocus ? "the focused window" : "the window under the mouse"));

            // The frame and the bar are shown before the first grab; the bar is excluded from
            // capture once its native handle exists, in CreateBar.
            var frame = new RecordingFrame(region, _area.Scale);
            var bar = CreateBar();
            frame.Show();
            bar.Show();
            // Focusing the window under the cursor lets the wheel reach it under either
            // convention; if Windows refuses, the capture goes on and only the log records it.
            if (hoverRoot != IntPtr.Zero && !SetForegroundWindow(hoverRoot))
                Log.Info("Scrolling capture: Windows did not let Glimp give that window the focus");
            // The bar is shown without activation, so its own KeyDown handler fires only if it
            // gets the focus; this timer reads the Escape key state directly every 40 ms.
            var escape = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            escape.Tick += (_, _) => { if (IsKeyDown((int)VK.ESCAPE)) RequestStop(); };

            GetCursorPos(out var originalCursor);
            var grabber = new ScreenGrabber(region, region.Width, region.Height);
            var stitcher = new Stitcher(region.Width, region.Height, _area.Scale);
            // One pooled buffer holds every frame. It may be longer than BufferSize, so only its
            // first BufferSize bytes are compared and copied, and it is returned in the finally
            // block.
            var buffer = ArrayPool<byte>.Shared.Rent(grabber.BufferSize);
            string reason = null;
            string stuck = null;
            escape.Start();

            try
            {
                // The first frame is read after a short pause, once the picture holds still, and
                // becomes the top of the result.
                await Task.Delay(150);
                await GrabSettledAsync(grabber, buffer);
                stitcher.Add(buffer);

                // notches follows the measured scroll per notch. stillCount counts NoChange answers
                // in a row and is reset only by an added frame.
                int notches = 1;
                int stillCount = 0;
                // The height limit comes from the pixel budget; for example, a 2000 px wide area
                // stops at 30 000 px.
                long maxHeight = MaxPixels / region.Width;
                bool parked = false;

                while (!_stop)
                {
                    if (!_manual)
                    {
                        // A mouse that is no longer where it was parked was
                        // moved by the user: from then on they scroll.
                        if (parked && GetCursorPos(out var now)
                            && (Math.Abs(now.X - parkX) > 6 || Math.Abs(now.Y - parkY) > 6))
                        {
                            SwitchToManual("you moved the mouse");
                            continue;
                        }
                        // The cursor is put back before every turn, so each wheel event arrives
                        // over the area; once it is parked, a move of more than 6 px on either
                        // axis counts as the user's hand.
                        SetCursorPos(parkX, parkY);
                        parked = true;

                        if (!SendWheel(-notches))               // clicks downward: the page moves up
                            Log.Info($"Scrolling capture: Windows refused the wheel turn (error {Marshal.GetLastWin32Error()})");
                        await Task.Delay(120);
                        await GrabSettledAsync(grabber, buffer);
                        if (_stop) break;

                        // The stitcher compares against the last frame it accepted, and frames it
                        // rejects leave that reference unchanged.
                        var res = stitcher.Add(buffer);

                        if (res == StitchResult.NoChange)
                        {
                            // The windows under the mouse and in focus are noted once, and only
                            // while nothing has been added, so the log can later explain a
                            // failure.
                            if (stitcher.TotalHeight <= region.Height && stuck == null)
                                stuck = $"under the mouse: {ClassName(RootAt(parkX, parkY))}, " +
                                        $"focused: {ClassName(GetForegroundWindow())}";

                            // Twice nothing: if the area moved before, this is
                            // its end; if it never moved, the wheel did not
                            // reach it and the user takes over.
                            if (++stillCount >= 2)
                            {
                                if (stitcher.TotalHeight > region.Height)
                                {
                                    reason = "end";
                                    break;
                                }
                                Log.Info("Scrolling capture: the area did not scroll by itself (" + stuck + ")");
                                SwitchToManual("the page did not scroll");
                                continue;
                            }
                            await Task.Delay(500);              // the spring-back after the end
                        }
                        else if (res == StitchResult.NoMatch)
                        {
                            // A multi-notch turn can jump past the overlap with the last accepted
                            // frame. The turn is undone and the next attempt uses a single notch;
                            // only a failing single notch hands scrolling over to the user.
                            if (notches > 1)
                            {
                                SendWheel(notches);            // some way back down to a line we saw
                                await Task.Delay(120);
                                await GrabSettledAsync(grabber, buffer);
                                notches = 1;
                                continue;
                            }
                            SwitchToManual("the pieces did not line up");
                            continue;
                        }
                        else
                        {
                            // Any real scroll resets the NoChange count, so the end is declared
                            // only after two still answers in a row.
                            stillCount = 0;
                            SetStatus($"{stitcher.TotalHeight:N0} px  ·  Esc or Stop to finish");
                            // Turn more notches at once, so that one turn moves
                            // about half the height of the area.
                            double perNotch = Math.Max(1, (double)stitcher.LastShift / notches);
                            // Example: an 800 px high area that moved 120 px on one notch gives
                            // 800 × 0.5 / 120 ≈ 3.3, so three notches are turned next time; the
                            // result is kept between 1 and 10.
                            notches = Math.Clamp((int)Math.Round(region.Height * 0.5 / perNotch), 1, 10);
                            if (stitcher.TotalHeight >= maxHeight) { reason = "limit"; break; }
                        }
                        continue;
                    }

                    // Manual: the wheel is turned by hand; only the frames are
                    // read here.
                    await Task.Delay(60);
                    // The picture is not waited on to settle, because the user scrolls at their
                    // own pace; a frame caught mid-scroll that does not line up only shows the
                    // lost-place message.
                    grabber.Grab(buffer);
                    if (_stop) break;

                    // A rejected frame leaves the stitcher's reference untouched, so scrolling
                    // back until the pictures overlap again lets stitching resume.
                    var manualRes = stitcher.Add(buffer);
                    if (manualRes == StitchResult.NoChange)
                        SetStatus($"{stitcher.TotalHeight:N0} px  ·  keep scrolling  ·  Esc or Stop to finish");
                    else if (manualRes == StitchResult.NoMatch)
                        SetStatus("Lost the place: scroll back up a little, then a bit slower");

                    if (stitcher.TotalHeight >= maxHeight) { reason = "limit"; break; }
                }
            }
            finally
            {
                // Runs even after an exception or a stop: the pooled buffer and the grabber are
                // released, and the bar and frame are closed, before the result is judged.
                escape.Stop();
                ArrayPool<byte>.Shared.Return(buffer);
                grabber.Dispose();
                // The cursor goes back only if Glimp still owned it; after a switch to manual the
                // user is holding the mouse, and it stays where they put it.
                if (!_manual) SetCursorPos(originalCursor.X, originalCursor.Y);
                bar.Close();
                frame.Close();
            }

            // Every added frame grows TotalHeight by at least one line, so a height no greater
            // than the area means only the first frame exists; this case returns null and tells
            // the user to scroll themselves next time.
            if (stitcher.TotalHeight <= region.Height)
            {
                Log.Info($"Scrolling capture: nothing was added ({reason ?? "stopped"}; " +
                         $"{stuck ?? "no attempt"}; " + (_manual ? "you scrolled" : "Glimp scrolled") + ")");
                App.Tray?.Notify("Nothing scrolled",
                    "Glimp could not scroll this area. Next time scroll it yourself with the " +
                    "mouse wheel while the frame is shown.");
                return null;
            }
            if (reason == "limit")
                App.Tray?.Notify("Scrolling capture is very long",
                    "Stopped at the size limit. You get everything up to there.");

            Log.Info($"Scrolling capture done: {region.Width}x{stitcher.TotalHeight} ({reason ?? "stopped"})");
            return stitcher.Compose();
        }

        /// <summary>The top window at a point.</summary>
        static nint RootAt(int x, int y)
        {
            // GA_ROOT walks from the child window under the point to its top-level window, the one
            // that can be given the focus.
            return GetAncestor(WindowFromPoint(new POINT { X = x, Y = y }), GA_ROOT);
        }

        static string ClassName(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return "no window";
            var sb = new StringBuilder(128);
            // GetClassName returns the number of characters copied, so zero means the name could
            // not be read.
            return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "an unknown window";
        }

        /// <summary>Grabs until the picture stopped changing: a scrolled page is
        /// still moving for some frames. (After about a second the last frame is
        /// taken as it is.)</summary>
        static async Task GrabSettledAsync(ScreenGrabber grabber, byte[] buffer)
        {
            var previous = ArrayPool<byte>.Shared.Rent(grabber.BufferSize);
            try
            {
                grabber.Grab(previous);
                // Takes up to 12 grabs 80 ms apart, about a second in all; if the picture is still
                // changing at the end, the last grab stays in buffer as it is.
                for (int i = 0; i < 12; i++)
                {
                    await Task.Delay(80);
                    grabber.Grab(buffer);
                    // Two identical grabs in a row count as settled, and buffer then holds the
                    // settled picture.
                    if (buffer.AsSpan(0, grabber.BufferSize).SequenceEqual(previous.AsSpan(0, grabber.BufferSize)))
                        return;
                    Buffer.BlockCopy(buffer, 0, previous, 0, grabber.BufferSize);
                }
            }
            finally { ArrayPool<byte>.Shared.Return(previous); }
        }

        void SwitchToManual(string why)
        {
            // The switch is one-way and happens once, so repeated causes log and set the status
            // only the first time.
            if (_manual) return;
            _manual = true;
            Log.Info("Scrolling capture: you scroll now (" + why + ")");
            SetStatus("Scroll with your mouse  ·  Esc or Stop to finish");
        }

        void SetStatus(string text) { if (_status != null) _status.Text = text; }

        Window CreateBar()
        {
            _status = new TextBlock
            {
                Text = "Scrolling...  ·  Esc or Stop to finish",
                Foreground = (Brush)WpfApplication.Current.FindResource("TextBrush"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
            };
            var stop = new Button
            {
                Content = "Stop",
                Style = (Style)WpfApplication.Current.FindResource("AccentButton"),
                Focusable = false,
            };
            stop.Click += (_, _) => RequestStop();
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_status);
            panel.Children.Add(stop);

            // A borderless, transparent, topmost window that is neither shown in the taskbar nor
            // activated; it starts off screen and is moved into place once it has loaded and its
            // size is known.
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -10000,
                Top = -10000,
                FontFamily = (FontFamily)WpfApplication.Current.FindResource("UiFont"),
                Content = new Border
                {
                    Margin = new Thickness(10),     // room for the shadow
                    Padding = new Thickness(6),
                    CornerRadius = new CornerRadius(20),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(242, 20, 23, 31)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 56, 70)),
                    BorderThickness = new Thickness(1),
                    Child = panel,
                }
            };
            window.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) RequestStop(); };
            // SourceInitialized is the first moment the window has a native handle, which both
            // calls need.
            window.SourceInitialized += (_, _) =>
            {
                WindowHelper.MakeToolWindow(window);
                ScreenGrabber.ExcludeFromCapture(window);
            };
            // Placement waits for Loaded because ActualWidth and ActualHeight are only measured by
            // then.
            window.Loaded += (_, _) => PlaceBar(window);
            return window;
        }

        /// <summary>Below the area when it fits, else above it, else on it,
        /// always inside the working area of its screen.</summary>
        void PlaceBar(Window window)
        {
            // The area is in device pixels while the bar is measured in WPF units, so the bar's
            // size is converted with the monitor scale at the centre of the area.
            Rectangle area = _area.ScreenArea;        // device pixels
            var anchor = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
            Rectangle work = Screen.FromPoint(anchor).WorkingArea;
            double scale = WindowHelper.GetScaleAt(anchor);
            int w = (int)Math.Ceiling(window.ActualWidth * scale);
            int h = (int)Math.Ceiling(window.ActualHeight * scale);
            // The bar is centred under the area but kept inside the working area; a bar wider than
            // the working area starts at its left edge.
            int left = Math.Clamp(anchor.X - w / 2, work.Left, Math.Max(work.Left, work.Right - w));
            int top = area.Bottom + 4;
            // Example: area bottom 1000, bar 60 high, working area bottom 1040. Since 1004 + 60 >
            // 1040, the bar goes 64 px above the area's top; if that top is 20 and the working
            // area begins at 0, it lands on the area at 924, 76 px above its bottom.
            if (top + h > work.Bottom) top = area.Top - h - 4;            // no room below: above the area
            if (top < work.Top) top = area.Bottom - h - 16;               // no room either: on it
            // The final clamp keeps the bar vertically inside the working area, whichever case was
            // chosen.
            WindowHelper.Place(window, new Rectangle(left, Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - h)), w, h));
        }
    }
}
