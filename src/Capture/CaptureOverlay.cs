using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Glimp.Native;
using Glimp.Services;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using Shapes = System.Windows.Shapes;
using WinForms = System.Windows.Forms;

namespace Glimp.Capture;

/// <summary>
/// The full-screen overlay on which the user picks an area (<see cref="OverlayMode.Capture"/>),
/// a colour (<see cref="OverlayMode.Color"/>) or measures something (<see cref="OverlayMode.Ruler"/>).
/// It shows a picture of the screen read just before it opened, not the live screen, so an open
/// menu or a hover state stays as it was and what is picked is exactly what the user saw.
/// <para>One window covers the whole virtual screen. A window has one DPI even when it spans
/// monitors with different scales, so everything is drawn on a canvas shrunk by the window's own
/// scale: one canvas unit is one physical pixel on every monitor, the picture shows 1:1, and the
/// cursor, <see cref="Screen"/>, <see cref="WindowFinder"/> and the answer all use the same
/// physical virtual-screen pixels. Text and marks are sized with the scale of the monitor under
/// the mouse, so they read the same size on each.</para>
/// </summary>
public sealed class CaptureOverlay : Window
{
    /// <summary>
    /// A press that moves fewer pixels than this on both axes is a click, so a slightly shaky
    /// click still takes the window under it: 3 px of wobble is a click, 4 px starts a drag.
    /// </summary>
    const int DragThreshold = 4;

    /// <summary>
    /// The magnifier shows 11 × 11 screen pixels, an odd number so one sits in the middle, each
    /// drawn 10 DIP wide: a 110 DIP square, 165 px on a 150 % monitor.
    /// </summary>
    const int LensPixels = 11;
    const double LensZoom = 10;

    /// <summary>
    /// How far a colour channel may stray before the ruler calls it an edge. Anti-aliasing and
    /// the steps of a gradient stay inside one area (#F0F0F0 next to #F4F4F4 differ by 4); a
    /// border, or text on its background, does not (#0067C0 next to white differs by up to 255).
    /// </summary>
    const int EdgeTolerance = 12;

    /// <summary>Over everything a capture would leave out: black at 45 % (115 of 255).</summary>
    static readonly Brush Shade = Frozen(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)));

    /// <summary>Behind the prompt and the numbers: the near-black of the scrolling-capture bar.</summary>
    static readonly Brush ChipBackground = Frozen(new SolidColorBrush(Color.FromArgb(235, 20, 23, 31)));

    readonly OverlayMode _mode;
    readonly Rectangle _screen;
    readonly byte[] _pixels;
    readonly List<WindowInfo> _windows;
    /// <summary>
    /// Completed from the Closed event; its continuations (saving, the clipboard, new windows) run
    /// afterwards from the dispatcher, not inside the closing window's event.
    /// </summary>
    readonly TaskCompletionSource<Rectangle?> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    readonly Canvas _surface;
    readonly RectangleGeometry _hole = new();
    readonly Shapes.Rectangle _outline;
    readonly Shapes.Line _across;
    readonly Shapes.Line _down;
    readonly ImageBrush _lensBrush;
    readonly Shapes.Rectangle _lens;
    readonly Shapes.Rectangle _lensCentre;
    readonly Border _label;
    readonly Border _prompt;
    readonly string _promptText;

    /// <summary>Where the left button went down on the overlay; null while it is up.</summary>
    Point? _pressAt;
    bool _dragging;
    /// <summary>
    /// Ruler: the last box dragged. It stays up after the button is let go, so its numbers can be
    /// read, until the next press.
    /// </summary>
    Rectangle? _box;
    Rectangle? _picked;
    bool _finished;

    /// <summary>
    /// <paramref name="pixels"/> is the picture of <paramref name="screen"/> (the virtual screen)
    /// as top-down rows of 4 bytes a pixel, read just before; <paramref name="prompt"/> shows at
    /// the top of the monitor under the mouse.
    /// </summary>
    public CaptureOverlay(OverlayMode mode, Rectangle screen, byte[] pixels, string prompt)
    {
        _mode = mode;
        _screen = screen;
        _pixels = pixels;
        _promptText = prompt;
        // Listed now, before the overlay shows, so it never offers itself; topmost first, so the
        // first window that holds a point is the one the user saw there. Windows kept out of the
        // picture (WDA_EXCLUDEFROMCAPTURE: Glimp's own bars, frames and cards, or another app's)
        // are not offered either; a pinned capture or the editor is in the picture, so it is offered.
        _windows = mode == OverlayMode.Capture
            ? WindowFinder.GetVisibleWindows()
                .Where(w => !NativeMethods.GetWindowDisplayAffinity(w.Handle, out uint affinity)
                    || affinity != NativeMethods.WDA_EXCLUDEFROMCAPTURE)
                .ToList()
            : [];

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        FontFamily = (FontFamily)FindResource("UiFont");
        var accent = (Brush)FindResource("AccentBrush");

        var picture = new Image
        {
            Source = CaptureService.ToBitmap(pixels, screen.Width, screen.Height),
            Width = screen.Width,
            Height = screen.Height,
        };
        // Drawn 1:1; nearest-neighbour keeps it sharp should the window's scale round unevenly.
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.NearestNeighbor);

        // The shade covers the whole screen except the hole, the area a click or drag would take.
        var shade = new Shapes.Path
        {
            Fill = Shade,
            Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children = { new RectangleGeometry(new Rect(0, 0, screen.Width, screen.Height)), _hole },
            },
            Visibility = mode == OverlayMode.Capture ? Visibility.Visible : Visibility.Collapsed,
        };
        _outline = new Shapes.Rectangle { Stroke = accent, Visibility = Visibility.Collapsed };
        // One pixel wide and on pixel centres, so each line covers exactly the pixels measured.
        _across = new Shapes.Line { Stroke = accent, StrokeThickness = 1, Visibility = Visibility.Collapsed };
        _down = new Shapes.Line { Stroke = accent, StrokeThickness = 1, Visibility = Visibility.Collapsed };

        // Picture units are pixels (96 DPI), so the viewbox is set in screen pixels.
        _lensBrush = new ImageBrush(picture.Source) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        _lens = new Shapes.Rectangle { Fill = _lensBrush, Stroke = Brushes.White, Visibility = Visibility.Collapsed };
        // Each magnified pixel a sharp square, not a blur.
        RenderOptions.SetBitmapScalingMode(_lens, BitmapScalingMode.NearestNeighbor);
        _lensCentre = new Shapes.Rectangle { Visibility = Visibility.Collapsed };

        _label = Chip();
        _prompt = Chip();

        _surface = new Canvas
        {
            Width = screen.Width,
            Height = screen.Height,
            // Pinned to the window's corner, so picture pixel (0, 0) is the screen's first pixel
            // even when the shrunk canvas and the window differ by a rounding.
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true,
            Children = { picture, shade, _outline, _across, _down, _lens, _lensCentre, _label, _prompt },
        };
        Content = _surface;

        SourceInitialized += (_, _) =>
        {
            // Out of Alt+Tab and the taskbar, and out of any recording running underneath, like
            // Glimp's other floating windows; what it shows is the screen as it was anyway.
            WindowHelper.MakeToolWindow(this);
            ScreenGrabber.ExcludeFromCapture(this);
            WindowHelper.Place(this, _screen);
        };
        // The window takes the scale of the monitor that holds most of it, which placing it may
        // change, as may a monitor whose scale changes while it is open.
        DpiChanged += (_, _) => Fit();
        Loaded += (_, _) =>
        {
            Fit();
            Update();
        };
        MouseLeftButtonDown += (_, _) => OnPress();
        MouseMove += (_, _) => OnMove();
        MouseLeftButtonUp += (_, _) => OnRelease();
        // A right click and Esc leave every mode without an answer.
        MouseRightButtonUp += (_, _) => Finish(null);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Finish(null);
        };
        // Also reached when Windows closes the window (Alt+F4), which answers null.
        Closed += (_, _) => _done.TrySetResult(_picked);
    }

    /// <summary>Color: Shift was held at the click, which asks for rgb() instead of #hex.</summary>
    public bool PickedWithShift { get; private set; }

    /// <summary>
    /// Shows the overlay and completes when it closes: with the area taken (Capture), the picked
    /// pixel as a 1 × 1 area (Color), or null when it was cancelled, and always for the ruler,
    /// which only shows.
    /// </summary>
    public Task<Rectangle?> PickAsync()
    {
        // A shortcut leaves another app in front, and Esc must reach the overlay.
        WindowHelper.ForceActivate(this);
        Focus();
        return _done.Task;
    }

    /// <summary>The colour of the picture at a point in virtual-screen pixels.</summary>
    public Color ColorAt(Point p)
    {
        // Rows of Width pixels, 4 bytes each, blue first: on a 1920 px wide screen at (0, 0),
        // pixel (2, 1) starts at byte (1 × 1920 + 2) × 4 = 7688.
        int i = ((p.Y - _screen.Y) * _screen.Width + p.X - _screen.X) * 4;
        return Color.FromRgb(_pixels[i + 2], _pixels[i + 1], _pixels[i]);
    }

    /// <summary>The picture of <paramref name="area"/>, which lies on the screen, as top-down rows of 4 bytes a pixel.</summary>
    public byte[] Crop(Rectangle area)
    {
        int rowBytes = area.Width * 4;
        var part = new byte[rowBytes * area.Height];
        for (int row = 0; row < area.Height; row++)
            Buffer.BlockCopy(_pixels, ((area.Y - _screen.Y + row) * _screen.Width + area.X - _screen.X) * 4,
                part, row * rowBytes, rowBytes);
        return part;
    }

    void OnPress()
    {
        _pressAt = CursorAt();
        _dragging = false;
        _box = null;
        Update();
    }

    void OnMove()
    {
        if (_pressAt is { } from && !_dragging)
        {
            var p = CursorAt();
            _dragging = Math.Abs(p.X - from.X) >= DragThreshold || Math.Abs(p.Y - from.Y) >= DragThreshold;
        }
        Update();
    }

    void OnRelease()
    {
        // A release whose press came before the overlay opened is no click on it.
        if (_pressAt is not { } from) return;
        var p = CursorAt();
        Rectangle? dragged = _dragging ? Span(from, p) : null;
        _pressAt = null;
        _dragging = false;

        switch (_mode)
        {
            case OverlayMode.Capture:
                Finish(dragged ?? TargetAt(p));
                break;
            case OverlayMode.Color:
                PickedWithShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                Finish(new Rectangle(p.X, p.Y, 1, 1));
                break;
            case OverlayMode.Ruler:
                // A click without a drag clears the box and goes back to finding edges.
                _box = dragged;
                Update();
                break;
        }
    }

    void Finish(Rectangle? picked)
    {
        // Closing a window twice throws, and a right click may follow Esc.
        if (_finished) return;
        _finished = true;
        _picked = picked;
        Close();
    }

    /// <summary>Redraws the marks for the mouse where it is now.</summary>
    void Update()
    {
        var p = CursorAt();
        double scale = WindowHelper.GetScaleAt(p);
        Rectangle? dragged = _dragging && _pressAt is { } from ? Span(from, p) : null;
        switch (_mode)
        {
            case OverlayMode.Capture:
                ShowArea(dragged ?? TargetAt(p), scale);
                break;
            case OverlayMode.Color:
                ShowLens(p, scale);
                break;
            case OverlayMode.Ruler:
                if ((dragged ?? _box) is { } box) ShowArea(box, scale);
                else ShowEdges(p, scale);
                break;
        }
        ShowPrompt(p, scale);
    }

    /// <summary>What a click at <paramref name="p"/> takes: the topmost window there, cut to the screen, else the monitor (a click on the desktop).</summary>
    Rectangle TargetAt(Point p)
    {
        foreach (var window in _windows)
            if (window.Bounds.Contains(p))
                return Rectangle.Intersect(window.Bounds, _screen);
        return Screen.FromPoint(p).Bounds;
    }

    /// <summary>Outlines an area and shows its size; in Capture mode the shade leaves it clear.</summary>
    void ShowArea(Rectangle area, double scale)
    {
        var r = ToSurface(area);
        _hole.Rect = r;
        // The outline lies just outside the area, so it hides none of the pixels taken: 2 DIP,
        // 3 px at 150 %.
        double t = Math.Max(1, Math.Round(2 * scale));
        _outline.StrokeThickness = t;
        _outline.Width = r.Width + 2 * t;
        _outline.Height = r.Height + 2 * t;
        Canvas.SetLeft(_outline, r.X - t);
        Canvas.SetTop(_outline, r.Y - t);
        _outline.Visibility = Visibility.Visible;
        _across.Visibility = _down.Visibility = Visibility.Collapsed;

        var size = Fill(_label, $"{area.Width} × {area.Height} px", 12, scale);
        // Above the top-left corner; inside it when the area starts at the top of the screen.
        double top = r.Y - t - size.Height - 4 * scale;
        Put(_label, r.X - t, top >= 0 ? top : r.Y + 4 * scale, size);
    }

    /// <summary>
    /// Ruler: from the pixel under the mouse, walks left, right, up and down while the colour
    /// stays within <see cref="EdgeTolerance"/> of it, and shows the two runs and their lengths.
    /// </summary>
    void ShowEdges(Point p, double scale)
    {
        var c = ColorAt(p);
        int left = p.X, right = p.X, top = p.Y, bottom = p.Y;
        while (left > _screen.Left && Near(ColorAt(new Point(left - 1, p.Y)), c)) left--;
        while (right < _screen.Right - 1 && Near(ColorAt(new Point(right + 1, p.Y)), c)) right++;
        while (top > _screen.Top && Near(ColorAt(new Point(p.X, top - 1)), c)) top--;
        while (bottom < _screen.Bottom - 1 && Near(ColorAt(new Point(p.X, bottom + 1)), c)) bottom++;
        // Both end pixels count: a button drawn from x = 100 to x = 219 is 120 px wide.
        int width = right - left + 1;
        int height = bottom - top + 1;

        // Through the middle of the mouse's pixel row and column, from the first pixel's left
        // edge to the last one's right edge.
        double y = p.Y - _screen.Y + 0.5;
        double x = p.X - _screen.X + 0.5;
        (_across.X1, _across.Y1, _across.X2, _across.Y2) = (left - _screen.X, y, right + 1 - _screen.X, y);
        (_down.X1, _down.Y1, _down.X2, _down.Y2) = (x, top - _screen.Y, x, bottom + 1 - _screen.Y);
        _across.Visibility = _down.Visibility = Visibility.Visible;
        _outline.Visibility = Visibility.Collapsed;

        var size = Fill(_label, $"{width} × {height} px", 12, scale);
        Put(_label, x + 16 * scale, y + 16 * scale, size);
    }

    /// <summary>Color: the magnifier next to the mouse, and the colour of the pixel in its middle.</summary>
    void ShowLens(Point p, double scale)
    {
        var c = ColorAt(p);
        int half = LensPixels / 2;
        // Whole pixels per magnified pixel, so all are drawn equally wide: 10 DIP is 15 px at 150 %.
        double cell = Math.Round(LensZoom * scale);
        double size = cell * LensPixels;
        _lensBrush.Viewbox = new Rect(p.X - _screen.X - half, p.Y - _screen.Y - half, LensPixels, LensPixels);
        _lens.Width = _lens.Height = size;
        _lens.StrokeThickness = Math.Max(1, Math.Round(scale));

        var labelSize = Fill(_label, $"#{c.R:X2}{c.G:X2}{c.B:X2}   rgb({c.R}, {c.G}, {c.B})", 12, scale);
        // Below and right of the mouse, 20 DIP away; on the other side where the monitor ends.
        var monitor = Screen.FromPoint(p).Bounds;
        double gap = 20 * scale;
        double height = size + 4 * scale + labelSize.Height;
        double left = p.X + gap + size > monitor.Right ? p.X - gap - size : p.X + gap;
        double top = p.Y + gap + height > monitor.Bottom ? p.Y - gap - height : p.Y + gap;
        left -= _screen.X;
        top -= _screen.Y;
        Canvas.SetLeft(_lens, left);
        Canvas.SetTop(_lens, top);
        _lens.Visibility = Visibility.Visible;

        // Black around a light centre pixel, white around a dark one, so the mark always shows;
        // luma 0.299 R + 0.587 G + 0.114 B, over 128 is light.
        _lensCentre.Stroke = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 128 ? Brushes.Black : Brushes.White;
        _lensCentre.StrokeThickness = Math.Max(1, Math.Round(scale));
        _lensCentre.Width = _lensCentre.Height = cell;
        Canvas.SetLeft(_lensCentre, left + half * cell);
        Canvas.SetTop(_lensCentre, top + half * cell);
        _lensCentre.Visibility = Visibility.Visible;

        Put(_label, left, top + size + 4 * scale, labelSize);
    }

    /// <summary>The prompt at the top of the monitor under the mouse; out of the way during a drag.</summary>
    void ShowPrompt(Point p, double scale)
    {
        if (_dragging || _promptText.Length == 0)
        {
            _prompt.Visibility = Visibility.Collapsed;
            return;
        }
        var monitor = Screen.FromPoint(p).Bounds;
        var size = Fill(_prompt, _promptText, 14, scale);
        Put(_prompt, monitor.X - _screen.X + (monitor.Width - size.Width) / 2, monitor.Y - _screen.Y + 24 * scale, size);
    }

    /// <summary>Shrinks the canvas by the window's scale, so one canvas unit is one screen pixel.</summary>
    void Fit()
    {
        // At 150 % one DIP is 1.5 px: a 3840 px wide canvas becomes 2560 DIP, the window's width.
        var dpi = VisualTreeHelper.GetDpi(this);
        _surface.LayoutTransform = new ScaleTransform(1 / dpi.DpiScaleX, 1 / dpi.DpiScaleY);
    }

    /// <summary>The mouse in physical virtual-screen pixels, kept on the picture.</summary>
    Point CursorAt()
    {
        var p = WinForms.Cursor.Position;
        return new Point(Math.Clamp(p.X, _screen.Left, _screen.Right - 1), Math.Clamp(p.Y, _screen.Top, _screen.Bottom - 1));
    }

    Rect ToSurface(Rectangle area) => new(area.X - _screen.X, area.Y - _screen.Y, area.Width, area.Height);

    /// <summary>Puts a chip at (x, y) on the canvas, moved in where it would stick out.</summary>
    void Put(UIElement element, double x, double y, Size size)
    {
        Canvas.SetLeft(element, Math.Clamp(x, 0, Math.Max(0, _screen.Width - size.Width)));
        Canvas.SetTop(element, Math.Clamp(y, 0, Math.Max(0, _screen.Height - size.Height)));
    }

    /// <summary>The area between two corners, both pixels included: from x = 10 to x = 19 is 10 px wide.</summary>
    static Rectangle Span(Point a, Point b) => Rectangle.FromLTRB(
        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1);

    static bool Near(Color a, Color b) =>
        Math.Abs(a.R - b.R) <= EdgeTolerance && Math.Abs(a.G - b.G) <= EdgeTolerance && Math.Abs(a.B - b.B) <= EdgeTolerance;

    static Border Chip() => new()
    {
        Background = ChipBackground,
        Child = new TextBlock { Foreground = Brushes.White },
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Sets a chip's text and sizes it for the monitor's scale: a 12 DIP font is 18 px at 150 %.
    /// Returns its size on the canvas.
    /// </summary>
    static Size Fill(Border chip, string text, double fontSize, double scale)
    {
        var block = (TextBlock)chip.Child;
        block.Text = text;
        block.FontSize = fontSize * scale;
        chip.Padding = new Thickness(10 * scale, 5 * scale, 10 * scale, 5 * scale);
        chip.CornerRadius = new CornerRadius(6 * scale);
        chip.Visibility = Visibility.Visible;
        chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return chip.DesiredSize;
    }

    static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
