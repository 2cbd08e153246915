using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Glimp.Editor;
using Glimp.Services;
using Forms = System.Windows.Forms;

namespace Glimp.UI;

/// <summary>
/// Glimp's only permanent presence: the notification-area icon. A click opens the tray menu,
/// balloons carry every message, and the tooltip lists the capture shortcuts. The static
/// helpers open files and folders for the menu and the settings window.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>Windows throws on a NotifyIcon.Text longer than this (the shell's szTip holds 128
    /// characters including the terminator).</summary>
    private const int MaxTooltip = 127;

    private readonly Forms.NotifyIcon _icon;
    /// <summary>Disposed with the tray icon. Null when the shared SystemIcons icon is used,
    /// which must never be disposed.</summary>
    private readonly System.Drawing.Icon? _ownIcon;
    /// <summary>The UI thread, which owns the icon's window. Notify hops onto it when background
    /// work reports a failure.</summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>The action of the latest balloon only. A newer balloon replaces it, even with
    /// null, so clicking it never runs an older balloon's action.</summary>
    private Action? _balloonAction;
    private AppSettings? _settings;
    private bool _recording;

    public TrayIcon()
    {
        _ownIcon = LoadOwnIcon();
        _icon = new Forms.NotifyIcon
        {
            Icon = _ownIcon ?? System.Drawing.SystemIcons.Application,
            Text = "Glimp",
            Visible = true,
        };
        // Both buttons open the same menu; a tray app's right-click menu is what people try first.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button is not (Forms.MouseButtons.Left or Forms.MouseButtons.Right)) return;
            // An exception escaping a WinForms callback would show the WinForms crash dialog,
            // not reach App's handler.
            try
            {
                TrayMenu.ShowAtCursor();
            }
            catch (Exception ex)
            {
                Log.Error("Could not open the tray menu", ex);
            }
        };
        _icon.BalloonTipClicked += (_, _) => RunBalloonAction();
    }

    /// <summary>
    /// Shows a balloon (a toast on Windows 10 and 11). The icon is Error, Warning or Info; error
    /// wins when both flags are set. onClick runs when this balloon is clicked.
    /// </summary>
    public void Notify(string title, string text, bool error = false, Action? onClick = null, bool warning = false)
    {
        // Background work reports failures too; the icon and the action belong to the UI thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => Notify(title, text, error, onClick, warning));
            return;
        }

        _balloonAction = onClick;
        var icon = error ? Forms.ToolTipIcon.Error
            : warning ? Forms.ToolTipIcon.Warning
            : Forms.ToolTipIcon.Info;
        try
        {
            // ShowBalloonTip throws on empty text. The shell holds 63 title and 255 text
            // characters. Windows ignores the timeout since Vista, but it must be positive.
            _icon.ShowBalloonTip(5000, Clip(title, 63),
                Clip(string.IsNullOrWhiteSpace(text) ? title : text, 255), icon);
        }
        catch (Exception ex)
        {
            // A notification that fails must not become a second failure to report.
            Log.Error($"Could not show the notification \"{title}\"", ex);
        }
    }

    /// <summary>Lists the capture shortcuts in the tooltip, so hovering the icon reminds you.</summary>
    public void UpdateShortcuts(AppSettings settings)
    {
        _settings = settings;
        UpdateTooltip();
    }

    /// <summary>Marks the tooltip while a recording runs, since its frame may be off screen.</summary>
    public void SetRecording(bool recording)
    {
        _recording = recording;
        UpdateTooltip();
    }

    public void Dispose()
    {
        // Hiding first removes the icon at once instead of leaving it until the mouse passes over.
        _icon.Visible = false;
        _icon.Dispose();
        _ownIcon?.Dispose();
    }

    private void RunBalloonAction()
    {
        var action = _balloonAction;
        _balloonAction = null;
        try
        {
            action?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error("Notification action failed", ex);
            Notify("Something went wrong", ex.Message + " (details in glimp.log)", error: true);
        }
    }

    /// <summary>
    /// Builds the tooltip from whole lines, dropping the lines that no longer fit. With the
    /// default shortcuts all six lines take 114 of the 127 characters; a long custom shortcut
    /// pushes only the last lines out instead of cutting one in half.
    /// </summary>
    private void UpdateTooltip()
    {
        var lines = new List<string> { _recording ? "Glimp (recording)" : "Glimp" };
        if (_settings is { } s)
        {
            AddShortcut(lines, "Area", s.HotkeyCaptureArea);
            AddShortcut(lines, "Full screen", s.HotkeyCaptureFullscreen);
            AddShortcut(lines, "Record", s.HotkeyRecord);
            AddShortcut(lines, "Scrolling", s.HotkeyScrollingCapture);
            if (Addons.IsOn(Addons.TextFromScreen)) AddShortcut(lines, "Text", s.HotkeyCaptureText);
        }

        var text = lines[0];
        foreach (var line in lines.Skip(1))
        {
            if (text.Length + 1 + line.Length > MaxTooltip) break;
            text += "\n" + line;
        }
        // The first line alone is short, but Clip keeps the setter from ever throwing.
        _icon.Text = Clip(text, MaxTooltip);
    }

    private static void AddShortcut(List<string> lines, string name, string shortcut)
    {
        // An empty shortcut is unbound, so it gets no line.
        if (!string.IsNullOrWhiteSpace(shortcut)) lines.Add($"{name}: {shortcut}");
    }

    /// <summary>Cuts text to max characters, marking the cut with an ellipsis.</summary>
    private static string Clip(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)] + "…";

    private static System.Drawing.Icon? LoadOwnIcon()
    {
        try
        {
            return Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null;
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the app icon", ex);
            return null;
        }
    }

    // ---- file helpers ---------------------------------------------------------

    /// <summary>Lets the user pick an image and opens it in the editor.</summary>
    public static void OpenImageInEditor()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open image in editor",
            Filter = "Images (PNG, JPEG, BMP, GIF)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
        };
        if (dialog.ShowDialog() != true) return;

        var path = dialog.FileName;
        try
        {
            EditorWindow.Open(LoadImage(path), path);
        }
        catch (Exception ex)
        {
            Log.Error($"Could not open {path} in the editor", ex);
            App.Tray?.Notify("Could not open the image", ex.Message, error: true);
        }
    }

    /// <summary>
    /// Decodes the whole file before the stream closes (OnLoad), so the file is not locked while
    /// the editor has it; a GIF gives its first frame. Detach makes it Bgra32 at 96 DPI, the shape
    /// of a fresh capture: a JPEG stamped at 72 DPI would otherwise lay out at 96 / 72 = 1.33
    /// times its size.
    /// </summary>
    internal static BitmapSource LoadImage(string path)
    {
        using var stream = File.OpenRead(path);
        return ClipboardHistory.Detach(
            BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
    }

    /// <summary>Opens the screenshots folder, creating it first if nothing was saved yet.</summary>
    public static void OpenScreenshotsFolder() =>
        Try("Could not open the screenshots folder", () =>
        {
            Directory.CreateDirectory(App.Settings.SaveFolder);
            ShellOpen(App.Settings.SaveFolder);
        });

    /// <summary>Opens a file with its default app.</summary>
    public static void OpenFile(string path) =>
        Try($"Could not open {Path.GetFileName(path)}", () => ShellOpen(path));

    /// <summary>Opens the folder with settings.json and glimp.log.</summary>
    public static void OpenDataFolder() =>
        Try("Could not open the data folder", () =>
        {
            Directory.CreateDirectory(AppSettings.Dir);
            ShellOpen(AppSettings.Dir);
        });

    /// <summary>Opens settings.json, writing the current settings first when there is no file
    /// yet, so the user never gets an empty editor or a "file not found". A fresh Windows has no
    /// app for .json (ERROR_NO_ASSOCIATION, 1155), so Notepad opens it then.</summary>
    public static void OpenSettingsFile() =>
        Try("Could not open settings.json", () =>
        {
            if (!File.Exists(AppSettings.FilePath)) App.Settings.Save();
            try
            {
                ShellOpen(AppSettings.FilePath);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1155)
            {
                Process.Start("notepad.exe", $"\"{AppSettings.FilePath}\"");
            }
        });

    private static void Try(string failure, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Error(failure, ex);
            App.Tray?.Notify(failure, ex.Message, error: true);
        }
    }

    /// <summary>Opens a file or folder the way a double-click in Explorer would.</summary>
    private static void ShellOpen(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
