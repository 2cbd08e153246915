using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Glimp.Services;
using static Glimp.Native.NativeMethods;
using Rectangle = System.Drawing.Rectangle;

namespace Glimp.Native;

/// <summary>
/// What WPF cannot do for Glimp's floating windows: the extended styles that keep a bar or card
/// out of Alt+Tab and let clicks through, placing in physical pixels on monitors that each have
/// their own scale, and taking the foreground although Glimp is a background app.
/// </summary>
public static class WindowHelper
{
    /// <summary>
    /// Gives a floating window the extended styles its parameters name. Callers run it from
    /// SourceInitialized, when the handle exists and the window is not shown yet, so the styles
    /// are in place before the first frame.
    /// <para><paramref name="toolWindow"/> (WS_EX_TOOLWINDOW) keeps the window out of Alt+Tab and
    /// the taskbar; a pin passes false, because it is a real window the user switches to.
    /// <paramref name="clickThrough"/>: see <see cref="MakeClickThrough"/>.
    /// <paramref name="topmost"/> becomes <see cref="Window.Topmost"/>: writing the WS_EX_TOPMOST
    /// bit does not make a window topmost, only SetWindowPos does, and WPF does that for Topmost.
    /// <paramref name="noActivate"/> (WS_EX_NOACTIVATE) keeps a click on the window from taking
    /// the focus from the user's app.</para>
    /// <para><paramref name="dragEnabled"/>: the user can move the window by pressing the left button
    /// on its own background, the part outside its content (for a card, the shadow band around
    /// it), and dragging. Presses on the content go to the content, so a card whose face is its
    /// drag-out handle (QuickAccessWindow) keeps that. Without it nothing here moves the window:
    /// it stays where <see cref="Place"/> puts it unless its own code drags it (RecordingBar).</para>
    /// </summary>
    public static void MakeToolWindow(Window window, bool clickThrough = false, bool topmost = true,
        bool noActivate = false, bool toolWindow = true, bool dragEnabled = false)
    {
        long add = (toolWindow ? WS_EX_TOOLWINDOW : 0)
                   | (clickThrough ? WS_EX_TRANSPARENT | WS_EX_LAYERED : 0)
                   | (noActivate ? WS_EX_NOACTIVATE : 0);
        AddExStyle(window, add);
        window.Topmost = topmost;

        // Removed first, so a second call does not start two drags per press.
        window.MouseLeftButtonDown -= DragFromBackground;
        if (dragEnabled)
            window.MouseLeftButtonDown += DragFromBackground;
    }

    /// <summary>
    /// Lets all mouse input pass through the window to whatever is below it (WS_EX_TRANSPARENT).
    /// Meant for windows with AllowsTransparency, which WPF makes layered already: a plain window
    /// given WS_EX_LAYERED stays invisible until its opacity is set.
    /// </summary>
    public static void MakeClickThrough(Window window) => AddExStyle(window, WS_EX_TRANSPARENT | WS_EX_LAYERED);

    static void AddExStyle(Window window, long add)
    {
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        long style = GetWindowLongPtr(hwnd, GwlExStyle);
        if (add == 0 || (style & add) == add)
            return;
        SetWindowLongPtr(hwnd, GwlExStyle, (nint)(style | add));
        // Windows caches some styles until it is told the frame changed.
        SetWindowPos(hwnd, 0, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    static void DragFromBackground(object sender, MouseButtonEventArgs e)
    {
        var window = (Window)sender;
        // A press inside the content belongs to the content; only the window's own background
        // (its template, around the content) moves it.
        if (window.Content is Visual content && e.OriginalSource is DependencyObject source
            && (source == content || !IsVisual(source) || content.IsAncestorOf(source)))
            return;
        try { window.DragMove(); }
        catch (InvalidOperationException) { /* the button was already released */ }
    }

    static bool IsVisual(DependencyObject d) => d is Visual or System.Windows.Media.Media3D.Visual3D;

    /// <summary>Per window: whether Place has put it somewhere yet, and its glide, if one runs.</summary>
    sealed class PlaceState
    {
        public bool Placed;
        public DispatcherTimer? Glide;
    }

    static readonly ConditionalWeakTable<Window, PlaceState> States = new();

    /// <summary>
    /// Puts the window at <paramref name="bounds"/>, in physical screen pixels, without activating
    /// it or changing its z-order. Everything Glimp measures (the cursor, work areas, capture
    /// areas) is in physical pixels, and WPF's own Left/Top/Width/Height cannot say "these exact
    /// pixels" on a monitor whose scale differs from the one the window is on. A window with no
    /// handle yet is given one first (it stays hidden), so the place is kept when it is shown.
    /// <para><paramref name="movable"/>: the window goes its own way after this call (the user may
    /// drag it, its code may zoom it or its content change), so the rectangle also becomes its WPF
    /// size: SizeToContent is switched off and Width/Height are set in DIPs. A countdown whose
    /// number shrinks from "10" to "9" then keeps its centred place. Without it only the native
    /// rectangle is set and WPF's sizing is left alone: a frame around an area, or a bar that grows
    /// with its status text and that its caller places again.</para>
    /// <para><paramref name="animate"/>: a window already on screen that Place has placed before
    /// glides to the new rectangle over about 150 ms instead of jumping. A first placement lands
    /// at once: the window was not yet anywhere meaningful to glide from (ResultCard slides its
    /// content in by itself).</para>
    /// </summary>
    public static void Place(Window window, Rectangle bounds, bool movable = false, bool animate = false)
    {
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        var state = States.GetOrCreateValue(window);
        state.Glide?.Stop();
        state.Glide = null;

        if (movable)
        {
            double scale = GetScaleAt(new System.Drawing.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
            window.SizeToContent = SizeToContent.Manual;
            // 462 px at scale 1.5 is 308 DIP, which WPF turns back into the same 462 px.
            window.Width = bounds.Width / scale;
            window.Height = bounds.Height / scale;
        }

        if (animate && state.Placed && window.IsVisible && GetWindowRect(hwnd, out var from))
            Glide(hwnd, state, Rectangle.FromLTRB(from.Left, from.Top, from.Right, from.Bottom), bounds);
        else
            MoveTo(hwnd, bounds);
        state.Placed = true;
    }

    static void Glide(nint hwnd, PlaceState state, Rectangle from, Rectangle to)
    {
        // 10 steps 15 ms apart, about 150 ms, eased out: quick at first, settling at the end.
        const int Steps = 10;
        int step = 0;
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        timer.Tick += (_, _) =>
        {
            double t = ++step / (double)Steps;
            double k = 1 - Math.Pow(1 - t, 3);
            int Lerp(int a, int b) => (int)Math.Round(a + (b - a) * k);
            SetWindowPos(hwnd, 0, Lerp(from.X, to.X), Lerp(from.Y, to.Y), Lerp(from.Width, to.Width),
                Lerp(from.Height, to.Height), SWP_NOACTIVATE | SWP_NOZORDER);
            if (step < Steps)
                return;
            timer.Stop();
            state.Glide = null;
            MoveTo(hwnd, to);
        };
        state.Glide = timer;
        timer.Start();
    }

    static void MoveTo(nint hwnd, Rectangle r)
    {
        // Two tries: moving onto a monitor with another scale makes Windows send WM_DPICHANGED
        // during the first call, and WPF then scales the window by the ratio of the two scales
        // (a bar sized 450 px for a 150% monitor, arriving from a 100% one, grows to 675 px). The
        // second call puts it back.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (!SetWindowPos(hwnd, 0, r.X, r.Y, r.Width, r.Height, SWP_NOACTIVATE | SWP_NOZORDER))
            {
                Log.Error($"Could not place a window at {r} (error {Marshal.GetLastWin32Error()})");
                return;
            }
            if (GetWindowRect(hwnd, out var now)
                && Rectangle.FromLTRB(now.Left, now.Top, now.Right, now.Bottom) == r)
                return;
        }
    }

    /// <summary>
    /// The scale of the monitor at a point in physical pixels: 1.0 at 96 DPI, 1.5 at 144. Each
    /// monitor has its own, so a size in DIPs is turned into pixels with the scale of the monitor
    /// it will be shown on.
    /// </summary>
    public static double GetScaleAt(System.Drawing.Point point)
    {
        nint monitor = MonitorFromPoint(new POINT { X = point.X, Y = point.Y }, MONITOR_DEFAULTTONEAREST);
        int hr = GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpiX, out _);
        if (hr == 0 && dpiX > 0)
            return dpiX / 96.0;
        Log.Error($"Could not read the monitor scale at {point} (HRESULT 0x{hr:X8}), using 100%");
        return 1.0;
    }

    /// <summary>
    /// Shows the window and brings it to the foreground. Windows lets only the app the user is
    /// working in take the foreground; Glimp runs in the background and is reached through a
    /// hotkey or the tray, so plain Activate would often just flash its taskbar button. Attaching
    /// to the input of the thread that owns the foreground window lends Glimp that right for the
    /// moment of the call.
    /// </summary>
    public static void ForceActivate(Window window)
    {
        if (!window.IsVisible)
            window.Show();
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        if (window.Activate() && GetForegroundWindow() == hwnd)
            return;

        uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        uint thisThread = GetCurrentThreadId();
        bool attached = foregroundThread != 0 && foregroundThread != thisThread
                        && AttachThreadInput(thisThread, foregroundThread, true);
        try
        {
            BringWindowToTop(hwnd);
            if (!SetForegroundWindow(hwnd))
                Log.Info("Windows did not let Glimp bring its window to the front");
            window.Activate();
        }
        finally
        {
            if (attached)
                AttachThreadInput(thisThread, foregroundThread, false);
        }
    }

    /// <summary>
    /// Dark title bar and frame, to match Glimp's dark content. Windows 10 before 20H1 does not
    /// know the attribute and keeps the light one.
    /// </summary>
    public static void UseDarkTitleBar(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        int on = 1;
        int hr = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref on, sizeof(int));
        if (hr != 0)
            Log.Info($"Dark title bar not available (HRESULT 0x{hr:X8})");
    }
}
