/*
 * Builds the tall picture while frames arrive: the first frame is kept whole, and every later
 * frame that lines up with the last accepted one adds only its newly scrolled-in lines as a strip.
 * Add finds the columns that changed, hashes each line in 16 parts over those columns, trims
 * identical top and bottom lines as a still header and footer, and searches for the shift at which
 * most non-uniform parts match. Compose then stacks the first frame down to its footer, the strips
 * in order, and the footer of the last frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Glimp.Capture;

public enum StitchResult
{
    /// <summary>The area did not move.</summary>
    NoChange,
    /// <summary>The area changed, but no place was found where the new frame
    /// lines up with the previous one.</summary>
    NoMatch,
    /// <summary>Added (the start counts as added).</summary>
    Added,
}

/// <summary>
/// Joins the frames of a scrolled window back into one picture while it is
/// being captured - not afterwards, because by then the frames are gone.
///
/// Only the columns that changed between two frames are compared, and only the
/// lines between a still header and a still footer. Every line is hashed in
/// parts; the shift at which the most parts of the new frame match the
/// previous frame is the scroll, and the lines it brought in are added.
/// </summary>
public sealed class Stitcher
{
    /// <summary>
    /// _hashWidth is the width less a right-hand strip; columns beyond it are never compared or
    /// hashed, but they are still copied into the picture.
    /// </summary>
    readonly int _width, _height, _hashWidth;
    readonly List<byte[]> _chunks = new();  // bottom part of every frame that is new
    /// <summary>
    /// _first never changes after the first Add. _last is replaced only when a frame is added, so
    /// rejected frames are never compared against.
    /// </summary>
    byte[] _first, _last;                    // first frame, frame just before
    /// <summary>
    /// Stays -1 until the first successful match fixes the footer height of the first frame.
    /// </summary>
    int _firstFooter = -1;
    int _footer, _end;                       // still lines below the scrolled part / end of the scrolled part
    const int Tiles = 16;                    // parts per line that are hashed separately

    public int TotalHeight { get; private set; }
    /// <summary>Pixels scrolled between the two frames just stitched.</summary>
    public int LastShift { get; private set; }

    /// <summary>Size of the scrolled area in device pixels, and its scale, so
    /// that a strip at the right edge (where a scroll bar sits) is ignored.</summary>
    public Stitcher(int width, int height, double scale)
    {
        _width = width;
        _height = height;
        // Example: a 1000 px wide area at scale 1.5 drops ceil(36) = 36 columns and hashes 964; an
        // area 200 px wide or less keeps all its columns.
        int end = width > 200 ? (int)Math.Ceiling(24 * scale) : 0;
        _hashWidth = Math.Max(1, width - end);
    }

    /// <param name="frame">A 32-bit picture of the area, of the same size at
    /// every call. It is copied, not changed.</param>
    public StitchResult Add(byte[] frame)
    {
        // The first frame is taken whole and counts as added, with the full height.
        if (_last is null)
        {
            _first = Copy(frame);
            _last = _first;
            TotalHeight = _height;
            return StitchResult.Added;
        }

        int[] moving = ChangedColumns(frame, _last);
        if (moving is null) return StitchResult.NoChange;

        // Both frames are hashed over the same columns, so equal keys mean equal pixels in those
        // columns, barring hash collisions.
        var (rows, tiles, uniform) = Hash(frame, moving);
        var (oldRows, oldTiles, _) = Hash(_last, moving);

        // Too few lines changed (a blinking caret, a hover effect): that is
        // no scroll.
        int differing = 0;
        for (int i = 0; i < _height; i++)
            if (rows[i] != oldRows[i]) differing++;
        // Example: a 600 px high area needs at least 12 differing lines; a small area needs at
        // least 3.
        if (differing < Math.Max(3, _height / 50))
            return StitchResult.NoChange;

        // Lines at the top and the bottom that are identical in both frames
        // stand still (a header, a footer): only the part between them is
        // matched.
        int firstRow = 0;
        while (firstRow < _height && rows[firstRow] == oldRows[firstRow]) firstRow++;
        // Counted from the bottom and never into the lines already counted as header, so header
        // and footer never overlap.
        int lastRow = 0;
        while (lastRow < _height - firstRow && rows[_height - 1 - lastRow] == oldRows[_height - 1 - lastRow]) lastRow++;
        int endRow = _height - lastRow;

        // Each shift compares line row of the new frame with line row + shift of the previous one,
        // because scrolling down moves the content up by shift.
        int bestShift = 0;
        double bestScore = 0;
        for (int shift = 1; shift < endRow - firstRow; shift++)
        {
            int parts = 0, identical = 0;
            for (int row = firstRow; row + shift < endRow; row++)
            {
                int line = row * Tiles, next = (row + shift) * Tiles;
                for (int t = 0; t < Tiles; t++)
                {
                    // A part of one colour says nothing about the scroll:
                    // it would match at any shift.
                    if (uniform[line + t]) continue;
                    parts++;
                    if (tiles[line + t] == oldTiles[next + t]) identical++;
                }
            }
            // Too few parts to compare are not enough; what counts is the
            // share of identical parts.
            if (parts < Tiles * 4) continue;
            // The score is the share of matching parts; for example, 900 matches out of 1000 parts
            // gives 0.9.
            double score = (double)identical / parts;
            // Example: on a 1000 px area, a shift 100 px away from the last one loses 0.1 × 0.05 =
            // 0.005, enough only to break near ties.
            if (LastShift > 0) score -= Math.Abs(shift - LastShift) / (double)_height * 0.05;   // a slight preference for the last shift
            // Only a strictly higher score replaces the best, so among equal scores the smallest
            // shift wins.
            if (score > bestScore) { bestScore = score; bestShift = shift; }
        }

        // Below 60 % agreement, or with no shift that had enough parts, the frames are taken not
        // to line up.
        if (bestShift == 0 || bestScore < 0.6) return StitchResult.NoMatch;

        // The first match fixes the still footer below the scrolled part:
        // the first frame is kept only down to there.
        if (_firstFooter < 0)
        {
            // The first frame keeps its lines down to endRow; its footer lines come from the last
            // frame instead.
            _firstFooter = lastRow;
            _end = endRow;
        }

        int newEnd = Math.Max(0, _end - bestShift);
        // A strip of no lines means the area did not move forward, so nothing is stored.
        if (endRow - newEnd < 1) return StitchResult.NoChange;       // went backwards: nothing new

        _footer = lastRow;
        _end = endRow;
        int row4 = _width * 4;
        var chunk = new byte[(endRow - newEnd) * row4];
        Buffer.BlockCopy(frame, newEnd * row4, chunk, 0, chunk.Length);
        _chunks.Add(chunk);
        TotalHeight += endRow - newEnd;
        LastShift = bestShift;
        // Copied, because the caller reuses its buffer for the next grab.
        _last = Copy(frame);
        return StitchResult.Added;
    }

    /// <summary>The complete picture, as soon as it is needed for saving.</summary>
    public BitmapSource Compose()
    {
        if (_first is null || _last is null) throw new InvalidOperationException("Nothing was captured.");

        int row4 = _width * 4;
        // The first frame down to its still footer, then the new parts, then
        // the footer of the last frame.
        int firstFooter = _chunks.Count == 0 ? 0 : Math.Max(0, _firstFooter);
        // Without any strip no footer was fixed, so the first frame is used whole and no second
        // footer is added.
        int footer = _chunks.Count == 0 ? 0 : _footer;
        // Example: height 800, first footer 50, strips totalling 1200 lines and a last footer of
        // 50 give 750 + 1200 + 50 = 2000 lines.
        int height = _height - firstFooter + SumChunks() / row4 + footer;

        var pixels = new byte[height * row4];
        int offset = 0;
        Buffer.BlockCopy(_first, 0, pixels, offset, (_height - firstFooter) * row4);
        offset += (_height - firstFooter) * row4;
        foreach (var c in _chunks)
        {
            Buffer.BlockCopy(c, 0, pixels, offset, c.Length);
            offset += c.Length;
        }
        if (footer > 0)
            Buffer.BlockCopy(_last, (_height - footer) * row4, pixels, offset, footer * row4);

        // Bgr32 at 96 dpi, with the row stride of the frames; freezing makes the bitmap readable
        // from other threads.
        var image = BitmapSource.Create(_width, height, 96, 96,
            PixelFormats.Bgr32, null, pixels, row4);
        image.Freeze();
        return image;
    }

    int SumChunks() { int n = 0; foreach (var c in _chunks) n += c.Length; return n; }

    /// <summary>Every column of the area (without the strip at the right edge)
    /// in which any pixel differs between the two frames - the moving parts of
    /// the picture - or null when nothing changed.</summary>
    int[] ChangedColumns(byte[] frame, byte[] previous)
    {
        // The frame is read as 32-bit pixels, and only the first width × height of the buffer is
        // used; per column, the top byte of each pixel is masked off.
        var f = MemoryMarshal.Cast<byte, uint>(frame.AsSpan(0, _width * _height * 4));
        var p = MemoryMarshal.Cast<byte, uint>(previous.AsSpan(0, _width * _height * 4));

        var changed = new bool[_hashWidth];
        int count = 0;
        // The scan stops early once every column has changed.
        for (int row = 0; row < _height && count < _hashWidth; row++)
        {
            var fr = f.Slice(row * _width, _hashWidth);
            var pr = p.Slice(row * _width, _hashWidth);
            if (fr.SequenceEqual(pr)) continue;                                  // same row, cheap path
            for (int col = 0; col < _hashWidth; col++)
                if (!changed[col] && ((fr[col] ^ pr[col]) & 0xffffff) != 0) { changed[col] = true; count++; }
        }
        if (count == 0) return null;

        var columns = new int[count];
        int n = 0;
        // Column indexes come out in ascending order, and Hash splits them into parts in that
        // order.
        for (int col = 0; col < _hashWidth; col++) if (changed[col]) columns[n++] = col;
        return columns;
    }

    /// <summary>Key per line and per part of a line, from the pixels of the
    /// columns only - the rest of the area did not change.</summary>
    (ulong[] rows, ulong[] tiles, bool[] uniform) Hash(byte[] frame, int[] columns)
    {
        var f = MemoryMarshal.Cast<byte, uint>(frame.AsSpan(0, _width * _height * 4));
        var rows = new ulong[_height];
        var tiles = new ulong[_height * Tiles];
        var uniform = new bool[_height * Tiles];
        int n = columns.Length;
        for (int row = 0; row < _height; row++)
        {
            var line = f.Slice(row * _width, _width);
            // Each part, and then each line, is keyed with the 64-bit FNV-1a offset basis and
            // prime over the low 24 bits of each pixel; a line's key is built from its part keys.
            ulong whole = 14695981039346656037UL;
            for (int t = 0; t < Tiles; t++)
            {
                // Example: 100 changed columns give parts of 6 or 7 columns (0–6, 6–12, ...). With
                // fewer than 16 columns some parts are empty, and an empty part counts as one
                // colour.
                int from = t * n / Tiles, to = (t + 1) * n / Tiles;
                ulong key = 14695981039346656037UL;
                bool solid = true;
                uint first = from < to ? line[columns[from]] & 0xffffff : 0;
                for (int i = from; i < to; i++)
                {
                    uint c = line[columns[i]] & 0xffffff;
                    key = (key ^ c) * 1099511628211UL;
                    solid &= c == first;
                }
                tiles[row * Tiles + t] = key;
                // A part that is one colour from one end to the other is
                // background: it says nothing about a scroll and stays out of
                // the matching.
                uniform[row * Tiles + t] = solid;
                whole = (whole ^ key) * 1099511628211UL;
            }
            rows[row] = whole;
        }
        return (rows, tiles, uniform);
    }

    byte[] Copy(byte[] frame)
    {
        // Always exactly width × height × 4 bytes, whatever the length of the pooled buffer passed
        // in.
        var copy = new byte[_width * _height * 4];
        Buffer.BlockCopy(frame, 0, copy, 0, copy.Length);
        return copy;
    }
}
