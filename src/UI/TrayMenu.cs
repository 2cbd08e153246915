/*
 * A small popup window, built anew on each tray click, that lists the app's actions near the
 * cursor. The static _open field keeps at most one such menu open at a time. The constructor fills
 * each button from the current settings, add-on switches and app state. Loaded then positions the
 * window beside the cursor. Dismissal by click-away, Escape or a chosen action all goes through
 * CloseMenu, and every action button runs its work through Run, which closes the menu first.
 */
using Glimp.Native;
using Glimp.Services;
using System.Windows;
using System.Windows.Input;

namespace Glimp.UI;

/// <summary>
/// A compact menu that appears where you clicked the tray icon: the actions
/// with their shortcuts, plus the one "set it once" toggle.
/// </summary>
public partial class TrayMenu
{
    /// <summary>
    /// The menu currently shown, so a second tray click can close the old one before opening
    /// another.
    /// </summary>
    private static TrayMenu? _open;
    /// <summary>
    /// Set on the first CloseMenu call, so a later call through Deactivated, Escape or Run does not
    /// call Close a second time.
    /// </summary>
    private bool _closing;

    public static void ShowAtCursor()
    {
        _open?.CloseMenu();
        var m = new TrayMenu();
        _open = m;
        m.Show();
        // Activation matters because click-away dismissal depends on the Deactivated event, which
        // only follows once the menu has been active.
        WindowHelper.ForceActivate(m);
    }

    private TrayMenu()
    {
        InitializeComponent();
        VersionText.Text = "v" + App.Version;
        // Each button's Uid carries the shortcut string stored in settings for that action.
        AreaButton.Uid = App.Settings.HotkeyCaptureArea;
        FullButton.Uid = App.Settings.HotkeyCaptureFullscreen;
        TextButton.Uid = App.Settings.HotkeyCaptureText;
        RecordButton.Uid = App.Settings.HotkeyRecord;
        ScrollButton.Uid = App.Settings.HotkeyScrollingCapture;
        HistoryButton.Uid = App.Settings.HotkeyHistory;
        // Recording becomes a "stop" action while one is running.
        if (Glimp.Recording.RecordingSession.IsActive)
        {
            RecordButton.Content = "Stop recording";
        }
        // Unpin is offered only while at least one pinned window exists.
        UnpinButton.Visibility = PinWindow.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        ClipboardButton.Uid = App.Settings.HotkeyClipboardHistory;
        ColorButton.Uid = App.Settings.HotkeyColorPicker;
        RulerButton.Uid = App.Settings.HotkeyRuler;
        QrButton.Uid = App.Settings.HotkeyReadQr;
        RepeatButton.Uid = App.Settings.HotkeyRepeatArea;
        TimerButton.Uid = App.Settings.HotkeyTimedCapture;
        TimerButton.Content = $"Capture in {App.Settings.SelfTimerSeconds} seconds";
        // Repeat is offered only when a previous capture area has been remembered.
        RepeatButton.Visibility = App.Settings.LastCaptureArea != null
            ? Visibility.Visible : Visibility.Collapsed;
        // Add-on entries follow Addons.IsOn at build time, so switching an add-on takes effect the
        // next time the menu opens.
        ClipboardButton.Visibility = Addons.IsOn(Addons.Clipboard) ? Visibility.Visible : Visibility.Collapsed;
        TextButton.Visibility = Addons.IsOn(Addons.TextFromScreen) ? Visibility.Visible : Visibility.Collapsed;
        ColorButton.Visibility = Addons.IsOn(Addons.ColorPicker) ? Visibility.Visible : Visibility.Collapsed;
        RulerButton.Visibility = Addons.IsOn(Addons.Ruler) ? Visibility.Visible : Visibility.Collapsed;
        QrButton.Visibility = Addons.IsOn(Addons.QrCode) ? Visibility.Visible : Visibility.Collapsed;
        StartupToggle.IsChecked = StartupManager.IsEnabled;
        if (UpdateService.Available is { } available)
        {
            UpdateButton.Content = "Update to " + available.Version;
            UpdateButton.Visibility = Visibility.Visible;
            UpdateDivider.Visibility = Visibility.Visible;
        }

        SourceInitialized += (_, _) => WindowHelper.MakeToolWindow(this, topmost: false);
        // Placement waits for Loaded because PlaceAtCursor reads ActualWidth and ActualHeight,
        // which come from layout.
        Loaded += (_, _) => PlaceAtCursor();
        // Click-away dismissal, like any tray menu.
        Deactivated += (_, _) => CloseMenu();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseMenu();
            }
        };
        Closed += (_, _) =>
        {
            // The reference check stops a Closed event from an older menu from clearing the newer
            // one stored in _open.
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
        };
    }

    /// <summary>
    /// Opens above the cursor with the bottom-left corner near it (the way
    /// a taskbar menu appears), staying inside the screen's work area.
    /// </summary>
    private void PlaceAtCursor()
    {
        var click = System.Windows.Forms.Cursor.Position;
        var area = System.Windows.Forms.Screen.FromPoint(click).WorkingArea;
        double scale = WindowHelper.GetScaleAt(click);
        double w = ActualWidth, h = ActualHeight;
        // Compute physical pixels from content size. InitializeComponent()
        // set SizeToContent earlier, and WPF considers that already applied
        // even after Width/Height are assigned, so clear it before forcing
        // the corner math below.
        SizeToContent = SizeToContent.Manual;
        Width = w;
        Height = h;
        // Sizes are converted from device-independent units to physical pixels, rounding up. For
        // example, at scale 1.5, a 200 by 300 menu becomes 300 by 450 pixels, and the gap becomes
        // 21.
        int pw = (int)Math.Ceiling(w * scale);
        int ph = (int)Math.Ceiling(h * scale);
        int gap = (int)Math.Round(14 * scale);
        int x = click.X - gap;
        // If the menu would spill past the right edge, it opens to the left of the cursor instead.
        if (x + pw - gap > area.Right)              // would go off the right edge
        {
            x = click.X - pw + gap;
        }
        int y = click.Y - ph + gap;
        // If there is not enough room above the cursor, the menu opens below it.
        if (y + gap < area.Top)                     // not enough room above
        {
            y = click.Y - gap;
        }
        // Tracing the example with a click at (1000,1000) in a 1920 by 1040 work area gives x=979
        // and y=571, and both survive the clamp. Math.Max keeps the upper bound of the clamp at or
        // above the lower bound when the menu is larger than the area, because Math.Clamp throws
        // if its minimum exceeds its maximum.
        x = Math.Clamp(x, area.Left - gap, Math.Max(area.Left - gap, area.Right - pw + gap));
        y = Math.Clamp(y, area.Top - gap, Math.Max(area.Top - gap, area.Bottom - ph + gap));
        WindowHelper.Place(this, new System.Drawing.Rectangle(x, y, pw, ph), true);
    }

    private void CloseMenu()
    {
        if (_closing)
        {
            return;
        }
        _closing = true;
        Close();
    }

    /// <summary>Closes the menu, then runs the action once it is out of the way.</summary>
    private void Run(Action action)
    {
        // The menu closes before the action runs. Any exception from the action is logged here
        // rather than passed back to the click handler.
        CloseMenu();
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Error("Tray menu action failed", ex);
        }
    }

    // ---- actions ------------------------------------------------------------

    private void Area_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.CaptureArea(150));
    private void Full_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.CaptureFullscreen(150));
    private void Text_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.CaptureText(150));
    private void Repeat_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.RepeatLastArea(150));
    private void Timer_Click(object sender, RoutedEventArgs e) =>
        Run(CaptureService.CaptureWithTimer);
    private void Qr_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.ReadQrCode(150));
    private void Color_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.PickColor());
    private void Ruler_Click(object sender, RoutedEventArgs e) =>
        Run(() => CaptureService.MeasureScreen());
    private void Record_Click(object sender, RoutedEventArgs e) =>
        Run(CaptureService.Record);
    private void Scroll_Click(object sender, RoutedEventArgs e) =>
        Run(CaptureService.CaptureScrolling);
    private void History_Click(object sender, RoutedEventArgs e) =>
        Run(HistoryWindow.ShowSingle);
    private void Unpin_Click(object sender, RoutedEventArgs e) =>
        Run(PinWindow.CloseAll);
    private void OpenEditor_Click(object sender, RoutedEventArgs e) =>
        Run(TrayIcon.OpenImageInEditor);
    private void Clipboard_Click(object sender, RoutedEventArgs e) =>
        Run(() => ClipboardWindow.Toggle(pasteIntoActiveWindow: false));
    private void Folder_Click(object sender, RoutedEventArgs e) =>
        Run(TrayIcon.OpenScreenshotsFolder);
    private void Settings_Click(object sender, RoutedEventArgs e) =>
        Run(SettingsWindow.ShowSingle);
    /// <summary>
    /// The returned task is discarded, so Run's catch only sees failures thrown before InstallAsync
    /// first yields.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e) =>
        Run(() => _ = UpdateService.InstallAsync());
    private void Quit_Click(object sender, RoutedEventArgs e) =>
        Run(() => ((App)Application.Current).Quit());
    /// <summary>
    /// The startup toggle bypasses Run, so the menu stays open after it is clicked.
    /// </summary>
    private void StartupToggle_Click(object sender, RoutedEventArgs e) =>
        StartupManager.SetEnabled(StartupToggle.IsChecked == true);
}
