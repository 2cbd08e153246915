using System.Windows.Media;
using System.Windows.Media.Imaging;
using Glimp.Capture;
using Glimp.Editor;
using Glimp.Native;
using Glimp.Recording;
using Glimp.UI;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;
using SystemInformation = System.Windows.Forms.SystemInformation;
using WinForms = System.Windows.Forms;

namespace Glimp.Services;

/// <summary>
/// Every job that takes a picture of the screen, from the shortcuts (App), the tray menu, the
/// scrolling capture, the recorder and the quick-access card. Each job reads the screen once:
/// the area tools read it whole and let the user pick on that frozen picture in a
/// <see cref="CaptureOverlay"/>, the others read just the area they want.
/// <para>The <c>delay</c> several jobs take is in milliseconds before the screen is read, so
/// the tray menu that started the job is gone from it: the shortcuts pass 0, the menu 150.</para>
/// </summary>
public static class CaptureService
{
    /// <summary>
    /// True while a job holds the screen, from before it reads it until its overlay closes. A
    /// shortcut pressed meanwhile would photograph the open overlay, so it does nothing then.
    /// </summary>
    static bool _busy;

    /// <summary>The user drags or clicks an area; it is remembered for <see cref="RepeatLastArea"/> and delivered.</summary>
    public static async void CaptureArea(int delay)
    {
        try
        {
            var area = await SelectAsync(
                "Drag an area  ·  click a window  ·  click the desktop for the whole screen  ·  Esc cancels", delay);
            if (area is null) return;
            App.Settings.LastCaptureArea = AppSettings.SavedArea.From(area.ScreenArea);
            App.Settings.Save();
            Deliver(area);
        }
        catch (Exception ex) { Report("Capture failed", ex); }
    }

    /// <summary>The monitor under the mouse when the job starts, delivered.</summary>
    public static async void CaptureFullscreen(int delay)
    {
        try
        {
            var monitor = Screen.FromPoint(WinForms.Cursor.Position).Bounds;
            if (await GrabAsync(monitor, delay) is { } shot)
                Deliver(shot);
        }
        catch (Exception ex) { Report("Capture failed", ex); }
    }

    /// <summary>The last area taken with <see cref="CaptureArea"/> again, without the overlay.</summary>
    public static async void RepeatLastArea(int delay)
    {
        try
        {
            if (App.Settings.LastCaptureArea is not { } saved)
            {
                App.Tray?.Notify("No area to repeat yet",
                    "Capture an area first; this then captures the same area again.");
                return;
            }
            // The area is kept across launches, and the monitor it was on may be gone since: only
            // the part still on a screen is read.
            var area = Rectangle.Intersect(saved.ToRectangle(), SystemInformation.VirtualScreen);
            if (area.IsEmpty)
            {
                App.Tray?.Notify("The last area is off screen",
                    "It was on a monitor that is not there now. Capture a new area.");
                return;
            }
            if (await GrabAsync(area, delay) is { } shot)
                Deliver(shot);
        }
        catch (Exception ex) { Report("Capture failed", ex); }
    }

    /// <summary>Counts down the self-timer, then captures an area; a cancelled countdown does nothing.</summary>
    public static async void CaptureWithTimer()
    {
        try
        {
            // The countdown has closed itself and waited for the screen to repaint, so no delay.
            if (await SelfTimerWindow.CountDownAsync(App.Settings.SelfTimerSeconds))
                CaptureArea(0);
        }
        catch (Exception ex) { Report("Timed capture failed", ex); }
    }

    /// <summary>The user drags over some text; it is read offline and copied.</summary>
    public static async void CaptureText(int delay)
    {
        try
        {
            if (await SelectAsync("Drag over the text to copy  ·  Esc cancels", delay) is { } area)
                await CopyTextFrom(area.Image, area.WorkArea);
        }
        catch (Exception ex) { Report("Text capture failed", ex); }
    }

    /// <summary>
    /// The user drags over a QR code; its text is copied and shown. A link is only shown, never
    /// opened: the card offers that, after the user has seen the address.
    /// </summary>
    public static async void ReadQrCode(int delay)
    {
        try
        {
            if (await SelectAsync("Drag over the QR code  ·  Esc cancels", delay) is not { } area) return;
            // ZXing blends each pixel with white by its fourth byte, which a screen read leaves as
            // it likes (often 0, which would read as all white); converting to Bgra32 makes every
            // pixel opaque.
            var opaque = new FormatConvertedBitmap(area.Image, PixelFormats.Bgra32, null, 0);
            int width = opaque.PixelWidth, height = opaque.PixelHeight;
            var bgra = new byte[width * height * 4];
            opaque.CopyPixels(bgra, width * 4, 0);
            // The thorough search can take a moment on a large area, so it runs off the UI thread.
            var texts = await Task.Run(() => QrService.Decode(bgra, width, height));
            if (texts.Count == 0)
            {
                ResultCard.ShowMessage("No QR code found",
                    "Drag over the whole code, with a little margin around it.", area.WorkArea);
                return;
            }
            ImageOutput.CopyText(string.Join(Environment.NewLine, texts));
            ResultCard.ShowQr(texts, area.WorkArea);
        }
        catch (Exception ex) { Report("Reading the QR code failed", ex); }
    }

    /// <summary>A magnifier on the frozen screen; a click copies the colour under it.</summary>
    public static async void PickColor()
    {
        try
        {
            await ExclusiveAsync(async () =>
            {
                var (overlay, picked) = await OverlayAsync(OverlayMode.Color,
                    "Click copies #hex  ·  Shift+click copies rgb()  ·  Esc cancels", 0);
                if (picked is not { } pixel) return;
                var color = overlay.ColorAt(pixel.Location);
                ImageOutput.CopyText(overlay.PickedWithShift
                    ? $"rgb({color.R}, {color.G}, {color.B})"
                    : $"#{color.R:X2}{color.G:X2}{color.B:X2}");
                ResultCard.ShowColor(color, Screen.FromPoint(pixel.Location).WorkingArea);
            });
        }
        catch (Exception ex) { Report("Color picker failed", ex); }
    }

    /// <summary>The ruler on the frozen screen, until Esc; it only shows, so there is nothing to deliver.</summary>
    public static async void MeasureScreen()
    {
        try
        {
            await ExclusiveAsync(() => OverlayAsync(OverlayMode.Ruler, "Drag to measure a box  ·  Esc closes", 0));
        }
        catch (Exception ex) { Report("Screen ruler failed", ex); }
    }

    public static void Record() => RecordingSession.Toggle();

    public static void CaptureScrolling() => ScrollingCapture.Start();

    /// <summary>
    /// Lets the user pick an area for another tool (scrolling capture, recording); null when they
    /// cancel, or when another job has the screen. Failures reach the caller.
    /// </summary>
    public static Task<CaptureResult?> SelectAreaAsync(string prompt) => SelectAsync(prompt, 0);

    /// <summary>
    /// Hands a finished picture to the user the way the settings ask: beautified when that is on
    /// for every capture, saved, copied, remembered in the history, then opened in the editor or
    /// shown on a quick-access card. Failures reach the caller.
    /// </summary>
    public static void Deliver(CaptureResult result)
    {
        var image = result.Image;
        // Rendered at the monitor's scale, so padding and corners look as they do in the editor.
        var beautified = App.Settings.Beautify.ApplyToEveryCapture
            ? App.Settings.Beautify.Compose(image, result.Scale)
            : null;
        var now = DateTime.Now;
        var item = new CaptureItem
        {
            Image = image,
            Beautified = beautified,
            // The file holds what the user shares: the beautified picture when there is one.
            FilePath = ImageOutput.SaveAuto(beautified ?? image, now),
            CreatedAt = now,
            WorkArea = result.WorkArea,
            Scale = result.Scale,
        };
        if (App.Settings.CopyToClipboard)
            ImageOutput.CopyToClipboard(item.Output);
        CaptureHistory.Add(item);
        Log.Info($"Captured {image.PixelWidth}x{image.PixelHeight} to {item.FilePath}");

        // The raw picture goes to the editor, marked as beautified, as the quick-access card does,
        // so its backdrop toggle starts lit and a save does not pad the picture twice.
        if (App.Settings.OpenEditorAfterCapture)
            EditorWindow.Open(image, item.FilePath, result.Scale, beautified is not null);
        else if (App.Settings.ShowQuickAccess)
            QuickAccessManager.Show(item);
    }

    /// <summary>
    /// Reads the text in a picture (a fresh area or a quick-access card) with Windows' own
    /// recognizer, copies it and shows it. Failures reach the caller.
    /// </summary>
    public static async Task CopyTextFrom(BitmapSource image, Rectangle workArea)
    {
        var result = await OcrService.RecognizeAsync(image);
        if (result is null)
        {
            ResultCard.ShowMessage("Text recognition is not available", OcrService.MissingLanguageMessage, workArea);
            return;
        }
        if (string.IsNullOrWhiteSpace(result.Text))
        {
            ResultCard.ShowMessage("No text found",
                "Nothing readable in that area. Try a larger area, or text with more contrast.", workArea);
            return;
        }
        ImageOutput.CopyText(result.Text);
        ResultCard.ShowText(result.Text, workArea);
    }

    /// <summary>The overlay in Capture mode after <paramref name="delay"/>; the picked part of the picture, or null.</summary>
    static async Task<CaptureResult?> SelectAsync(string prompt, int delay)
    {
        CaptureResult? result = null;
        await ExclusiveAsync(async () =>
        {
            var (overlay, picked) = await OverlayAsync(OverlayMode.Capture, prompt, delay);
            if (picked is { } area)
                result = ResultOf(overlay.Crop(area), area);
        });
        return result;
    }

    /// <summary>Reads <paramref name="area"/> after <paramref name="delay"/>, without an overlay; null when another job has the screen.</summary>
    static async Task<CaptureResult?> GrabAsync(Rectangle area, int delay)
    {
        CaptureResult? result = null;
        await ExclusiveAsync(async () => result = ResultOf(await ReadScreenAsync(area, delay), area));
        return result;
    }

    /// <summary>
    /// Runs a job that reads the screen, with the steps every such job shares: a running
    /// self-timer is cancelled, since this capture replaces it, and the quick-access cards are
    /// hidden for the read and the overlay and brought back after, even on failure.
    /// </summary>
    static async Task ExclusiveAsync(Func<Task> job)
    {
        SelfTimerWindow.CancelCurrent();
        if (_busy) return;
        _busy = true;
        try
        {
            await QuickAccessManager.HideForCaptureAsync();
            await job();
        }
        finally
        {
            QuickAccessManager.RestoreAfterCapture();
            _busy = false;
        }
    }

    /// <summary>
    /// Reads the whole virtual screen after <paramref name="delay"/> and shows the overlay on it;
    /// completes when the overlay closes, with the overlay (which holds the picture) and its answer.
    /// </summary>
    static async Task<(CaptureOverlay Overlay, Rectangle? Picked)> OverlayAsync(OverlayMode mode, string prompt, int delay)
    {
        var screen = SystemInformation.VirtualScreen;
        var overlay = new CaptureOverlay(mode, screen, await ReadScreenAsync(screen, delay), prompt);
        return (overlay, await overlay.PickAsync());
    }

    /// <summary>
    /// Reads <paramref name="area"/> (physical virtual-screen pixels) as top-down rows of 4 bytes
    /// a pixel. With the Clean desktop add-on on, the desktop icons are hidden for just this read.
    /// </summary>
    static async Task<byte[]> ReadScreenAsync(Rectangle area, int delay)
    {
        bool clean = Addons.IsOn(Addons.CleanDesktop);
        if (clean) CleanDesktop.Begin();
        try
        {
            // The menu fading out and Explorer redrawing without its icons (about 150 ms, as for a
            // recording) overlap: from the menu with Clean desktop on that is 150 ms, not 300; from a
            // shortcut, 150 ms instead of none.
            int wait = clean ? Math.Max(delay, 150) : delay;
            if (wait > 0) await Task.Delay(wait);
            // Made, used and released here on one thread, as the grabber's device contexts require.
            using var grabber = new ScreenGrabber(area, area.Width, area.Height);
            var pixels = new byte[grabber.BufferSize];
            grabber.Grab(pixels);
            return pixels;
        }
        finally
        {
            if (clean) CleanDesktop.End();
        }
    }

    /// <summary>A picture of <paramref name="area"/> with the monitor it lies on, found from its centre.</summary>
    static CaptureResult ResultOf(byte[] bgra, Rectangle area)
    {
        var centre = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        return new CaptureResult(ToBitmap(bgra, area.Width, area.Height),
            Screen.FromPoint(centre).WorkingArea, WindowHelper.GetScaleAt(centre), area);
    }

    /// <summary>
    /// Screen rows as a frozen bitmap at 96 DPI, so one screen pixel is one DIP wherever it is
    /// shown. Bgr32, since GDI leaves the fourth byte as it likes and it is no alpha.
    /// </summary>
    internal static BitmapSource ToBitmap(byte[] bgra, int width, int height)
    {
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, bgra, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    static void Report(string title, Exception ex)
    {
        Log.Error(title, ex);
        App.Tray?.Notify(title, ex.Message + " (details in glimp.log)", error: true);
    }
}
