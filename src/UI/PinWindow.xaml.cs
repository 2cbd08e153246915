using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Glimp.Editor;
using Glimp.Native;
using Glimp.Services;
using Microsoft.Win32;

namespace Glimp.UI;

/// <summary>
/// A pinned screenshot: a frameless window floating over the desktop. CleanShot/Shottr
/// fidelity — it renders at the image's native size (logical pixels = device pixels / UI scale),
/// drags from anywhere, and zooms with the mouse wheel. Several can be pinned at once.
/// </summary>
public partial class PinWindow : Window
{
    /// <summary>
    /// Every open pin, in the order it was opened. A pin leaves the list when its window closes.
    /// </summary>
    private static readonly List<PinWindow> Pins = new();

    /// <summary>
    /// Must match the Margin of Picture in the XAML. Every size calculation adds it twice around
    /// the image.
    /// </summary>
    private const double ShadowMargin = 14;                 // 12 px + 2 px of shadow bleed each side
    private const double MinZoom = 0.10, MaxZoom = 4.0;

    private readonly BitmapSource _image;
    private readonly double _uiScale;

    private PinWindow(BitmapSource image, double uiScale)
    {
        InitializeComponent();
        _image = image;
        // A scale under 1 counts as 1, and one over 4 counts as 4. The image's DIP size is its
        // pixel size divided by this.
        _uiScale = Math.Clamp(uiScale, 1.0, 4.0);

        var brush = new ImageBrush(image) { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);   // zoom shows real pixels
        Picture.Background = brush;

        // The tag fades out over 200 ms once 900 ms pass without a new flash.
        _zoomTagTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
        _zoomTagTimer.Tick += (_, _) =>
        {
            _zoomTagTimer.Stop();
            ZoomTag.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)));
        };

        // Native handle once we have it: window style and correct placement.
        SourceInitialized += (_, _) =>
        {
            WindowHelper.MakeToolWindow(this, toolWindow: false);   // real window
            PlaceAtStart();
        };

        // Controls are subtle until the pin is hovered (Shottr/CleanShot behaviour).
        MouseEnter += (_, _) => HoverBar.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(120)));
        MouseLeave += (_, _) => HoverBar.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(120)));

        Picture.MouseLeftButtonDown += Picture_MouseLeftButtonDown;
        MouseWheel += OnMouseWheel;
        KeyDown += OnKeyDown;
    }

    // Native size in WPF device-independent pixels (what Width/Height use).
    private double ImageWidthDip => _image.PixelWidth / _uiScale;
    private double ImageHeightDip => _image.PixelHeight / _uiScale;

    private void PlaceAtStart()
    {
        var pt = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(pt).WorkingArea;
        double dpiScale = WindowHelper.GetScaleAt(pt);

        // Native size must fit on screen: if the capture is bigger than the working area, open it
        // scaled to fit and let the user zoom in from there.
        double areaWDip = area.Width / dpiScale * 0.8 - ShadowMargin * 2;
        double areaHDip = area.Height / dpiScale * 0.8 - ShadowMargin * 2;
        // Fit within 80% of the working area. E.g. a 1920×1080 area at scale 1.5 and a 3000×1500
        // px image at UI scale 1.5: there is room for 996×548 DIP against 2000×1000 DIP, so zoom =
        // min(1, 0.498, 0.548) = 0.498.
        _zoom = Math.Min(1.0, Math.Min(areaWDip / ImageWidthDip, areaHDip / ImageHeightDip));
        // MinZoom is a floor even if the window then exceeds 80% of the area.
        _zoom = Math.Max(_zoom, MinZoom);

        // Window size in device pixels. Continuing the example, (996 + 28) × 1.5 = 1536 px wide.
        int w = (int)Math.Round((ImageWidthDip * _zoom + ShadowMargin * 2) * dpiScale);
        int h = (int)Math.Round((ImageHeightDip * _zoom + ShadowMargin * 2) * dpiScale);
        // Centred on the working area. If the MinZoom floor makes the window larger than the area,
        // it starts past the area's left and top edges.
        int x = area.Left + (area.Width - w) / 2;
        int y = area.Top + (area.Height - h) / 2;
        WindowHelper.Place(this, new System.Drawing.Rectangle(x, y, w, h), true);
        // With no anchor, only Width and Height change and the origin stays.
        ApplyZoom(anchor: null);
    }

    // ---------- zoom -------------------------------------------------------------------

    private double _zoom = 1.0;

    /// <summary>Resizes the window to <paramref name="zoom"/> × the image, keeping the point under
    /// <paramref name="anchor"/> (window coordinates) fixed — or the window origin if none.</summary>
    private void ApplyZoom(Point? anchor)
    {
        // Before the first layout pass ActualWidth/Height are 0, so the requested size stands in.
        double oldW = ActualWidth > 0 ? ActualWidth : Width;
        double oldH = ActualHeight > 0 ? ActualHeight : Height;
        double newW = ImageWidthDip * _zoom + ShadowMargin * 2;
        double newH = ImageHeightDip * _zoom + ShadowMargin * 2;

        // Skipped when the old picture area has no width or height, which would divide by zero.
        if (anchor is { } a && oldW > ShadowMargin * 2 && oldH > ShadowMargin * 2)
        {
            // (a − ShadowMargin) / (oldW − 2·ShadowMargin) is the fraction of the picture under the
            // cursor, which must stay put — solve that for the new origin.
            double fx = (a.X - ShadowMargin) / (oldW - ShadowMargin * 2);
            double fy = (a.Y - ShadowMargin) / (oldH - ShadowMargin * 2);
            // E.g. old width 228 (200 of picture) with the cursor at 114 gives fx = 0.5. Growing
            // to 248 moves Left by −10, so the cursor stays over the picture's centre. A cursor
            // over the shadow margin counts as the nearest edge.
            Left += (oldW - newW) * Math.Clamp(fx, 0, 1);
            Top += (oldH - newH) * Math.Clamp(fy, 0, 1);
        }

        Width = newW;
        Height = newH;
    }

    private void SetZoom(double zoom, Point? anchor)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        // Wheel steps past a zoom limit end here too, so the tag does not flash at the clamp.
        if (Math.Abs(zoom - _zoom) < 0.001) return;
        _zoom = zoom;
        ApplyZoom(anchor);
        // P0 multiplies by 100 and rounds, so 0.498 shows as 50% in the current culture's format.
        FlashTag($"{_zoom:P0}");
    }

    private readonly DispatcherTimer _zoomTagTimer;

    private void FlashTag(string text)
    {
        ZoomText.Text = text;
        // Drop any running fade so the local opacity value takes effect again.
        ZoomTag.BeginAnimation(OpacityProperty, null);
        ZoomTag.Opacity = 1;
        _zoomTagTimer.Stop();   // also restarts the countdown on repeated zooms
        _zoomTagTimer.Start();
    }

    private void Picture_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click of a double-click has already begun and ended a drag. The second click
        // closes the pin.
        if (e.ClickCount == 2) { Close(); return; }
        try { DragMove(); } catch (InvalidOperationException) { /* capture/move race */ }
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        // One wheel notch is 120, and finer wheels give fractional steps. A plain wheel zooms ×1.1
        // per notch up and ÷1.1 per notch down, around the cursor.
        double steps = e.Delta / 120.0;
        // Ctrl+wheel changes opacity by 0.10 per notch, which is MinZoom's value.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            SetOpacity(Opacity + steps * MinZoom);
        else
            SetZoom(_zoom * Math.Pow(1.1, steps), e.GetPosition(this));
    }

    // ---------- keys -------------------------------------------------------------------

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Only C and S need Ctrl. Esc, E, 0 and +/- act with or without modifiers.
        bool mod = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.C when mod: Copy(); break;
            case Key.S when mod: SaveAs(); break;
            case Key.E: Edit(); break;                           // E edits the pinned capture
            case Key.D0 or Key.NumPad0: SetZoom(1.0, null); break;   // actual size
            case Key.OemPlus or Key.Add: SetZoom(_zoom * 1.1, null); break;
            case Key.OemMinus or Key.Subtract: SetZoom(_zoom / 1.1, null); break;
            // Unlisted keys stay unhandled for other handlers.
            default: return;
        }
        e.Handled = true;
    }

    private void SetOpacity(double value)
    {
        // Any opacity set through here stays between 0.2 and 1.0.
        Opacity = Math.Clamp(value, 0.2, 1.0);
        // The checks are rebuilt on every change. A menu click toggles a checkable item before
        // this runs, and wheel values such as 0.9 leave no preset checked.
        Opacity100.IsChecked = Math.Abs(Opacity - 1.0) < 0.01;
        Opacity75.IsChecked = Math.Abs(Opacity - 0.75) < 0.01;
        Opacity50.IsChecked = Math.Abs(Opacity - 0.50) < 0.01;
        FlashTag($"Opacity {Opacity:P0}");
    }

    // ---------- actions ----------------------------------------------------------------

    private void Copy()
    {
        // The tag only flashes when the clipboard write reports success.
        if (ImageOutput.CopyToClipboard(_image))
            FlashTag("Copied");
    }

    private void SaveAs()
    {
        var dlg = new SaveFileDialog
        {
            FileName = $"Glimp {DateTime.Now:yyyy-MM-dd} at {DateTime.Now:HH.mm.ss}.png",
            InitialDirectory = App.Settings.SaveFolder,
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg",
            DefaultExt = ".png",
            AddExtension = true
        };
        if (dlg.ShowDialog(this) != true) return;
        // A failed save is logged and reported through the tray icon when there is one. The pin
        // stays open.
        try { ImageOutput.SaveAs(_image, dlg.FileName); FlashTag("Saved"); }
        catch (Exception err) { Log.Error("Save pin failed", err); App.Tray?.Notify("Could not save", err.Message, error: true); }
    }

    private void Edit()
    {
        // Same image at the same scale, so it edits at the same apparent size. No source path
        // (it came from the screen), so Ctrl+S defaults to the save folder.
        EditorWindow.Open(_image, sourcePath: null, uiScale: _uiScale);
        // The editor takes over the capture, so the pin goes away.
        Close();
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => Copy();
    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveAs();
    private void Edit_Click(object sender, RoutedEventArgs e) => Edit();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void CloseAll_Click(object sender, RoutedEventArgs e) => CloseAll();
    private void ActualSize_Click(object sender, RoutedEventArgs e) => SetZoom(1.0, null);

    private void Opacity_Click(object sender, RoutedEventArgs e)
    {
        // Tags are parsed with the invariant culture, so "0.75" reads the same under comma-decimal
        // cultures.
        if (sender is System.Windows.Controls.MenuItem mi && mi.Tag is string tag &&
            double.TryParse(tag, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var opacity))
            SetOpacity(opacity);
    }

    public static int Count => Pins.Count;

    public static PinWindow Pin(BitmapSource image, double uiScale)
    {
        var pin = new PinWindow(image, uiScale);
        Pins.Add(pin);
        // Keeps Count in step with the open pins, whichever way a pin closes.
        pin.Closed += (_, _) => Pins.Remove(pin);
        pin.Show();
        // Activate right away so the first Ctrl+C/Ctrl+S/Esc goes to the pin.
        WindowHelper.ForceActivate(pin);
        return pin;
    }

    public static void CloseAll()
    {
        // Iterates a snapshot because each Close removes the pin from Pins through its Closed
        // handler.
        foreach (var pin in Pins.ToList()) pin.Close();
    }
}
