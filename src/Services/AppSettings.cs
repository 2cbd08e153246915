using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Glimp.Editor;

namespace Glimp.Services;

/// <summary>
/// Glimp's small settings file, plain JSON at %APPDATA%\Glimp\settings.json.
/// It's tiny and hand-editable on purpose, no binary formats in user files.
///
/// Since 0.3.1, missing properties are allowed. Load starts from the code defaults and only
/// overrides values that are present, so adding a new setting never resets the user's file.
/// </summary>
public sealed class AppSettings
{
    public string SaveFolder { get; set; } = DefaultSaveFolder();
    public bool SaveToDisk { get; set; } = true;
    public bool CopyToClipboard { get; set; } = true;
    public bool ShowQuickAccess { get; set; } = true;
    public int QuickAccessSeconds { get; set; } = 8;   // 0 = stays until closed
    public bool OpenEditorAfterCapture { get; set; }
    public string HotkeyCaptureArea { get; set; } = "Ctrl+Shift+4";
    public string HotkeyCaptureFullscreen { get; set; } = "Ctrl+Shift+3";
    public string HotkeyCaptureText { get; set; } = "Ctrl+Shift+2";
    public string HotkeyRecord { get; set; } = "Ctrl+Shift+5";
    public string HotkeyScrollingCapture { get; set; } = "Ctrl+Shift+6";
    public string HotkeyHistory { get; set; } = "";             // off by default
    public string RecordFormat { get; set; } = "MP4";           // "MP4" or "GIF"
    public bool RecordShowPointer { get; set; } = true;
    public int RecordFps { get; set; } = 30;                    // MP4 (10-60)
    public int GifFps { get; set; } = 15;                       // GIF (5-30)
    public string HotkeyColorPicker { get; set; } = "Ctrl+Shift+1";
    public string HotkeyRuler { get; set; } = "Ctrl+Shift+7";
    public string HotkeyReadQr { get; set; } = "Ctrl+Shift+8";
    public string HotkeyRepeatArea { get; set; } = "Ctrl+Shift+9";
    public string HotkeyTimedCapture { get; set; } = "";
    public int SelfTimerSeconds { get; set; } = 5;              // self-timer / delayed capture: 3, 5 or 10
    public int ClipboardHistorySize { get; set; } = 20;         // entries kept for history + the panel
    public bool ClipboardHistoryPersist { get; set; } = true;

    // Things that used to live in their own files. `null` after loading an old settings file
    // means "take the defaults, once" (then the list is rewritten); after that an empty list
    // means "the user turned everything off, leave it alone".
    public List<string>? EnabledAddons { get; set; }
    public string HotkeyClipboardHistory { get; set; } = "Ctrl+Alt+V";
    public bool HistoryEnabled { get; set; } = true;
    public BeautifyStyle Beautify { get; set; } = new();
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateFeedUrl { get; set; } = "https://vendor.example/downloads/glimp/latest.json";

    /// <summary>The last selected capture area, in physical virtual-screen pixels, remembered
    /// across launches. Null until the first selection.</summary>
    public SavedArea? LastCaptureArea { get; set; }

    /// <summary>Keys from older versions, kept so they aren't silently dropped on save.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Legacy { get; set; }

    /// <summary>True on the first launch (no settings.json yet); the "getting started"
    /// notification waits for this.</summary>
    [JsonIgnore]
    public bool IsFirstRun { get; private set; }

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Glimp");

    public static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Where a broken file is copied to so a parse failure can't swallow the user's
    /// settings.</summary>
    public static string BrokenFilePath => Path.Combine(Dir, "settings.broken.json");

    public static string DefaultSaveFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Glimp");

    public static AppSettings Load(out string? error, bool backupBrokenFile = false, bool save = true)
    {
        error = null;
        // Checked before anything is written. The Save at the end of Load creates the file, so
        // this is the only point where a first launch can be told apart.
        var firstRun = !File.Exists(FilePath);
        AppSettings? loaded = null;
        if (!firstRun)
        {
            try
            {
                // A file holding just the JSON literal null deserializes to null rather than
                // throwing. That case falls through to the defaults below.
                loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions);
            }
            catch (Exception ex)
            {
                // This path returns without calling Save, so the unreadable settings.json stays on
                // disk untouched.
                Log.Error("Could not read settings.json", ex);
                error = ex.Message;

                // Back up the user's file so a parse error can't be followed by them
                // scrambling and saving, which would wipe the original beyond recall.
                if (backupBrokenFile)
                {
                    try
                    {
                        // Runs before any Save, so the copy is of the unparsed original. The
                        // overwrite replaces any earlier backup, so only the latest broken file is
                        // kept.
                        File.Copy(FilePath, BrokenFilePath, overwrite: true);
                        error += " Your file was saved as settings.broken.json.";
                    }
                    catch (Exception backupException)
                    {
                        Log.Error("Could not back up the broken settings.json", backupException);
                    }
                }

                // Hard parse failure or read exception: degrade to defaults but keep the old file
                // intact. The default add-ons are filled in here too, since nothing is saved.
                var defaults = new AppSettings();
                MigrateAddons(defaults);
                return defaults;
            }
        }

        // Also covers a file that held only null.
        loaded ??= new AppSettings();
        loaded.IsFirstRun = firstRun;
        if (string.IsNullOrWhiteSpace(loaded.SaveFolder))
            loaded.SaveFolder = DefaultSaveFolder();
        // Runs before Save so the filled-in list is written out. The null-means-defaults branch is
        // then taken only once.
        MigrateAddons(loaded);
        // An explicit "Beautify": null in the file would otherwise leave this null.
        loaded.Beautify ??= new BeautifyStyle();
        loaded.Beautify.Normalize();
        // Same literal as the UpdateFeedUrl property default; the two must change together.
        if (string.IsNullOrWhiteSpace(loaded.UpdateFeedUrl))
            loaded.UpdateFeedUrl = "https://vendor.example/downloads/glimp/latest.json";

        // Settings added over time must each be normalized on load, or a file written
        // before the change reaches the UI with an out-of-range value.
        loaded.QuickAccessSeconds = Math.Clamp(loaded.QuickAccessSeconds, 0, 3600);
        // At least one entry is kept. For example, 0 becomes 1 and 500 becomes 200.
        loaded.ClipboardHistorySize = Math.Clamp(loaded.ClipboardHistorySize, 1, 200);
        loaded.RecordFps = Math.Clamp(loaded.RecordFps, 10, 60);
        loaded.GifFps = Math.Clamp(loaded.GifFps, 5, 30);
        // The comparison is case-sensitive, so "mp4" or "gif" in a hand-edited file resets to
        // "MP4".
        if (loaded.RecordFormat is not ("MP4" or "GIF"))
            loaded.RecordFormat = "MP4";
        // Any other value, such as 7, goes back to 5.
        if (loaded.SelfTimerSeconds is not (3 or 5 or 10))
            loaded.SelfTimerSeconds = 5;
        // A null area matches neither pattern and stays null. A zero-width or zero-height area is
        // discarded.
        if (loaded.LastCaptureArea is { Width: < 1 } or { Height: < 1 })
            loaded.LastCaptureArea = null;
        // Rewrites the file with the normalized values and every current property, so missing keys
        // appear with their defaults. Unknown keys are written back through Legacy.
        if (save) loaded.Save();
        return loaded;
    }

    /// <summary>The enabled-add-ons list moves into settings.json once; from then on it
    /// lives here and the user may turn the whole feature set off. `Legacy` carries the old
    /// ClipboardHistoryEnabled key so the first migration honours it.</summary>
    private static void MigrateAddons(AppSettings settings)
    {
        if (settings.EnabledAddons == null)
        {
            var list = new List<string>(Addons.Defaults);
            if (settings.Legacy != null
                && settings.Legacy.TryGetValue("ClipboardHistoryEnabled", out var old)
                && old.ValueKind == JsonValueKind.False)
                list.Remove(Addons.Clipboard);
            settings.EnabledAddons = list;
        }
        // Removed even when the list already existed, so Save never writes the old key back
        // through the extension data.
        settings.Legacy?.Remove("ClipboardHistoryEnabled");
        settings.EnabledAddons = Addons.Normalize(settings.EnabledAddons);
    }

    /// <summary>The captured area, remembered across launches. Physical virtual-screen pixels.</summary>
    public sealed class SavedArea
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public System.Drawing.Rectangle ToRectangle() => new(X, Y, Width, Height);
        public static SavedArea From(System.Drawing.Rectangle r) => new() { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height };
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Failures are only logged and Save never throws, so callers can't tell whether the
            // file was written.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Error("Could not save settings.json", ex);
        }
    }

    /// <summary>
    /// Comments and trailing commas are accepted on read, but Serialize writes neither, so comments
    /// a user adds are lost on the next Save.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
