/*
 * Builds a palette of up to 256 colours for one rectangle of a BGRA frame and turns that rectangle
 * into one index byte per pixel. One pass fills a histogram over 32,768 colour cells. The fullest
 * cells become palette entries holding the mean colour of their pixels, the other cells take the
 * nearest entry, and a second pass looks up each pixel through the cell-to-index map. The
 * histogram is zeroed at the end through the list of touched cells, so each call starts empty
 * without clearing every cell.
 */
namespace Glimp.Recording;

public sealed partial class GifEncoder
{
    /// <summary>Per-region palette: the 5-bits-per-channel grid cells sorted by how many
    /// pixels they hold. The 256 fullest cells become the palette; every other occupied cell
    /// maps to its nearest entry.</summary>
    private sealed class Quantizer
    {
        private const int Buckets = 1 << 15;
        private readonly int[] _count = new int[Buckets];
        /// <summary>
        /// Per-cell channel sums; long keeps them from overflowing on large regions, where an int
        /// would overflow after about 8.4 million pixels of 255.
        /// </summary>
        private readonly long[] _r = new long[Buckets], _g = new long[Buckets], _b = new long[Buckets];
        private readonly short[] _map = new short[Buckets];     // bucket → palette index, per call
        private readonly int[] _used = new int[Buckets];        // distinct buckets present, per call
        /// <summary>
        /// Reused output buffer, grown only when a region needs more room; each call overwrites it,
        /// so the result must be used before the next call.
        /// </summary>
        private byte[] _indices = Array.Empty<byte>();

        public byte[] Quantize(byte[] bgra, int stride, int x0, int y0, int w, int h, out byte[] palette, out int bits)
        {
            int distinct = 0;
            for (int y = y0; y < y0 + h; y++)
            {
                int i = y * stride + x0 * 4;
                for (int n = 0; n < w; n++)
                {
                    int key = Key(bgra[i + 2], bgra[i + 1], bgra[i]);
                    // The first pixel that lands in a cell records that cell in _used, so distinct
                    // counts the occupied cells.
                    if (_count[key]++ == 0) _used[distinct++] = key;
                    _r[key] += bgra[i + 2];
                    _g[key] += bgra[i + 1];
                    _b[key] += bgra[i];
                    i += 4;
                }
            }

            var keys = new int[distinct];
            Array.Copy(_used, keys, distinct);
            // Sorts in descending order of pixel count, so the fullest cells come first.
            Array.Sort(keys, (a, b) => _count[b].CompareTo(_count[a]));
            int entries = Math.Min(256, distinct);

            // The smallest power of two that covers entries, at least 2: five entries give bits 3
            // and an 8-colour table whose last three slots stay black.
            bits = 1;
            while ((1 << bits) < entries) bits++;
            palette = new byte[(1 << bits) * 3];

            var pr = new int[entries]; var pg = new int[entries]; var pb = new int[entries];
            for (int c = 0; c < entries; c++)
            {
                var key = keys[c];
                var n = _count[key];
                // Mean colour of the pixels in this cell, not the cell's centre.
                pr[c] = (int)(_r[key] / n);
                pg[c] = (int)(_g[key] / n);
                pb[c] = (int)(_b[key] / n);
                palette[c * 3] = (byte)pr[c];
                palette[c * 3 + 1] = (byte)pg[c];
                palette[c * 3 + 2] = (byte)pb[c];
                _map[key] = (short)c;
            }

            // The other buckets map to the nearest palette entry, with green weighted most.
            for (int c = entries; c < distinct; c++)
            {
                var key = keys[c];
                var n = _count[key];
                int r = (int)(_r[key] / n), g = (int)(_g[key] / n), b = (int)(_b[key] / n);
                int best = 0, bestDistance = int.MaxValue;
                for (int p = 0; p < entries; p++)
                {
                    int dr = r - pr[p], dg = g - pg[p], db = b - pb[p];
                    // A miss of 8 on every channel scores 192 + 256 + 128 = 576.
                    int distance = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                    if (distance < bestDistance) { bestDistance = distance; best = p; }
                }
                _map[key] = (short)best;
            }

            if (_indices.Length < w * h) _indices = new byte[w * h];
            int n2 = 0;
            for (int y = y0; y < y0 + h; y++)
            {
                int i = y * stride + x0 * 4;
                for (int x = 0; x < w; x++)
                {
                    _indices[n2++] = (byte)_map[Key(bgra[i + 2], bgra[i + 1], bgra[i])];
                    i += 4;
                }
            }

            // Leave the histogram empty for the next frame.
            for (int i = 0; i < distinct; i++)
            {
                var key = _used[i];
                _count[key] = 0;
                _r[key] = _g[key] = _b[key] = 0;
            }
            return _indices;
        }

        /// <summary>
        /// Keeps the top 5 bits of each channel, red highest: (200, 100, 50) gives 25&lt;&lt;10 |
        /// 12&lt;&lt;5 | 6 = 25990.
        /// </summary>
        private static int Key(int r, int g, int b) => r >> 3 << 10 | g >> 3 << 5 | b >> 3;
    }
}
