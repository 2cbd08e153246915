using System.IO;
using System.Linq;
using System.Text.Json;

namespace Glimp.Services;

/// <summary>One saved capture in the history.</summary>
public sealed class HistoryEntry
{
    public string Path { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public CaptureKind Kind { get; set; }

    /// <summary>96-DPI scale (0.2.30); defaults to 1.0 on records saved before this field existed.</summary>
    public double Scale { get; set; } = 1.0;

    /// <summary>The panel's thumbnail file (0.3.0); empty when it couldn't be made.</summary>
    public string? ThumbnailPath { get; set; }

    public bool Exists => File.Exists(Path);
}

/// <summary>
/// Every screenshot and recording saved to disk, newest first, remembered across launches
/// (history.json). Only ever adds to the history when the setting is on - caches and nothing
/// else; saved files stay where they were saved.
/// </summary>
public static class CaptureHistory
{
    private const int MaxEntries = 1000;

    private static string FilePath => System.IO.Path.Combine(AppSettings.Dir, "history.json");
    /// <summary>
    /// Filled once per process. After that every method reads and writes this in-memory list, and
    /// later outside edits to history.json are not seen.
    /// </summary>
    private static List<HistoryEntry>? _entries;
    public static event Action? Changed;

    /// <summary>The remembered captures, newest first, with dead records trimmed and kept that way.</summary>
    public static IReadOnlyList<HistoryEntry> Entries
    {
        get
        {
            var all = Load();
            var before = all.Count;
            // One File.Exists check per entry on every read, up to MaxEntries of them.
            all.RemoveAll(e => !e.Exists);
            if (all.Count != before)
                Save();
            // A copy, so callers can't change the cached list.
            return all.ToList();
        }
    }

    public static void Add(CaptureItem item) =>
        Add(item.FilePath, item.Kind, item.Output.PixelWidth, item.Output.PixelHeight, item.Scale, item.ThumbnailPath);

    public static void Add(string path, CaptureKind kind, int width, int height, double scale, string? thumbnailPath = null)
    {
        // With history off nothing is recorded, but Remove and Clear still act on the stored
        // entries.
        if (!App.Settings.HistoryEnabled || string.IsNullOrEmpty(path))
            return;
        var all = Load();
        // Paths compare case-insensitively, so capturing to an existing path moves that entry to
        // the top instead of duplicating it.
        all.RemoveAll(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
        all.Insert(0, new HistoryEntry { Path = path, CreatedAt = DateTime.Now, Width = width, Height = height, Kind = kind, Scale = scale, ThumbnailPath = thumbnailPath });
        // Drops the oldest entries. For example, adding a 1001st entry removes the last one.
        if (all.Count > MaxEntries)
            all.RemoveRange(MaxEntries, all.Count - MaxEntries);
        Save();
        Changed?.Invoke();
    }

    public static void Remove(string path)
    {
        // When nothing matched there is no write and no Changed event.
        if (Load().RemoveAll(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)) == 0)
            return;
        Save();
        Changed?.Invoke();
    }

    public static void Clear()
    {
        Load().Clear();
        Save();
        Changed?.Invoke();
    }

    private static List<HistoryEntry> Load()
    {
        if (_entries != null)
            return _entries;
        try
        {
            if (File.Exists(FilePath))
                _entries = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath));
        }
        catch (Exception ex)
        {
            // A read or parse failure leaves the history empty for this run. The next Save
            // overwrites history.json, so the file is kept as history.broken.json first.
            Log.Error("Could not read history.json", ex);
            try { File.Copy(FilePath, System.IO.Path.Combine(AppSettings.Dir, "history.broken.json"), overwrite: true); }
            catch (Exception copyException) { Log.Error("Could not back up the broken history.json", copyException); }
        }
        // Also covers a missing file and a file holding only null.
        return _entries ??= [];
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_entries ?? []));
        }
        catch (Exception ex)
        {
            Log.Error("Could not save history.json", ex);
        }
    }
}
