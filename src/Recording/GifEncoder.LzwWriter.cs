/*
 * Compresses a frame's palette indices into a GIF image-data section: a code-size byte, LZW codes
 * packed into sub-blocks of at most 255 bytes, each led by its length, and a closing zero byte.
 * Write runs the dictionary, Emit packs the codes into bits, AddByte fills the current sub-block,
 * and FlushBlock writes it out.
 */
using System.IO;

namespace Glimp.Recording;

public sealed partial class GifEncoder
{
    /// <summary>GIF's LZW: the dictionary resets when it fills, and codes are packed LSB-first.
    /// The table is a flat array stamped with a generation number, so clearing it costs an
    /// increment instead of wiping a million entries.</summary>
    private sealed class LzwWriter
    {
        private const int MaxCode = 1 << 12;     // GIF caps codes at 12 bits
        /// <summary>
        /// Keys fit because prefix codes stay below 4096 and pixels below 256, so
        /// prefix&lt;&lt;8|pixel is always under 2^20.
        /// </summary>
        private readonly int[] _table = new int[1 << 20];   // prefix*256 + pixel → code
        /// <summary>
        /// A _table entry counts only where its stamp equals _generation; any older stamp reads as
        /// absent.
        /// </summary>
        private readonly int[] _stamp = new int[1 << 20];
        private int _generation;
        private Stream _output = Stream.Null;
        private readonly byte[] _block = new byte[255];
        private int _blockLength;
        private int _bitBuffer, _bitCount;

        public void Write(Stream output, byte[] indices, int count, int minCodeSize)
        {
            _output = output;
            _blockLength = 0;
            _bitBuffer = 0;
            _bitCount = 0;

            output.WriteByte((byte)minCodeSize);
            // For minCodeSize 2: the clear code is 4, the end code is 5, the first free code is 6,
            // and codes start at 3 bits.
            int clearCode = 1 << minCodeSize, eofCode = clearCode + 1;
            int codeSize = minCodeSize + 1;
            int next = eofCode + 1;
            _generation++;

            Emit(clearCode, codeSize);
            int prefix = indices[0];
            for (int i = 1; i < count; i++)
            {
                int pixel = indices[i];
                int key = (prefix << 8) | pixel;
                // The string prefix+pixel is already known, so extend the match and read on
                // without emitting.
                if (_stamp[key] == _generation)
                {
                    prefix = _table[key];
                    continue;
                }
                Emit(prefix, codeSize);
                // With 3-bit codes this widens once next reaches 8, so every later code goes out
                // at 4 bits.
                if (next >= (1 << codeSize) && codeSize < 12) codeSize++;
                if (next < MaxCode)
                {
                    _table[key] = next++;
                    _stamp[key] = _generation;
                }
                else
                {
                    // At 4096 the table is full: a clear code plus a new generation empty the
                    // dictionary without touching either array.
                    Emit(clearCode, codeSize);
                    _generation++;
                    codeSize = minCodeSize + 1;
                    next = eofCode + 1;
                }
                prefix = pixel;
            }
            Emit(prefix, codeSize);
            if (next >= (1 << codeSize) && codeSize < 12) codeSize++;
            Emit(eofCode, codeSize);

            // Pushes the last partial byte, with its unused high bits left zero.
            if (_bitCount > 0) AddByte((byte)_bitBuffer);
            FlushBlock();
            output.WriteByte(0);
        }

        private void Emit(int code, int size)
        {
            // LSB-first: each new code sits above the bits still pending, and whole bytes drain
            // from the bottom.
            _bitBuffer |= code << _bitCount;
            _bitCount += size;
            while (_bitCount >= 8)
            {
                AddByte((byte)_bitBuffer);
                _bitBuffer >>= 8;
                _bitCount -= 8;
            }
        }

        private void AddByte(byte value)
        {
            _block[_blockLength++] = value;
            if (_blockLength == 255) FlushBlock();
        }

        private void FlushBlock()
        {
            if (_blockLength == 0) return;
            _output.WriteByte((byte)_blockLength);
            _output.Write(_block, 0, _blockLength);
            _blockLength = 0;
        }
    }
}
