/*
 * Runs the tray app from start to exit. Startup takes a named mutex in the session namespace, and
 * a second launch that cannot own it shuts down at once. Otherwise it logs UI, domain and task
 * exceptions, loads settings, creates the tray icon and hotkey manager, binds the shortcuts and
 * starts clipboard history and updates. ReloadSettings and ApplySettings both push the current
 * Settings through ApplyHotkeys, ApplyClipboardHistory and UpdateService.ApplySettings. They
 * differ in whether problems go to the tray or back to the caller. ApplyHotkeys rebuilds every
 * registration from scratch on each pass, and OnExit stops the services and disposes the tray,
 * hotkeys and mutex.
 */
using System.Windows;
using System.Windows.Threading;
using Glimp.Services;
using Glimp.UI;

namespace Glimp;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field for the whole process lifetime so the mutex object is not collected, which
    /// would let a second instance start.
    /// </summary>
    private Mutex? _singleInstance;
    /// <summary>
    /// True only when this process created and owns the mutex; OnExit releases it only in that
    /// case, since ReleaseMutex from a non-owner throws.
    /// </summary>
    private bool _ownsMutex;
    /// <summary>
    /// Null until OnStartup creates it; while null, ApplyHotkeys returns an empty list and
    /// SuspendHotkeys does nothing.
    /// </summary>
    private HotkeyManager? _hotkeys;

    /// <summary>The tray icon, once the app has started.</summary>
    public static TrayIcon? Tray { get; private set; }

    /// <summary>Shared settings instance.</summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>The version of the running app, as major.minor.build.</summary>
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // -------------------------------------------------------------------------

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Single-instance guard.
        _singleInstance = new Mutex(true, "Local\\Glimp.SingleInstance", out _ownsMutex);
        // Another instance in the same session already holds the name, so this one exits before
        // hooking handlers or creating a tray icon.
        if (!_ownsMutex)
        {
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Error("Unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            args.SetObserved();
        };

        System.Windows.Forms.Application.EnableVisualStyles();

        // Load settings.
        Settings = AppSettings.Load(out var loadProblem, backupBrokenFile: true);
        Log.Info($"Glimp {Version} started");

        Tray = new TrayIcon();
        _hotkeys = new HotkeyManager();
        // showReloadedMessage is false to keep startup quiet, but notify keeps its default of
        // true, so unavailable shortcuts are still reported.
        ApplyHotkeys(showReloadedMessage: false);
        ApplyClipboardHistory();
        StartupManager.RefreshPath();

        // Whatever the last capture left behind.
        Task.Run(ImageOutput.CleanTempFolder);

        // A broken settings file takes precedence over the first-run greeting, so at most one of
        // the two notifications appears.
        if (loadProblem is not null)
            Tray.Notify(
                "settings.json has an error",
                loadProblem + " Glimp is using default settings for now.",
                true);
        else if (Settings.IsFirstRun)
            Tray.Notify(
                "Glimp is running",
                $"Press {Settings.HotkeyCaptureArea} to capture an area, {Settings.HotkeyCaptureFullscreen} for the full screen.");

        UpdateService.Start();
    }

    /// <summary>Reload settings from disk and re-apply hotkeys.</summary>
    public void ReloadSettings()
    {
        // Any load problem returns early, leaving the running Settings, hotkeys and clipboard
        // history exactly as they were.
        var loaded = AppSettings.Load(out var problem, save: false);
        if (problem is not null)
        {
            Tray?.Notify(
                "settings.json has an error",
                problem + " Nothing was changed.",
                true);
            return;
        }

        Settings = loaded;
        ApplyHotkeys(showReloadedMessage: true);
        ApplyClipboardHistory();
        UpdateService.ApplySettings();
    }

    /// <summary>
    /// Applies the current settings without any tray notification.
    /// Returns human-readable complaints about shortcuts that could not be registered;
    /// the caller decides how to word those to the user.
    /// </summary>
    public List<string> ApplySettings()
    {
        // With notify false and no reload message, nothing reaches the tray; the complaints go
        // back to the caller instead.
        var problems = ApplyHotkeys(showReloadedMessage: false, notify: false);
        ApplyClipboardHistory();
        UpdateService.ApplySettings();
        return problems;
    }

    /// <summary>
    /// Lets go of every hotkey while the user is recording a new one, so the chord being
    /// pressed is not already taken by Glimp itself.
    /// </summary>
    public void SuspendHotkeys() => _hotkeys?.UnregisterAll();

    /// <summary>
    /// Failures while starting or stopping clipboard history are logged and swallowed, so they
    /// cannot abort startup or a reload.
    /// </summary>
    private static void ApplyClipboardHistory()
    {
        try
        {
            if (Addons.IsOn(Addons.Clipboard)) ClipboardHistory.Start();
            else ClipboardHistory.Stop();
        }
        catch (Exception ex)
        {
            Log.Error("Clipboard history could not start", ex);
        }
    }

    /// <summary>(Re-)registers all hot keys from the current settings.</summary>
    private List<string> ApplyHotkeys(bool showReloadedMessage, bool notify = true)
    {
        var problems = new List<string>();
        if (_hotkeys is null) return problems;

        // Clearing both the registrations and BoundHotkeys makes each pass start empty; otherwise
        // chords from the previous pass would be reported as used twice.
        _hotkeys.UnregisterAll();
        BoundHotkeys.Clear();
        // Binding order matters: when two actions share a chord, the earlier Bind keeps it and the
        // later one is reported as a duplicate. Lines guarded by Addons.IsOn bind only while that
        // addon is on.
        Bind(Settings.HotkeyCaptureArea, () => CaptureService.CaptureArea(0), problems);
        Bind(Settings.HotkeyCaptureFullscreen, () => CaptureService.CaptureFullscreen(0), problems);
        Bind(Settings.HotkeyRecord, CaptureService.Record, problems);
        Bind(Settings.HotkeyScrollingCapture, CaptureService.CaptureScrolling, problems);
        Bind(Settings.HotkeyHistory, HistoryWindow.ShowSingle, problems);
        Bind(Settings.HotkeyRepeatArea, () => CaptureService.RepeatLastArea(0), problems);
        Bind(Settings.HotkeyTimedCapture, CaptureService.CaptureWithTimer, problems);
        if (Addons.IsOn(Addons.TextFromScreen)) Bind(Settings.HotkeyCaptureText, () => CaptureService.CaptureText(0), problems);
        if (Addons.IsOn(Addons.Clipboard))      Bind(Settings.HotkeyClipboardHistory, () => ClipboardWindow.Toggle(true), problems);
        if (Addons.IsOn(Addons.ColorPicker))    Bind(Settings.HotkeyColorPicker, CaptureService.PickColor, problems);
        if (Addons.IsOn(Addons.Ruler))          Bind(Settings.HotkeyRuler, CaptureService.MeasureScreen, problems);
        if (Addons.IsOn(Addons.QrCode))         Bind(Settings.HotkeyReadQr, () => CaptureService.ReadQrCode(0), problems);

        Tray?.UpdateShortcuts(Settings);

        // When notify is false, problems are skipped here, and the reload message can still appear
        // if it was requested.
        if (problems.Count > 0 && notify)
            Tray?.Notify(
                "Shortcut not available",
                string.Join(Environment.NewLine, problems), true);
        else if (showReloadedMessage)
            Tray?.Notify("Glimp", "Settings reloaded.");
        return problems;
    }

    /// <summary>
    /// Every shortcut bound in the current pass, used to catch one shortcut given to two actions.
    /// </summary>
    private readonly HashSet<string> BoundHotkeys = new(StringComparer.OrdinalIgnoreCase);

    private void Bind(string text, Action action, List<string> problems)
    {
        // Blank text means the shortcut is switched off, so it is skipped without a complaint.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!Hotkey.TryParse(text, out var hotkey))
        {
            problems.Add($"\"{text}\" is not a valid shortcut.");
            return;
        }

        // Duplicates are compared by hotkey.Display, ignoring case, so the parsed form is compared
        // rather than the raw settings text.
        if (!BoundHotkeys.Add(hotkey.Display))
        {
            problems.Add($"{hotkey.Display} is used twice in Glimp. Give one of them another shortcut.");
            return;
        }

        // The null-forgiving operator is safe only because ApplyHotkeys returns before any Bind
        // when _hotkeys is null. A false result is reported as another app holding the chord.
        if (!_hotkeys!.Register(hotkey, action))
        {
            problems.Add($"{hotkey.Display} is already used by another app.");
            Log.Info($"Hotkey {hotkey.Display} could not be registered");
        }
    }

    /// <summary>
    /// Closes every open editor window.
    /// Returns false as soon as one of them stays open.
    /// </summary>
    public bool TryCloseEditors()
    {
        // ToList copies the window collection first, because closing a window changes
        // Application.Windows during the loop.
        foreach (Editor.EditorWindow editor in Windows.OfType<Editor.EditorWindow>().ToList())
        {
            editor.Close();
            // An editor still loaded and visible after Close means closing was cancelled, so the
            // loop stops and the later editors are not asked.
            if (editor.IsLoaded && editor.IsVisible) return false; // user said no
        }
        return true;
    }

    public void Quit()
    {
        // Shutdown happens only when every editor agreed to close.
        if (TryCloseEditors()) Shutdown();
    }

    // -------------------------------------------------------------------------

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("UI exception", e.Exception);
        Tray?.Notify("Something went wrong", e.Exception.Message + " (details in glimp.log)", true);
        e.Handled = true; // Keep the app running.
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Services are stopped and the desktop restored before the hotkey manager and tray are
        // disposed.
        UpdateService.Stop();
        Recording.KeyOverlay.Stop();
        CleanDesktop.RestoreAll();
        // Errors from stopping clipboard history are ignored so the rest of the cleanup still
        // runs.
        try { ClipboardHistory.Stop(); } catch { }
        _hotkeys?.Dispose();
        Tray?.Dispose();
        // A second launch that shut down at startup never owned the mutex, so it only disposes the
        // handle.
        if (_ownsMutex)
            try { _singleInstance?.ReleaseMutex(); } catch { }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
