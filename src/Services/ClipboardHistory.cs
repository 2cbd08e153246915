using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Glimp.Native;

namespace Glimp.Services;

/// <summary>Everything the user copied, in memory first, then optionally on disk.</summary>
public static class ClipboardHistory
{
    /// <summary>
    /// Pinned snippets and recent items share this one list, newest first. Continuations after
    /// awaits resume on the UI thread, so every change to it happens there.
    /// </summary>
    private static readonly List<ClipItem> ItemList = [];

    private static HwndSource? _source;
    private static System.Windows.Threading.DispatcherTimer? _debounce;

    public static IReadOnlyList<ClipItem> Items => ItemList;

    public static event Action? Changed;

    public static bool IsRunning => _source != null;

    private const int MaxTextLength = 100_000;
    /// <summary>
    /// 40,000,000 pixels is about five 4K screenshots (3840 × 2160 = 8,294,400 each). 8000 × 5000
    /// is exactly at the limit and still accepted.
    /// </summary>
    private const long MaxImagePixels = 40_000_000;

    private static string Folder => Path.Combine(AppSettings.Dir, "clipboard");
    private static string IndexPath => Path.Combine(Folder, "history.bin");
    private static string ImagePath(ClipItem item) => Path.Combine(Folder, $"{item.Id}.bin");

    /// <summary>
    /// A setting of 0 still keeps 1 item, and one of 500 keeps 200.
    /// </summary>
    private static int MaxItems => Math.Clamp(App.Settings.ClipboardHistorySize, 1, 200);

    #region Listening

    public static void Start()
    {
        if (_source != null)
            return;

        // Load runs before listening starts, so the first capture lands in the restored list
        // rather than one Load would clear.
        Load();

        // Message-only window: it has no UI, it only receives the clipboard
        // notifications.
        _source = new HwndSource(new HwndSourceParameters("GlimpClipboard")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
            ParentWindow = NativeMethods.HWND_MESSAGE
        });
        _source.AddHook(WndProc);

        if (!NativeMethods.AddClipboardFormatListener(_source.Handle))
            Log.Error("Could not start listening to the clipboard", null);

        _debounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        // The timer stops itself on its first tick, so each burst of notifications produces one
        // capture.
        _debounce.Tick += (_, _) => { _debounce.Stop(); CaptureCurrentClipboard(); };

        Log.Info($"Clipboard history started ({ItemList.Count} items)");
    }

    public static void Stop()
    {
        if (_source == null)
            return;

        NativeMethods.RemoveClipboardFormatListener(_source.Handle);
        _source.RemoveHook(WndProc);
        _source.Dispose();
        _source = null;
        _debounce?.Stop();

        // With persistence off the history left with the session. Pinned
        // snippets are the deliberate exception: those are saved believing
        // they would be kept, so dropping them silently would lose data.
        if (!App.Settings.ClipboardHistoryPersist)
            ForgetAllButSnippets();
    }

    private static nint WndProc(nint hwnd, int msg, nint wParam,
        nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            // Copy can fire several times in a row; wait for it to settle.
            _debounce?.Stop();
            // Stop then Start restarts the 150 ms wait, so the capture runs 150 ms after the last
            // notification of a burst.
            _debounce?.Start();
        }
        // handled is left false and zero returned, so the message still reaches default
        // processing.
        return nint.Zero;
    }

    private static void CaptureCurrentClipboard()
    {
        if (!Addons.IsOn(Addons.Clipboard))
            return;

        // The clipboard can be locked by whoever is copying.
        IDataObject? data = null;

        // At most 4 tries with a 50 ms pause after each failure, about 200 ms in all before the
        // copy is skipped.
        for (int attempt = 0; attempt < 4 && data == null; attempt++)
        {
            try { data = System.Windows.Clipboard.GetDataObject(); }
            catch (ExternalException) { Thread.Sleep(50); }
        }

        if (data == null)
            return;

        try
        {
            // Password managers mark what they copy. Honour it: that is the
            // whole point of those markers.
            if (IsPrivate(data))
                return;

            // Only one entry per copy, checked in this order: a copy that carries both a file list
            // and text is recorded as files only.
            if (data.GetDataPresent(DataFormats.FileDrop)
                && data.GetData(DataFormats.FileDrop) is string[] files
                && files.Length > 0)
            {
                AddFiles(files);
                return;
            }

            if (data.GetDataPresent(DataFormats.UnicodeText)
                && data.GetData(DataFormats.UnicodeText) is string text
                && !string.IsNullOrWhiteSpace(text))
            {
                AddText(text);
                return;
            }

            if (ReadImage(data) is { } image)
                AddImage(image);
        }
        catch (Exception ex)
        {
            Log.Error("Reading the clipboard failed", ex);
        }
    }

    /// <summary>Recognises clipboard contents that ask not to be recorded.</summary>
    private static bool IsPrivate(IDataObject data)
    {
        if (data.GetDataPresent("ExcludeClipboardContentFromMonitorProcessing"))
            return true;

        if (data.GetDataPresent("Clipboard Viewer Ignore"))
            return true;

        // Either format holding a 4-byte value of zero means the source asked to be kept out.
        foreach (string format in new[]
        {
            "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard"
        })
        {
            if (data.GetDataPresent(format)
                && data.GetData(format) is MemoryStream stream
                && stream.Length >= 4)
            {
                byte[] bytes = new byte[4];
                // The stream may not start at its beginning when handed over.
                stream.Position = 0;
                if (stream.Read(bytes, 0, 4) == 4
                    && BitConverter.ToInt32(bytes, 0) == 0)
                    return true;
            }
        }

        return false;
    }

    private static BitmapSource? ReadImage(IDataObject data)
    {
        // PNG is the way to keep transparency; the plain bitmap flattens it.
        if (data.GetDataPresent("PNG")
            && data.GetData("PNG") is MemoryStream png)
        {
            try
            {
                png.Position = 0;
                var decoder = new PngBitmapDecoder(png,
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Detach copies the pixels, so the bitmap no longer depends on the clipboard
                // stream.
                return Detach(decoder.Frames[0]);
            }
            catch { /* fall through to the plain bitmap */ }
        }

        if (data.GetDataPresent(DataFormats.Bitmap))
        {
            // The bitmap converted to Bgr32 has no alpha.
            var image = System.Windows.Clipboard.GetImage();
            if (image != null)
                return Detach(new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr32, null, 0));
        }

        return null;
    }

    private static void AddText(string text)
    {
        // Truncation happens before hashing, so two texts that share their first 100,000
        // characters count as one entry.
        if (text.Length > MaxTextLength)
            text = text[..MaxTextLength];

        // The prefix keeps a text from matching a file list: the text "a|b" and the files "a" and
        // "b" both join to "a|b".
        string hash = HashString("T:" + text);
        if (MoveToTop(hash))
            return;

        Insert(new ClipItem { Kind = ClipKind.Text, Text = text, Hash = hash });
    }

    private static void AddFiles(string[] files)
    {
        // File order is part of the hash, so the same files in another order become a separate
        // entry.
        string hash = HashString("F:" + string.Join("|", files));
        if (MoveToTop(hash))
            return;

        Insert(new ClipItem
        {
            Kind = ClipKind.Files,
            Files = [.. files],
            Hash = hash
        });
    }

    /// <summary>
    /// async void cannot pass exceptions to a caller, so everything after the first await stays
    /// inside this try.
    /// </summary>
    private static async void AddImage(BitmapSource image)
    {
        try
        {
            // The cast to long keeps the product from overflowing int for very large images.
            if ((long)image.PixelWidth * image.PixelHeight > MaxImagePixels)
                return;

            (byte[] png, string hash) = await Task.Run(() =>
            {
                var normal = new FormatConvertedBitmap(image,
                    System.Windows.Media.PixelFormats.Bgra32, null, 0);
                // The hash uses the decoded Bgra32 pixels, not the PNG bytes, so the same picture
                // matches however the encoder compresses it. At 3840 × 2160 the row is 15,360
                // bytes and the buffer 33,177,600 bytes.
                int stride = normal.PixelWidth * 4;
                var pixels = new byte[stride * normal.PixelHeight];
                normal.CopyPixels(pixels, stride, 0);
                string h = "I:" + Convert.ToHexString(SHA256.HashData(pixels));
                return (EncodePng(image), h);
            });

            // This first check runs before the encrypted file is written, so a repeated copy costs
            // no disk work.
            if (MoveToTop(hash))
                return;

            var item = new ClipItem
            {
                Kind = ClipKind.Image,
                Hash = hash,
                ImageWidth = image.PixelWidth,
                ImageHeight = image.PixelHeight,
                Thumbnail = MakeThumbnail(image)
            };

            // The image file is written before Insert saves the index, so the saved index only
            // names images whose file exists.
            await Task.Run(() => WriteEncrypted(ImagePath(item), png));

            // Writing the encoded PNG takes a while on a full 4K screenshot;
            // something may have happened in the meantime. Copying the same
            // image again is the common case, and must bring the first copy
            // back rather than add a second before it.
            if (MoveToTop(hash))
            {
                // The file just written backs no item in the list, so it is removed.
                try { File.Delete(ImagePath(item)); }
                catch (IOException) { }
                return;
            }

            Insert(item);
        }
        catch (Exception ex)
        {
            Log.Error("Could not store copied image", ex);
        }
    }

    /// <summary>
    /// Called before anything is written, so copying something already in
    /// the history does not spend time on it and does not add a second copy
    /// once the work is done.
    /// </summary>
    private static bool MoveToTop(string hash)
    {
        int at = ItemList.FindIndex(i => i.Hash == hash);
        if (at < 0)
            return false;

        ClipItem existing = ItemList[at];
        // The timestamp is refreshed even when the item is already on top, so the index is saved
        // in both cases.
        existing.CreatedAt = DateTime.Now;

        if (at > 0)
        {
            ItemList.RemoveAt(at);
            ItemList.Insert(0, existing);
        }

        SaveIndex();
        Changed?.Invoke();
        return true;
    }

    private static void Insert(ClipItem item)
    {
        ItemList.Insert(0, item);
        TrimToLimit();
        SaveIndex();
        Changed?.Invoke();
    }

    /// <summary>
    /// Holds the recent items to the configured size. Pinned snippets are
    /// never removed for this: they live in the same list but measure a
    /// different limit.
    /// </summary>
    private static bool TrimToLimit()
    {
        bool removed = false;

        // Only unpinned items count toward the limit. Each pass removes the oldest unpinned item,
        // wherever pinned ones sit.
        while (ItemList.Count(i => !i.Pinned) > MaxItems)
        {
            int at = ItemList.FindLastIndex(i => !i.Pinned);
            ClipItem item = ItemList[at];

            ItemList.RemoveAt(at);
            DeleteImageFile(item);
            removed = true;
        }

        return removed;
    }

    public static void Remove(ClipItem item)
    {
        // An item that is not in the list is ignored: no save and no event.
        if (!ItemList.Remove(item))
            return;

        DeleteImageFile(item);
        SaveIndex();
        Changed?.Invoke();
    }

    /// <summary>
    /// Called when the limit drops, so items already held come down with it
    /// instead of staying until the next copy.
    /// </summary>
    public static void ApplyLimit()
    {
        // When nothing was trimmed there is no save and no event.
        if (!TrimToLimit())
            return;

        SaveIndex();
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the index again, for changes that do not come from a copy.
    /// </summary>
    public static void Persist() => SaveIndex();

    public static void Clear()
    {
        // Snippets are not recent history, so this leaves them alone.
        foreach (ClipItem item in ItemList.Where(i => !i.Pinned))
            DeleteImageFile(item);

        ItemList.RemoveAll(i => !i.Pinned);
        SaveIndex();
        Changed?.Invoke();
    }

    #endregion

    #region Snippets

    /// <summary>Snippets Glimp keeps at most, across text and images.</summary>
    public const int MaxSnippets = 50;

    public static int SnippetCount => ItemList.Count(i => i.Pinned);

    /// <summary>
    /// Fails when the snippet limit is reached, so the caller can tell the
    /// user instead of silently holding one more item than allowed.
    /// </summary>
    public static bool SetPinned(ClipItem item, bool pinned)
    {
        // Returns true when there is nothing to do, including for items no longer in the list.
        if (item.Pinned == pinned || !ItemList.Contains(item))
            return true;

        // With 50 snippets already held, pinning a 51st fails and nothing changes.
        if (pinned && SnippetCount >= MaxSnippets)
            return false;

        item.Pinned = pinned;

        // An unpinned item counts toward the recent limit again, the same
        // as copying one while the history is full.
        if (!pinned)
            TrimToLimit();

        SaveIndex();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Returns false when the clipboard stays locked, so nothing lands in it.</summary>
    public static bool PutOnClipboard(ClipItem item)
    {
        switch (item.Kind)
        {
            case ClipKind.Text:
                return TrySetClipboard(new System.Windows.DataObject(
                    DataFormats.UnicodeText, item.Text ?? string.Empty));

            case ClipKind.Files:
                var list = new System.Collections.Specialized.StringCollection();
                // A missing file list pastes as an empty drop list.
                list.AddRange((item.Files ?? []).ToArray());
                var files = new System.Windows.DataObject();
                files.SetFileDropList(list);
                return TrySetClipboard(files);

            case ClipKind.Image:
                var image = LoadImage(item);
                return image != null && ImageOutput.CopyToClipboard(image);
        }
        // Unknown kinds put nothing on the clipboard.
        return false;
    }

    /// <summary>
    /// Put the item back and paste it where the user was. The app they were
    /// using is only given the focus for an instant, because from then on
    /// everything they type goes into it.
    /// </summary>
    public static async void Paste(ClipItem item, nint targetWindow)
    {
        try
        {
            // A zero target window still leaves the item on the clipboard; only the paste is
            // skipped.
            if (!PutOnClipboard(item) || targetWindow == nint.Zero)
                return;

            // The 90 ms gives the target window time to take the focus before Ctrl+V is sent.
            // Without it the keystroke can reach the wrong window.
            NativeMethods.SetForegroundWindow(targetWindow);
            await Task.Delay(90);
            NativeMethods.SendCtrlV();
        }
        catch (Exception ex) { Log.Error("Paste from history failed", ex); }
    }

    #endregion

    #region Images on disk

    public static BitmapSource? LoadImage(ClipItem item)
    {
        try
        {
            byte[]? png = ReadEncrypted(ImagePath(item));
            if (png == null)
                return null;

            using var stream = new MemoryStream(png);
            var decoder = new PngBitmapDecoder(stream,
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            return Detach(decoder.Frames[0]);
        }
        catch (Exception ex)
        {
            Log.Error("Could not load clipboard image", ex);
            return null;
        }
    }

    public static void EnsureThumbnail(ClipItem item)
    {
        if (item.Kind != ClipKind.Image || item.Thumbnail != null)
            return;

        try
        {
            byte[]? png = ReadEncrypted(ImagePath(item));
            if (png == null)
                return;

            using var stream = new MemoryStream(png);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            // Only one dimension is set, so the decoder keeps the aspect ratio. Images more than
            // twice as wide as tall are limited by width: 1000 × 400 decodes at 340 × 136.
            if (item.ImageWidth > item.ImageHeight * 2)
                bitmap.DecodePixelWidth = 340;
            else
                bitmap.DecodePixelHeight = 180;
            bitmap.EndInit();

            // A frozen copy can be read from any thread and no longer needs the stream, which is
            // disposed on return.
            var frozen = new WriteableBitmap(bitmap);
            frozen.Freeze();
            item.Thumbnail = frozen;
        }
        catch (Exception ex)
        {
            Log.Error("Could not load clipboard thumbnail", ex);
        }
    }

    #endregion

    #region Disk

    private static void Load()
    {
        // Start can follow Stop, so a second Load must not add the items twice.
        ItemList.Clear();

        try
        {
            byte[]? data = ReadEncrypted(IndexPath);
            if (data == null)
            {
                // History kept off means nothing is left behind, not even
                // from a session that ran with it on.
                if (!App.Settings.ClipboardHistoryPersist)
                    WipeDisk();

                return;
            }

            var saved = JsonSerializer.Deserialize<List<ClipItem>>(data) ?? [];

            int recent = 0;
            foreach (ClipItem item in saved)
            {
                // With persistence off only the snippets are restored: that
                // part is agreed, the rest of the history is not.
                if (!item.Pinned && !App.Settings.ClipboardHistoryPersist)
                    continue;

                // Saved items are newest first, so the oldest recent items are skipped once the
                // current limit is reached. Pinned items are not counted.
                if (!item.Pinned && recent >= MaxItems)
                    continue;

                // A file that has vanished would only fill the list with rows
                // there is nothing to paste.
                if (item.Kind == ClipKind.Image && !File.Exists(ImagePath(item)))
                    continue;

                // Only items that pass every check count toward the limit, so a skipped image does
                // not use a place.
                if (!item.Pinned)
                    recent++;

                ItemList.Add(item);
            }

            // Files left behind by items that were not restored are removed
            // here.
            if (!App.Settings.ClipboardHistoryPersist)
                ForgetAllButSnippets();
        }
        catch (Exception ex)
        {
            Log.Error("Could not load clipboard history, starting empty", ex);
            // A partly filled list is discarded rather than shown.
            ItemList.Clear();
        }
    }

    private static void SaveIndex()
    {
        try
        {
            if (App.Settings.ClipboardHistoryPersist)
            {
                // With persistence on, pinned and recent items are written together.
                WriteEncrypted(IndexPath, JsonSerializer.SerializeToUtf8Bytes(ItemList));
                return;
            }

            // Persistence off: the recent items left with the session, but
            // what was deliberately pinned is still what was saved, so it
            // comes back next time.
            var kept = ItemList.Where(i => i.Pinned).ToList();
            if (kept.Count > 0)
                WriteEncrypted(IndexPath, JsonSerializer.SerializeToUtf8Bytes(kept));
            // Nothing worth keeping means there is no file to keep.
            else if (File.Exists(IndexPath))
                File.Delete(IndexPath);
        }
        catch (Exception ex)
        {
            Log.Error("Could not save clipboard history", ex);
        }
    }

    /// <summary>
    /// Drops what backs the recent items on disk, keeping only what is
    /// pinned.
    /// </summary>
    private static void ForgetAllButSnippets()
    {
        // An empty list also lands here and removes the whole folder.
        if (ItemList.All(i => !i.Pinned))
        {
            WipeDisk();
            return;
        }

        // The pinned items are kept, so the image files they point at have
        // to stay where they are.
        SaveIndex();

        try
        {
            // Windows paths are case-insensitive. Both sides are built from Folder, so full paths
            // compare directly.
            var keep = new HashSet<string>(
                ItemList.Where(i => i.Pinned && i.Kind == ClipKind.Image)
                        .Select(ImagePath),
                StringComparer.OrdinalIgnoreCase);

            // The index is excluded here because it matches "*.bin" like the image files.
            // SaveIndex above has just written it, so the folder exists.
            foreach (string file in Directory.EnumerateFiles(Folder, "*.bin"))
            {
                if (!string.Equals(file, IndexPath, StringComparison.OrdinalIgnoreCase)
                    && !keep.Contains(file))
                    File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not clear the clipboard folder", ex);
        }
    }

    /// <summary>Removes the whole folder.</summary>
    private static void WipeDisk()
    {
        try
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, recursive: true);
        }
        catch (Exception ex) { Log.Error("Could not clear clipboard folder", ex); }
    }

    private static void DeleteImageFile(ClipItem item)
    {
        if (item.Kind != ClipKind.Image)
            return;

        // A failed delete leaves an orphan file but does not stop the caller.
        try { File.Delete(ImagePath(item)); } catch { }
    }

    /// <summary>
    /// Clipboard contents can include passwords, tokens and anything else the
    /// user copied, so they are only written in protected form.
    /// </summary>
    private static void WriteEncrypted(string path, byte[] plain)
    {
        // The folder is created on every write because WipeDisk may have removed it.
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(path, NativeMethods.Protect(plain));
    }

    private static byte[]? ReadEncrypted(string path)
    {
        if (!File.Exists(path))
            return null;

        return NativeMethods.Unprotect(File.ReadAllBytes(path));
    }

    /// <summary>
    /// The clipboard is a machine-wide resource, and another app or a remote
    /// desktop session routinely holds it for an instant. Giving up after one
    /// try meant losing the copy the user just made without reason.
    /// </summary>
    private static bool TrySetClipboard(System.Windows.DataObject data)
    {
        // Up to 5 tries 80 ms apart, about 400 ms in all. copy: true leaves the data on the
        // clipboard after Glimp exits.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(80);
            }
        }

        Log.Error("Clipboard stayed locked by another app", null);
        return false;
    }

    /// <summary>
    /// 64 uppercase hex characters, compared by exact string equality in MoveToTop.
    /// </summary>
    private static string HashString(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    #endregion

    #region Bitmap helpers

    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Makes a frozen bitmap that owns its own copy of the pixels.
    /// </summary>
    internal static BitmapSource Detach(BitmapSource source)
    {
        // Converting to Bgra32 first makes the stride always width × 4. The copy is stamped at 96
        // DPI whatever the source used.
        var normal = new FormatConvertedBitmap(source,
            System.Windows.Media.PixelFormats.Bgra32, null, 0);

        int stride = normal.PixelWidth * 4;
        var pixels = new byte[stride * normal.PixelHeight];
        normal.CopyPixels(pixels, stride, 0);

        var copy = BitmapSource.Create(normal.PixelWidth, normal.PixelHeight,
            96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
            pixels, stride);
        copy.Freeze();
        return copy;
    }

    private static BitmapSource MakeThumbnail(BitmapSource image)
    {
        const double MaxWidth = 340, MaxHeight = 180;
        // Capped at 1, so small images are never enlarged. 3840 × 2160 gives min(0.0885, 0.0833) =
        // 0.0833, which is 320 × 180.
        double scale = Math.Min(1, Math.Min(MaxWidth / image.PixelWidth,
            MaxHeight / image.PixelHeight));

        // The WriteableBitmap owns its pixels, so the thumbnail does not keep the full-size image
        // alive.
        var small = new WriteableBitmap(new System.Windows.Media.Imaging.TransformedBitmap(
            image, new System.Windows.Media.ScaleTransform(scale, scale)));
        small.Freeze();
        return small;
    }

    #endregion
}
