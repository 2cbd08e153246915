using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace Glimp.Recording;

/// <summary>Writes an animated GIF as frames arrive — no video container, no editor needed.</summary>
public sealed partial class GifEncoder : IFrameEncoder, IDisposable
{
    private readonly FileStream _file;
    private readonly BufferedStream _out;
    /// <summary>
    /// TryAdd returns false at once when 30 frames are already waiting, rather than blocking the
    /// capture side.
    /// </summary>
    private readonly BlockingCollection<Frame> _queue = new(boundedCapacity: 30);
    private readonly Thread _thread;
    private readonly Quantizer _quantizer = new();
    private readonly LzwWriter _lzw = new();

    public int Width { get; }
    public int Height { get; }

    /// <summary>The size a recording is scaled to: capped to <paramref name="maxSide"/>, and
    /// additionally to its logical size on a scaled display (a 2256-px-wide capture of a 1504-wide
    /// screen has nothing to gain from keeping the extra pixels).</summary>
    public static (int Width, int Height) OutputSize(int width, int height, double uiScale, int maxSide = 1280)
    {
        // A uiScale below 1 counts as 1, so nothing is enlarged. Example: 3840×2160 at scale 1.0
        // is capped by width to 1280×720.
        var scale = Math.Min(1 / Math.Max(1.0, uiScale), 1.0);
        scale = Math.Min(scale, Math.Min(maxSide / (double)width, maxSide / (double)height));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
    // Touched only by the encoder thread.
    private byte[]? _previous;
    private PendingFrame? _pending;     // held back one frame: frame N's duration runs until N+1
    private int _writtenCentiseconds;
    private Exception? _error;

    private sealed record PendingFrame(int X, int Y, int Width, int Height, byte[] Palette, int PaletteBits, byte[] Data, TimeSpan Time);

    public GifEncoder(string path, int width, int height)
    {
        Width = width;
        Height = height;
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        _out = new BufferedStream(_file, 64 * 1024);
        WriteHeader();
        _thread = new Thread(Run) { IsBackground = true, Name = "Glimp GIF encoder" };
        _thread.Start();
    }

    public bool TryAdd(Frame frame)
    {
        // A failed encoder, or one already finishing, refuses frames. The catch covers
        // CompleteAdding happening between this check and TryAdd.
        if (_error != null || _queue.IsAddingCompleted) return false;
        try { return _queue.TryAdd(frame); }
        catch (InvalidOperationException) { return false; }
    }

    public async Task FinishAsync(TimeSpan duration)
    {
        _queue.CompleteAdding();
        // The join runs on a pool thread so the caller isn't blocked. Once it returns, only this
        // thread touches _pending and _out.
        await Task.Run(() => _thread.Join());
        if (_error != null) throw new InvalidOperationException("Saving the GIF failed: " + _error.Message, _error);

        if (_pending != null)
        {
            // End the last frame when the clip ends, but never sooner than one frame period after
            // it starts — a zero-length gap makes browsers stall on that frame.
            var end = Math.Max(Centiseconds(duration), Centiseconds(_pending.Time) + 10);
            WriteFrame(_pending, end);
        }
        _out.WriteByte(0x3B);
        _out.Flush();
        _out.Dispose();
    }

    private void Run()
    {
        try
        {
            foreach (var frame in _queue.GetConsumingEnumerable())
            {
                try { Add(frame); }
                finally { frame.Release(); }
            }
        }
        catch (Exception ex)
        {
            // Stored so TryAdd refuses further frames and FinishAsync rethrows. Frames still
            // queued are drained and released.
            _error = ex;
            Services.Log.Error("GIF encoding failed", ex);
            while (_queue.TryTake(out var frame)) frame.Release();
        }
    }

    private void Add(Frame frame)
    {
        var size = Width * Height * 4;
        // A screen recorder produces static stretches between dense bursts; only the bounding box
        // of what changed is encoded, at the cost of a 4-byte offset per frame.
        var (x, y, w, h) = _previous == null
            ? (0, 0, Width, Height)
            : ChangedArea(_previous, frame.Pixels);
        if (w == 0)
        {
            return; // identical to the previous frame: the previous one's duration just grows
        }

        var encoded = EncodeRegion(frame.Pixels, x, y, w, h);
        // The new frame's start time is where the held-back frame ends, so that frame can only be
        // written now.
        if (_pending != null) WriteFrame(_pending, Centiseconds(frame.Time));
        _pending = encoded with { Time = frame.Time };

        // The whole frame is kept, not just the region, because the next comparison spans the full
        // frame.
        _previous ??= new byte[size];
        Buffer.BlockCopy(frame.Pixels, 0, _previous, 0, size);
    }

    private PendingFrame EncodeRegion(byte[] bgra, int x, int y, int w, int h)
    {
        var indices = _quantizer.Quantize(bgra, Width * 4, x, y, w, h, out var palette, out var bits);
        using var data = new MemoryStream();
        // A single-colour region still needs codes 0 and 1, so the code size never goes below 2.
        _lzw.Write(data, indices, w * h, Math.Max(2, bits));
        return new PendingFrame(x, y, w, h, palette, bits, data.ToArray(), TimeSpan.Zero);
    }

    private void WriteFrame(PendingFrame frame, int endCentiseconds)
    {
        // Example: end 250 with 240 already written gives 10. An end at or before the running
        // total still gets 2, which the next frame gives back.
        var delay = Math.Clamp(endCentiseconds - _writtenCentiseconds, 2, 65535);
        _writtenCentiseconds += delay;

        // Packed 0x04 is disposal "do not dispose", so pixels outside each sub-rectangle keep the
        // earlier frames' content. No transparent colour is set.
        _out.Write(stackalloc byte[] { 0x21, 0xF9, 4, 0x04, (byte)delay, (byte)(delay >> 8), 0, 0 });

        _out.WriteByte(0x2C);
        WriteShort(frame.X); WriteShort(frame.Y);
        WriteShort(frame.Width); WriteShort(frame.Height);
        // The size field holds bits − 1: 8 bits is written as 7 and means 256 entries, matching
        // the palette's length.
        _out.WriteByte((byte)(0x80 | (frame.PaletteBits - 1)));   // local palette, unsorted
        _out.Write(frame.Palette);
        _out.Write(frame.Data);
    }

    private void WriteHeader()
    {
        _out.Write("GIF89a"u8);
        WriteShort(Width);
        WriteShort(Height);
        _out.Write(stackalloc byte[] { 0, 0, 0 });       // no global palette, bg 0, ratio 0
        // The loop extension: omitting it makes most viewers play the clip once and stop.
        _out.Write(stackalloc byte[] { 0x21, 0xFF, 0x0B });
        _out.Write("NETSCAPE2.0"u8);
        // A sub-block of 3 bytes: id 1, then loop count 0 (little-endian) meaning forever, then
        // the terminator.
        _out.Write(stackalloc byte[] { 3, 1, 0, 0, 0 });
    }

    private void WriteShort(int value)
    {
        _out.WriteByte((byte)value);
        _out.WriteByte((byte)(value >> 8));
    }

    private static int Centiseconds(TimeSpan time) => (int)Math.Round(time.TotalMilliseconds / 10);

    /// <summary>Bounding box of the pixels that differ, ignoring the alpha byte.</summary>
    private (int X, int Y, int W, int H) ChangedArea(byte[] before, byte[] after)
    {
        // One uint per pixel, so the mask drops the alpha byte.
        var a = MemoryMarshal.Cast<byte, uint>(before.AsSpan(0, Width * Height * 4));
        var b = MemoryMarshal.Cast<byte, uint>(after.AsSpan(0, Width * Height * 4));

        int top = -1, bottom = -1;
        for (int y = 0; y < Height && top < 0; y++)
            if (RowDiffers(a, b, y)) top = y;
        if (top < 0) return (0, 0, 0, 0);
        for (int y = Height - 1; y >= top && bottom < 0; y--)
            if (RowDiffers(a, b, y)) bottom = y;

        int left = Width, right = -1;
        for (int y = top; y <= bottom; y++)
        {
            int row = y * Width;
            // Each row only scans columns outside the box found so far, so left and right only
            // widen.
            for (int x = 0; x < left; x++)
                if (((a[row + x] ^ b[row + x]) & 0x00FFFFFF) != 0) { left = x; break; }
            for (int x = Width - 1; x > right; x--)
                if (((a[row + x] ^ b[row + x]) & 0x00FFFFFF) != 0) { right = x; break; }
        }
        return (left, top, right - left + 1, bottom - top + 1);
    }

    private bool RowDiffers(ReadOnlySpan<uint> a, ReadOnlySpan<uint> b, int y)
    {
        var offset = y * Width;
        for (int x = 0; x < Width; x++)
            if (((a[offset + x] ^ b[offset + x]) & 0x00FFFFFF) != 0) return true;
        return false;
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        if (!_thread.Join(TimeSpan.FromSeconds(5))) Services.Log.Info("GIF encoder thread did not stop in time");
        try { _out.Dispose(); } catch (ObjectDisposedException) { }
        _file.Dispose();
    }
}
