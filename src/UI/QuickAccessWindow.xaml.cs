using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Glimp.Editor;
using Glimp.Native;
using Glimp.Services;
using Microsoft.Win32;

namespace Glimp.UI;

// The thumbnail that floats in the bottom-left corner after every capture. It slides
// in from the left where a screenshot card lands, then goes quiet: Copy, Save as,
// Edit. It never takes focus, so whatever the user was doing keeps its place.
public partial class QuickAccessWindow : Window
{
    // The card has its own shadow. A bare WS_EX_LAYERED window cannot blur past
    // its own edge, so the window is grown by this much on every side and the card
    // is drawn inside, with the empty band acting as shadow room.
    public const double ShadowMargin = 14;

    public CaptureItem Item { get; }

    // The thumbnail always shows the whole capture, scaled down to fit. Anything
    // sharper than what is on screen would be wasted.
    private const double MaxThumbWidth = 280;
    private const double MaxThumbHeight = 180;
    private const double MinThumbWidth = 200;
    private const double MinThumbHeight = 110;

    private readonly DispatcherTimer _autoCloseTimer;
    private bool _closing;
    private bool _dialogOpen;
    private Point? _dragOrigin;

    public QuickAccessWindow(CaptureItem item)
    {
        InitializeComponent();
        Item = item;

        var pw = item.Output.PixelWidth;
        var ph = item.Output.PixelHeight;
        // The fit is capped at 1, so a capture smaller than the maximum box is never scaled up.
        // For a 1920x1080 capture, fit is min(280/1920, 180/1080) = 0.1458, which gives a 280x158
        // thumbnail.
        var fit = Math.Min(1, Math.Min(MaxThumbWidth / pw, MaxThumbHeight / ph));
        // The minimums keep the card wide enough for its buttons. A 100x50 capture gets a 200x110
        // card, and a 100x2000 one gets 200x180.
        var thumbW = Math.Max(MinThumbWidth, Math.Round(pw * fit));
        var thumbH = Math.Max(MinThumbHeight, Math.Round(ph * fit));

        // A capture that fits inside the card is drawn at its own pixel size and centred. Only
        // larger captures are shrunk with Uniform, which letterboxes odd aspect ratios.
        var brush = new System.Windows.Media.ImageBrush(item.Output)
        {
            Stretch = pw <= thumbW && ph <= thumbH
                ? System.Windows.Media.Stretch.None
                : System.Windows.Media.Stretch.Uniform
        };
        // HighQuality scaling is used because the thumbnail is almost always a downscale, and the
        // default mode looks jagged on text.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(
            brush, System.Windows.Media.BitmapScalingMode.HighQuality);
        Thumb.Background = brush;

        // ShadowMargin must equal the Root margin in the XAML. The 280x158 thumbnail above becomes
        // a 308x186 window.
        Width = thumbW + ShadowMargin * 2;
        Height = thumbH + ShadowMargin * 2;

        if (item.IsRecording)
        {
            // A recording has no text to copy and nothing to pin or send to the editor. The
            // actions that do not apply are hidden rather than left to fail.
            TextButton.Visibility = Visibility.Collapsed;
            PinButton.Visibility = Visibility.Collapsed;
            EditButton.Visibility = Visibility.Collapsed;
            // Any recording that is not a GIF is labelled MP4.
            KindText.Text = item.Kind == CaptureKind.Gif ? "GIF" : "MP4";
            KindBadge.Visibility = Visibility.Visible;
        }

        _autoCloseTimer = new DispatcherTimer
        {
            // Read at creation on purpose: the window's whole lifetime should
            // follow one value, and changing the setting mid-capture would shorten
            // or stretch a thumbnail that is still on screen.
            Interval = TimeSpan.FromSeconds(Math.Max(1, App.Settings.QuickAccessSeconds))
        };
        // Dismiss stops the timer, so this fires at most once.
        _autoCloseTimer.Tick += (_, _) => Dismiss();

        SourceInitialized += (_, _) =>
        {
            // The tool-window styling needs the native handle, which exists from SourceInitialized
            // on, before the first show.
            WindowHelper.MakeToolWindow(this, dragEnabled: true);
            ScreenGrabber.ExcludeFromCapture(this);
            QuickAccessManager.Reflow();
        };

        Loaded += (_, _) =>
        {
            AnimateIn();
            // The countdown starts only once the card is laid out and sliding in, not while it is
            // still being built.
            StartAutoClose();
        };

        // Hovering pauses the countdown entirely. Leaving starts a fresh one rather
        // than resuming the old one, so the pointer passing by does not cost any of
        // the display time the user has already waited out.
        MouseEnter += (_, _) =>
        {
            _autoCloseTimer.Stop();
            FadeHoverLayer(1);
        };
        MouseLeave += (_, _) =>
        {
            FadeHoverLayer(0);
            StartAutoClose();
        };
    }

    public void Dismiss()
    {
        // Dismiss is reached from the timer, the close button, a finished drag, Pin and the
        // editor. Only the first call fades, and _closing also keeps StartAutoClose from
        // restarting the timer during the fade.
        if (_closing) return;
        _closing = true;
        _autoCloseTimer.Stop();

        // There is no From value, so a dismiss during the slide-in fades from the current opacity
        // instead of jumping to 1.
        var fade = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(140)));
        fade.Completed += (_, _) => Close();
        Root.BeginAnimation(OpacityProperty, fade);
    }

    private void StartAutoClose()
    {
        if (_closing || _dialogOpen || App.Settings.QuickAccessSeconds <= 0) return;
        // Stopping before starting restarts the full interval rather than continuing a partial
        // one.
        _autoCloseTimer.Stop();
        _autoCloseTimer.Start();
    }

    private void AnimateIn()
    {
        var dur = TimeSpan.FromMilliseconds(220);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The card slides 36 px in from the left over 220 ms while fading in.
        Slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new DoubleAnimation(-36, 0, new Duration(dur)) { EasingFunction = ease });
        Root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(dur)));
    }

    private void FadeHoverLayer(double to)
        => HoverLayer.BeginAnimation(OpacityProperty,
            new DoubleAnimation(to, new Duration(TimeSpan.FromMilliseconds(120))));

    // The thumbnail itself is the drag handle, like macOS: press, drag, drop into
    // any app that accepts files or images. Gated on an actual drag distance so that
    // ordinary clicks keep clicking.
    private void HoverLayer_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => _dragOrigin = e.GetPosition(this);

    private void HoverLayer_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Presses on the buttons inside the layer are handled by the buttons, so they never set
        // _dragOrigin and never start a drag.
        if (_dragOrigin is not { } origin || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;

        var position = e.GetPosition(this);
        // The move must pass the system drag threshold on at least one axis. Anything smaller
        // stays a click.
        if (Math.Abs(position.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // The origin is cleared before the drag loop, so the mouse-up that follows a drop is not
        // taken as a click that opens the editor.
        _dragOrigin = null;
        // A capture with no file on disk offers nothing to drag.
        if (!File.Exists(Item.FilePath)) return;

        // A capture carries both on purpose: the image suits a drop target
        // that takes an image, and the file list suits one that takes a file, so the
        // receiving app can pick whichever it understands.
        var data = new DataObject();
        data.SetFileDropList(new StringCollection { Item.FilePath });
        if (!Item.IsRecording) data.SetImage(Item.Output);

        // DoDragDrop blocks until the drop or cancel, and the card must not fade out from under
        // the pointer mid-drag.
        _autoCloseTimer.Stop();
        // Any accepted effect means the capture went somewhere, so the card goes. A cancelled drag
        // gets a fresh countdown.
        if (DragDrop.DoDragDrop(HoverLayer, data, DragDropEffects.Copy) != DragDropEffects.None)
            Dismiss();
        else
            StartAutoClose();
    }

    // A single click, with no real drag, opens the capture in the editor, the same
    // as the Edit button.
    private void HoverLayer_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // _dragOrigin is still set only when the press never became a drag.
        var wasClick = _dragOrigin is not null;
        _dragOrigin = null;
        if (wasClick) OpenEditor();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // A recording comes out as a file list, not an image. Dropping it into
        // Explorer or an email client should move the actual file rather than pasting
        // a still frame pulled out of the video.
        bool copied = Item.IsRecording
            ? ImageOutput.CopyFiles(new[] { Item.FilePath })
            : ImageOutput.CopyToClipboard(Item.Output);

        // Only a copy that actually landed gets the confirmation; a failed one
        // leaves the button as it was.
        if (!copied) return;

        CopyButton.Content = "Copied ✓";
        // Each confirmation gets its own one-shot timer, which stops itself on its first tick.
        var reset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        reset.Tick += (_, _) => { reset.Stop(); CopyButton.Content = "Copy"; };
        reset.Start();
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        // Setting _dialogOpen keeps a MouseLeave during the modal dialog from restarting the
        // countdown and closing the card under it.
        _dialogOpen = true;
        _autoCloseTimer.Stop();
        try
        {
            var extension = Path.GetExtension(Item.FilePath);
            var dialog = new SaveFileDialog
            {
                FileName = Path.GetFileName(Item.FilePath),
                Filter = Item.Kind switch
                {
                    CaptureKind.Video => "MP4 video (*.mp4)|*.mp4",
                    CaptureKind.Gif => "GIF animation (*.gif)|*.gif",
                    _ => "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg"
                },
                DefaultExt = Item.IsRecording ? extension : ".png",
                AddExtension = true
            };
            if (dialog.ShowDialog() == true)
            {
                if (Item.IsRecording)
                    File.Copy(Item.FilePath, dialog.FileName, overwrite: true);
                else
                    ImageOutput.SaveAs(Item.Output, dialog.FileName);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Save as failed", ex);
            App.Tray?.Notify("Could not save", ex.Message, warning: true);
        }
        finally
        {
            _dialogOpen = false;
            // If the cursor drifted away while the dialog was up there is no
            // MouseLeave left to start the timer, so the thumbnail would never go.
            if (!IsMouseOver) StartAutoClose();
        }
    }

    // Reveals the file rather than opening it: the editor is one click away, and the
    // file belongs in Explorer when what the user wants is their own copy of it.
    private void ShowInFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The path is quoted so a name with spaces or commas still selects the right file. A
            // failure here is only logged, with no tray message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{Item.FilePath}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Show in folder failed", ex);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

    private void Edit_Click(object sender, RoutedEventArgs e) => OpenEditor();

    // Pins the screenshot to the screen as an always-on-top window. The quick-access
    // card is dismissed rather than kept: leaving the original floating under the pin
    // would show the same picture twice.
    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The card is dismissed only if pinning worked. On failure it stays so the user can
            // try another action.
            PinWindow.Pin(Item.Output, Item.Scale);
            Dismiss();
        }
        catch (Exception ex)
        {
            Log.Error("Pin from card failed", ex);
            App.Tray?.Notify("Could not pin", ex.Message, warning: true);
        }
    }

    // Reads out just the words in the capture. Only offered for an image: a
    // recording has its text button hidden.
    private async void CopyText_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second read from starting while the first is awaited.
        // _dialogOpen keeps the card up until the read ends.
        TextButton.IsEnabled = false;
        _dialogOpen = true;
        _autoCloseTimer.Stop();
        try
        {
            await CaptureService.CopyTextFrom(Item.Image, Item.WorkArea);
        }
        catch (Exception ex)
        {
            Log.Error("Copy text from card failed", ex);
            App.Tray?.Notify("Could not read text", ex.Message, warning: true);
        }
        finally
        {
            TextButton.IsEnabled = true;
            _dialogOpen = false;
            if (!IsMouseOver) StartAutoClose();
        }
    }

    private void OpenEditor()
    {
        if (Item.IsRecording)
        {
            // A recording has nothing to annotate or beautify. Clicking it opens the
            // file in the player the system already has registered for it, which is
            // what clicking a recording thumbnail is supposed to do.
            try
            {
                // The card starts fading before the player launches, so a failed launch still
                // leaves it closing.
                Dismiss();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Item.FilePath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Error("Could not open the recording", ex);
            }
            return;
        }

        try
        {
            // The card is dismissed first, so it does not float over the editor.
            Dismiss();
            // Beautified goes in as already-beautified, so the toggle starts lit and
            // a save writes what is on screen rather than padding a second time.
            EditorWindow.Open(Item.Image, Item.FilePath.Length > 0 ? Item.FilePath : null, Item.Scale,
                beautified: Item.Beautified is not null);
        }
        catch (Exception ex)
        {
            Log.Error("Could not open the editor", ex);
            App.Tray?.Notify("Could not open the editor", ex.Message, warning: true);
        }
    }
}
