using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Glimp.Services;

/// <summary>
/// Turns a capture into something you can use: an image file on disk, an image, files or
/// text on the clipboard.
/// </summary>
public static class ImageOutput
{
    /// <summary>
    /// Saves the capture as a PNG at a fresh capture path and returns the exact path.
    /// </summary>
    public static string SaveAuto(BitmapSource image, DateTime when)
    {
        // Returns the path it actually wrote, which may carry a " (n)" counter, so callers should
        // use it rather than rebuilding the name.
        var path = NewCapturePath(when, ".png");
        SaveAs(image, path);
        return path;
    }

    /// <summary>
    /// Where a fresh screenshot’s file should go, so it never overwrites another: the
    /// configured save folder when saving to disk is on or <paramref name="permanent"/> is
    /// asked, otherwise the temp folder. A folder that can’t be created falls back to the
    /// default save folder, then to the temp folder. The name is
    /// <c>Glimp {date} at {time}</c> with a “ (2)” counter on collision.
    /// </summary>
    public static string NewCapturePath(DateTime when, string extension, bool permanent = false)
    {
        // Asking for permanent overrides a disabled SaveToDisk, so an explicit save never lands in
        // the auto-cleaned temp folder.
        var folder = App.Settings.SaveToDisk || permanent ? App.Settings.SaveFolder : TempFolder;
        if (!TryCreate(folder))
        {
            Log.Info($"Save folder '{folder}' is not usable, falling back to the default");
            folder = AppSettings.DefaultSaveFolder();
            if (!TryCreate(folder))
            {
                folder = TempFolder;
                // Last resort without TryCreate, so if even the temp folder can't be created the
                // exception reaches the caller.
                Directory.CreateDirectory(folder);
            }
        }

        // The time uses dots because colons are not allowed in Windows file names. Two captures in
        // the same second get the same base name, hence the counter below.
        var baseName = $"Glimp {when:yyyy-MM-dd} at {when:HH.mm.ss}";
        var path = Path.Combine(folder, baseName + extension);
        // The counter starts at 2, so the first clash gives "… (2).png", the next "… (3).png".
        for (var i = 2; File.Exists(path); i++)
            path = Path.Combine(folder, $"{baseName} ({i}){extension}");
        return path;
    }

    /// <summary>
    /// Puts real files on the clipboard (file-drop), so Paste works in Explorer, Teams,
    /// Word and mail, not just in image editors. False when the clipboard stayed locked.
    /// </summary>
    public static bool CopyFiles(params string[] paths)
    {
        var collection = new StringCollection();
        collection.AddRange(paths);
        var data = new DataObject();
        data.SetFileDropList(collection);
        // Five attempts with 80 ms sleeps between them: about 400 ms of waiting before giving up.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // copy: true keeps the data on the clipboard after Glimp exits.
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(80);
            }
        }

        Log.Error("Could not copy files to the clipboard");
        return false;
    }

    /// <summary>Where captures go before you save them (auto-cleaned after three days).</summary>
    public static string TempFolder =>
        Path.Combine(Path.GetTempPath(), "Glimp");

    /// <summary>True for any file inside Glimp’s temp folder (case-insensitive on NTFS).</summary>
    public static bool IsTemporary(string? path) =>
        !string.IsNullOrEmpty(path)
        && path.StartsWith(TempFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The formats Save may overwrite in place: Glimp knows how to write these.</summary>
    public static bool IsSafeToOverwrite(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg";

    /// <summary>Deletes captures older than three days; quiet, and never fatal on startup.</summary>
    public static void CleanTempFolder()
    {
        try
        {
            if (!Directory.Exists(TempFolder))
                return;
            var cutoff = DateTime.Now.AddDays(-3);
            foreach (var file in new DirectoryInfo(TempFolder).EnumerateFiles())
            {
                // Errors are swallowed per file, so one locked capture doesn't stop the rest from
                // being deleted.
                if (file.LastWriteTime < cutoff)
                    try
                    {
                        file.Delete();
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not clean the temp folder", ex);
        }
    }

    /// <summary>
    /// Makes sure <paramref name="folder"/> exists; false when it can’t (a read-only
    /// redirected Documents folder, a locked-down profile, a path too long).
    /// </summary>
    private static bool TryCreate(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"Could not create '{folder}'", ex);
            return false;
        }
    }

    /// <summary>Writes <paramref name="image"/> to <paramref name="path"/>, encoding by extension.</summary>
    public static void SaveAs(BitmapSource image, string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // An unrecognised extension still gets PNG data while the file keeps its own extension.
        BitmapEncoder encoder = extension switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 92 },
            ".bmp" => new BmpBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            _ => new PngBitmapEncoder(),
        };
        // The pattern binds before &&, so only JPEG and BMP are converted; they carry no alpha, so
        // Bgr32 is what they get.
        if (extension is ".jpg" or ".jpeg" or ".bmp" && image.Format != System.Windows.Media.PixelFormats.Bgr32)
            image = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        encoder.Frames.Add(BitmapFrame.Create(image));
        // File.Create truncates an existing file, which is how an in-place overwrite happens.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>Puts text on the clipboard; false when another app kept it locked.</summary>
    public static bool CopyText(string text)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), copy: true);
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(80);
            }
        }

        Log.Error("Could not copy text to the clipboard");
        return false;
    }

    /// <summary>
    /// Puts the capture on the clipboard as an image plus PNG, which Teams, Outlook
    /// and modern apps prefer. Must run on the UI thread.
    /// </summary>
    public static bool CopyToClipboard(BitmapSource image)
    {
        var data = new DataObject();
        data.SetImage(image);

        // Add a PNG rendition too; it keeps the alpha channel modern apps rely on.
        var pngStream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(pngStream);
        pngStream.Position = 0;
        // autoConvert: false exposes the stream only under the "PNG" format name, next to the bitmap
        // from SetImage.
        data.SetData("PNG", pngStream, autoConvert: false);

        // Another application may hold the clipboard for a moment (a screenshot tool, a remote
        // desktop client). Retry briefly instead of failing on the first attempt. And if it stays
        // locked, tell the user: the capture is already saved, so this is recoverable, but a
        // silent clipboard failure turned "paste worked yesterday" into an unexplained bug report.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (COMException)
            {
                Thread.Sleep(80);
            }
            catch (ExternalException)
            {
                Thread.Sleep(80);
            }
        }

        Log.Error("Could not copy to the clipboard (it stayed locked by another app)");
        // With no tray icon the notice is skipped; the false return still reports the failure.
        App.Tray?.Notify("Clipboard is busy", "Another app is holding the clipboard. The screenshot was still saved.");
        return false;
    }
}
