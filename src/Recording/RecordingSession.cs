/*
 * Runs one screen recording at a time through a static current session. Toggle asks for an area,
 * then builds a session that shows the bar and the red frame. The bar's Start, Stop and Cancel go
 * through Guard, which turns any failure into a notification and a cancel. Starting creates a GIF
 * or MP4 encoder and a ScreenRecorder. Stopping finishes both, adds the file to history and may
 * show it. Cancelling stops the recording and deletes the file. The _starting and _finishing flags
 * settle a Cancel that arrives while start is still awaiting.
 */
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Media.Imaging;
using Glimp.Capture;
using Glimp.Services;
using Color = System.Windows.Media.Color;
using Screen = System.Windows.Forms.Screen;

namespace Glimp.Recording;

/// <summary>
/// Records the screen: pick an area, record to GIF or MP4, pause/resume, stop.
/// </summary>
public sealed class RecordingSession
{
    /// <summary>
    /// Set when a session is created and cleared only by that session's Close.
    /// </summary>
    private static RecordingSession? _current;
    public static bool IsActive => _current != null;

    private readonly CaptureResult _area;
    private readonly RecordingBar _bar;
    private readonly RecordingFrame _frame;
    private readonly System.Windows.Threading.DispatcherTimer _clock;

    /// <summary>
    /// Non-null only once recording has really started; until then Toggle and the bar treat the
    /// session as still in setup.
    /// </summary>
    private ScreenRecorder? _recorder;
    private IFrameEncoder? _encoder;
    private string? _path;
    private bool _gif;
    /// <summary>
    /// Set by Stop or Cancel. After that, Start and Pause do nothing and any further Stop or Cancel
    /// is ignored.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// True while start is running, so Cancel leaves deleting the file to start.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Records whether CleanDesktop.Begin ran, so Close calls End only in that case.
    /// </summary>
    private bool _desktopHidden;

    /// <summary>
    /// Nothing awaits an async void method, so every exception must be caught here.
    /// </summary>
    public static async void Toggle()
    {
        try
        {
            // Pressing the shortcut while recording stops.
            if (_current is { } running)
            {
                // A second press starts the recording if it is still in setup, and stops it if it
                // is running.
                await running.Guard(running._recorder == null ? running.StartAsync : running.StopAsync);
                return;
            }

            var area = await CaptureService.SelectAreaAsync(
                "Drag the area to record  ·  click a window  ·  click the desktop for the whole screen  ·  Esc cancels");
            // A cancelled selection, or an area under 8 pixels in either dimension, starts
            // nothing.
            if (area == null || area.ScreenArea.Width < 8 || area.ScreenArea.Height < 8)
                return;

            // Checked again because another Toggle may have created a session while the selection
            // was open.
            if (_current != null)
                return;

            _current = new RecordingSession(area);
            _current.ShowSetup();
        }
        catch (Exception ex)
        {
            Log.Error("Recording failed", ex);
            App.Tray?.Notify("Recording failed", ex.Message + " (details in glimp.log)", error: true);
            // Tears down a session that was already created before the failure.
            _current?.Close();
        }
    }

    private RecordingSession(CaptureResult area)
    {
        _area = area;

        _bar = new RecordingBar(area.ScreenArea, App.Settings.RecordFormat == "GIF", App.Settings.RecordShowPointer);
        _bar.StartRequested += () => Guard(StartAsync);
        _bar.StopRequested += () => Guard(StopAsync);
        // Pause is synchronous and has no step to guard.
        _bar.PauseRequested += TogglePause;
        _bar.CancelRequested += () => Guard(CancelAsync);

        _frame = new RecordingFrame(area.ScreenArea, area.Scale);

        // Refreshes the timer four times a second, but only once a recorder exists.
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _clock.Tick += (_, _) =>
        {
            if (_recorder != null)
                _bar.SetTime(_recorder.Elapsed);
        };
    }

    private void ShowSetup()
    {
        _frame.Show();
        _bar.Show();
        _bar.Activate();
    }

    // Runs once, however many times Start is pressed while it is setting up.
    private async Task StartAsync()
    {
        if (_recorder != null || _finishing || _starting)
            return;

        _starting = true;
        try
        {
            await StartRecordingAsync();
        }
        finally
        {
            // Cleared even when start throws, so the cancel that Guard runs afterwards deletes the
            // file itself.
            _starting = false;
        }
    }

    private async Task StartRecordingAsync()
    {
        // The bar's choices are saved as the defaults for the next recording before anything is
        // created.
        _gif = _bar.Gif;
        App.Settings.RecordFormat = _gif ? "GIF" : "MP4";
        App.Settings.RecordShowPointer = _bar.ShowPointer;
        App.Settings.Save();

        var region = _area.ScreenArea;
        string path = ImageOutput.NewCapturePath(DateTime.Now, _gif ? ".gif" : ".mp4");
        // Known early so Stop or a crash can still delete the half-written file.
        _path = path;

        IFrameEncoder encoder;
        if (_gif)
        {
            // The GIF size also depends on the display scale, while the MP4 size depends only on
            // the region.
            var (gw, gh) = GifEncoder.OutputSize(region.Width, region.Height, _area.Scale);
            encoder = new GifEncoder(path, gw, gh);
        }
        else
        {
            var (mw, mh) = Mp4Encoder.OutputSize(region.Width, region.Height);
            var mp4 = new Mp4Encoder(path, mw, mh, App.Settings.RecordFps);
            // This await and the delay below are where Cancel can arrive; the _finishing checks
            // after each handle that.
            await mp4.StartAsync();
            encoder = mp4;
        }

        try
        {
            // Starting the encoder can take a while; if Cancel came in meanwhile, don't record at all.
            if (_finishing)
            {
                await DiscardAsync(encoder, path);
                return;
            }

            // A region at most a pixel off the MP4 encoder size is trimmed to match it.
            if (!_gif && (region.Width - encoder.Width <= 1) && (region.Height - encoder.Height <= 1))
                region = new Rectangle(region.X, region.Y, encoder.Width, encoder.Height);

            // Key overlay and desktop hiding are started here; Close undoes both on every exit
            // path.
            bool keys = Addons.IsOn(Addons.ClicksAndKeys);
            if (keys)
                KeyOverlay.Start();

            if (Addons.IsOn(Addons.CleanDesktop))
            {
                CleanDesktop.Begin();
                _desktopHidden = true;
                await Task.Delay(150);        // let Explorer's window fade out, so the first frame is clean
            }

            // Checked again because the desktop delay was a second chance for Cancel to arrive.
            if (_finishing)
            {
                await DiscardAsync(encoder, path);
                return;
            }

            // The session takes ownership of the encoder only after the last cancel check, and the
            // catch below relies on that to know whether to discard it.
            _encoder = encoder;
            _recorder = new ScreenRecorder(region, encoder,
                _gif ? App.Settings.GifFps : App.Settings.RecordFps, _bar.ShowPointer)
            {
                ShowClicksAndKeys = keys
            };
        }
        catch
        {
            // Never started, so nothing else will dispose it — unless the session already owns it.
            if (_encoder == null)
                await DiscardAsync(encoder, path);
            // Rethrown so Guard logs it, notifies and cancels the session.
            throw;
        }

        _recorder.Start();
        App.Tray?.SetRecording(true);
        _bar.ShowRecording();
        _clock.Start();
        Log.Info($"Recording {(_gif ? "GIF" : "MP4")} {_encoder.Width}x{_encoder.Height} to {_path}");
    }

    private void TogglePause()
    {
        if (_recorder == null || _finishing)
            return;

        if (_recorder.IsPaused)
            _recorder.Resume();
        else
            _recorder.Pause();

        _bar.ShowPaused(_recorder.IsPaused);
        _frame.SetPaused(_recorder.IsPaused);
    }

    private async Task StopAsync()
    {
        if (_recorder == null || _encoder == null || _path == null || _finishing)
            return;

        // Set before any await, so a second Stop, a Cancel or a Pause arriving while saving is
        // ignored.
        _finishing = true;
        _clock.Stop();
        _bar.ShowSaving(_gif ? "Saving GIF..." : "Saving video...");
        _frame.Hide();

        try
        {
            await _recorder.StopAsync();
        }
        finally
        {
            // Disposed even when stopping throws. The exception then reaches Guard, which cancels
            // and deletes the file.
            _encoder.Dispose();
        }

        // Only MP4 gets a separate thumbnail file. A history item whose recorder grabbed no frame
        // falls back to the selection's image.
        var first = FirstFrame();
        string? thumb = _gif ? null : SaveThumbnail(first);

        var item = new CaptureItem
        {
            // The first frame doubles as the thumbnail.
            Image = first ?? _area.Image, FilePath = _path, CreatedAt = DateTime.Now,
            WorkArea = _area.WorkArea, Scale = _area.Scale,
            Kind = _gif ? CaptureKind.Gif : CaptureKind.Video,
            ThumbnailPath = thumb
        };
        CaptureHistory.Add(item);

        // Copies the file itself to the clipboard, not an image.
        if (App.Settings.CopyToClipboard)
            ImageOutput.CopyFiles(new[] { _path });

        if (App.Settings.ShowQuickAccess)
            UI.QuickAccessManager.Show(item);

        Log.Info($"Saved recording {_path} ({new FileInfo(_path).Length / 1024} KB)");
        Close();
    }

    private async Task CancelAsync()
    {
        if (_finishing)
            return;
        _finishing = true;
        _clock.Stop();

        try
        {
            // No recorder exists when Cancel comes during setup or while start is still awaiting.
            if (_recorder != null)
                await _recorder.StopAsync();
        }
        catch (Exception ex)
        {
            // Logged and not rethrown, because the file is deleted anyway and Close must still
            // run.
            Log.Error("Stopping a discarded recording failed", ex);
        }
        finally
        {
            // Null if start has not handed the encoder over yet; in that case start discards it
            // itself.
            _encoder?.Dispose();

            // While start is still in progress, it sees the cancel and discards the file itself.
            if (!_starting)
                TryDelete(_path);

            // Closing mid-start is fine: when start resumes it sees _finishing set and discards
            // its encoder and file.
            Close();
        }
    }

    /// <summary>Cancel while the encoder is still starting: no recorder exists yet, so finish → dispose → delete.</summary>
    private static async Task DiscardAsync(IFrameEncoder encoder, string path)
    {
        try
        {
            // A zero duration is passed because nothing worth keeping was recorded; a failure here
            // is only logged before the dispose and delete.
            await encoder.FinishAsync(TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            Log.Info("Discarded an empty recording: " + ex.Message);
        }

        encoder.Dispose();
        TryDelete(path);
    }

    private static void TryDelete(string? path)
    {
        if (path == null || !File.Exists(path))
            return;
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Error("Could not delete " + path, ex);
        }
    }

    private void Close()
    {
        // Stops the timer again because Toggle's failure path reaches Close without Stop or
        // Cancel.
        _clock.Stop();
        App.Tray?.SetRecording(false);
        KeyOverlay.Stop();
        if (_desktopHidden)
        {
            CleanDesktop.End();
            _desktopHidden = false;
        }
        _bar.Close();
        _frame.Close();
        // Clears the static slot only if it still points at this session.
        if (ReferenceEquals(_current, this))
            _current = null;
    }

    private async Task Guard(Func<Task> step)
    {
        try
        {
            await step();
        }
        catch (Exception ex)
        {
            Log.Error("Recording failed", ex);
            App.Tray?.Notify("Recording failed", ex.Message + " (details in glimp.log)", error: true);
            // Cleared so CancelAsync doesn't return early when the failure happened during Stop,
            // which had already set the flag.
            _finishing = false;
            await CancelAsync();
        }
    }

    private BitmapSource? FirstFrame()
    {
        // The first frame is encoder-sized Bgr32, 4 bytes per pixel, so the stride is the width
        // times 4.
        byte[]? pixels = _recorder?.FirstFrame;
        if (pixels == null || _encoder == null)
            return null;

        var bmp = BitmapSource.Create(_encoder.Width, _encoder.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, pixels, _encoder.Width * 4);
        // Frozen so the bitmap can be used from other threads and cannot change.
        bmp.Freeze();
        return bmp;
    }
    // Saves a copy of the first frame, at most 480 pixels wide, as the history thumbnail.
    private static string? SaveThumbnail(BitmapSource? image)
    {
        if (image == null)
            return null;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Glimp", "thumbs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");

            // Example: a 1920-pixel-wide frame gives k = 0.25 and a 480-pixel thumbnail, while a
            // 400-pixel frame gives k = 1 and is saved unscaled.
            double k = Math.Min(1, 480 / (double)image.PixelWidth);
            ImageOutput.SaveAs(k < 1
                ? new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(k, k))
                : image, path);
            return path;
        }
        catch (Exception ex)
        {
            Log.Error("Could not save a recording thumbnail", ex);
            return null;
        }
    }
}
