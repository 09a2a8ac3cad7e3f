/*
 * Writes an animated GIF89a stream one frame at a time. The first AddFrame call fixes the logical
 * screen size from that frame and writes the header, using that frame's palette as the global
 * table, followed by the looping extension. Each call then writes a delay block, an image
 * descriptor, a local 256-color table and LZW-compressed indices through the nested compressor.
 * The compressor packs variable-width codes into length-prefixed sub-blocks. SetRepeat must come
 * before the first AddFrame, and Finish or Dispose writes the trailer byte.
 */
namespace Bastion.Core.Export
{
    using System;
    using System.IO;
    using System.Text;

    public class GifEncoder : IDisposable
    {
        private readonly Stream _outputStream;
        private readonly bool _leaveOpen;
        /// <summary>
        /// Set once the header has been written; it stops the header from being written a second
        /// time and decides whether Finish writes a trailer.
        /// </summary>
        private bool _hasStarted;
        private int _width;
        private int _height;
        private int _repeatCount;

        public GifEncoder(Stream outputStream, bool leaveOpen = false)
        {
            _outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
            _leaveOpen = leaveOpen;
        }

        /// <summary>
        /// Only takes effect if called before the first AddFrame, because the value is written
        /// together with the header; a count of 0 in this extension means loop forever.
        /// </summary>
        public void SetRepeat(int repeatCount)
        {
            _repeatCount = repeatCount;
        }

        public void AddFrame(byte[] indexedPixels, byte[] paletteRgb, int width, int height, int delayMs = 100)
        {
            if (!_hasStarted)
            {
                _width = width;
                _height = height;
                WriteFileHeader(paletteRgb);
                WriteNetscapeExtension();
                _hasStarted = true;
            }

            // GIF delays are in hundredths of a second, so 100 ms becomes 10 and anything under 20
            // ms becomes 1.
            int delayCentiseconds = Math.Max(1, delayMs / 10);
            WriteGraphicControlExtension(delayCentiseconds);
            WriteImageDescriptor(width, height);
            WriteLocalColorTable(paletteRgb);
            WriteImageData(indexedPixels);
        }

        /// <summary>
        /// Writes the 0x3B trailer and flushes only when at least one frame has been added.
        /// </summary>
        public void Finish()
        {
            if (_hasStarted)
            {
                _outputStream.WriteByte(0x3B);
                _outputStream.Flush();
            }
        }

        public void Dispose()
        {
            Finish();
            // When leaveOpen was true the stream stays open, so the caller can keep using it.
            if (!_leaveOpen)
            {
                _outputStream.Dispose();
            }
        }

        private void WriteFileHeader(byte[] globalPalette)
        {
            byte[] header = Encoding.ASCII.GetBytes("GIF89a");
            _outputStream.Write(header, 0, header.Length);

            WriteShort(_width);
            WriteShort(_height);

            // Packed screen flags 0xF7 mean a global color table is present, with 8-bit color
            // resolution and a size field of 7, i.e. 2^(7+1)=256 entries. The two zero bytes that
            // follow are background color index 0 and pixel aspect ratio 0.
            _outputStream.WriteByte(0xF7);
            _outputStream.WriteByte(0x00);
            _outputStream.WriteByte(0x00);

            // Writes at most 768 palette bytes; a shorter palette is written as it is.
            _outputStream.Write(globalPalette, 0, Math.Min(globalPalette.Length, 256 * 3));
        }

        private void WriteNetscapeExtension()
        {
            // Application extension whose sub-block (id 1, a two-byte count and a terminator) sets
            // the loop count.
            _outputStream.WriteByte(0x21);
            _outputStream.WriteByte(0xFF);
            _outputStream.WriteByte(0x0B);
            byte[] signature = Encoding.ASCII.GetBytes("NETSCAPE2.0");
            _outputStream.Write(signature, 0, signature.Length);
            _outputStream.WriteByte(0x03);
            _outputStream.WriteByte(0x01);

            WriteShort(_repeatCount);
            _outputStream.WriteByte(0x00);
        }

        private void WriteGraphicControlExtension(int delayCentiseconds)
        {
            _outputStream.WriteByte(0x21);
            _outputStream.WriteByte(0xF9);
            _outputStream.WriteByte(0x04);
            // Packed flags 0x04 select disposal method 1 (leave the frame in place) with no
            // transparency. The two zero bytes after the delay are the transparent index and the
            // block terminator.
            _outputStream.WriteByte(0x04);

            WriteShort(delayCentiseconds);

            _outputStream.WriteByte(0x00);
            _outputStream.WriteByte(0x00);
        }

        private void WriteImageDescriptor(int width, int height)
        {
            _outputStream.WriteByte(0x2C);
            // Every frame is placed at the origin (left 0, top 0).
            WriteShort(0);
            WriteShort(0);
            WriteShort(width);
            WriteShort(height);

            // 0x87 marks a local color table of 256 entries (size field 7), not interlaced.
            _outputStream.WriteByte(0x87);
        }

        private void WriteLocalColorTable(byte[] palette)
        {
            _outputStream.Write(palette, 0, Math.Min(palette.Length, 256 * 3));
        }

        private void WriteImageData(byte[] indexedPixels)
        {
            // A minimum LZW code size of 8 means codes start at 9 bits, with clear code 256 and
            // end code 257.
            _outputStream.WriteByte(8);
            var compressor = new LzwCompressor(_outputStream, 8);
            compressor.Compress(indexedPixels);
        }

        /// <summary>
        /// Writes a little-endian 16-bit value; for example, 300 is written as 0x2C then 0x01.
        /// </summary>
        private void WriteShort(int value)
        {
            _outputStream.WriteByte((byte)(value & 0xFF));
            _outputStream.WriteByte((byte)((value >> 8) & 0xFF));
        }

        /// <summary>
        /// LZW encoder for one frame's indices. It keeps a hash table keyed on prefix-plus-byte
        /// pairs, accumulates 9- to 12-bit codes into bytes, and groups those bytes into
        /// sub-blocks, each preceded by its length.
        /// </summary>
        private class LzwCompressor
        {
            private readonly Stream _stream;
            private readonly int _initCodeSize;
            private readonly int _clearCode;
            private readonly int _eofCode;

            private int _codeSize;
            private int _maxCode;
            private int _nextCode;
            private int _curAccum;
            private int _curBits;

            /// <summary>
            /// Open-addressed table: _hashTable holds the key of each occupied slot (-1 when
            /// empty), and _codeTable holds the code assigned to that slot.
            /// </summary>
            private readonly int[] _hashTable = new int[5003];
            private readonly int[] _codeTable = new int[5003];

            /// <summary>
            /// Buffer for one data sub-block; it is flushed at 254 bytes, below the 255-byte limit
            /// of a GIF sub-block.
            /// </summary>
            private readonly byte[] _packet = new byte[256];
            private int _packetLen;

            public LzwCompressor(Stream stream, int initCodeSize)
            {
                _stream = stream;
                _initCodeSize = initCodeSize;
                _clearCode = 1 << initCodeSize;
                _eofCode = _clearCode + 1;
            }

            public void Compress(byte[] pixels)
            {
                ResetTables();
                WriteCode(_clearCode);

                if (pixels.Length == 0)
                {
                    WriteCode(_eofCode);
                    FlushPacket();
                    _stream.WriteByte(0);
                    return;
                }

                // prefix holds the code for the longest string matched so far, starting with the
                // first pixel.
                int prefix = pixels[0];

                for (int i = 1; i < pixels.Length; ++i)
                {
                    int k = pixels[i];
                    // The key packs the next byte above the 12-bit prefix code, which never
                    // exceeds 4095, so each (prefix, byte) pair has a distinct key.
                    int entryKey = (k << 12) + prefix;
                    int hash = (k << 4) ^ prefix;

                    // k<<4 is at most 4080 and prefix at most 4095, so the XOR stays below 8192
                    // and a single subtraction brings it into range.
                    if (hash >= 5003)
                    {
                        hash -= 5003;
                    }

                    bool found = false;

                    if (_hashTable[hash] == entryKey)
                    {
                        prefix = _codeTable[hash];
                    }
                    else
                    {
                        if (_hashTable[hash] >= 0)
                        {
                            // On a collision the code probes backwards by a step of 5003 minus the
                            // hash, wrapping at zero, until it finds the key or reaches an empty
                            // slot; that empty slot is where a new entry goes.
                            int disp = 5003 - hash;
                            if (hash == 0) disp = 1;

                            do
                            {
                                hash -= disp;
                                if (hash < 0) hash += 5003;

                                if (_hashTable[hash] == entryKey)
                                {
                                    prefix = _codeTable[hash];
                                    found = true;
                                    break;
                                }
                            }
                            while (_hashTable[hash] >= 0);

                            if (found) continue;
                        }

                        // With no match, the code emits the current string's code and starts a new
                        // string with this byte.
                        WriteCode(prefix);
                        prefix = k;

                        // 4096 codes is the 12-bit ceiling. Once it is reached, a clear code tells
                        // the decoder to restart and the tables are reset instead of adding an
                        // entry.
                        if (_nextCode < 4096)
                        {
                            _codeTable[hash] = _nextCode++;
                            _hashTable[hash] = entryKey;
                        }
                        else
                        {
                            WriteCode(_clearCode);
                            ResetTables();
                        }
                    }
                }

                // Emits the final pending string, then the end code, then pushes out any leftover
                // bits.
                WriteCode(prefix);
                WriteCode(_eofCode);
                FlushBits();
                FlushPacket();

                // A zero-length sub-block ends the image data.
                _stream.WriteByte(0);
            }

            private void ResetTables()
            {
                for (int i = 0; i < 5003; i++)
                {
                    _hashTable[i] = -1;
                }

                // The code size returns to 9 bits, and the next free code returns to 258, right
                // after the clear and end codes.
                _codeSize = _initCodeSize + 1;
                _maxCode = (1 << _codeSize) - 1;
                _nextCode = _clearCode + 2;
            }

            private void WriteCode(int code)
            {
                // Codes are packed least-significant bit first into the accumulator, and whole
                // bytes are moved out as soon as 8 bits are available.
                _curAccum |= (code << _curBits);
                _curBits += _codeSize;

                while (_curBits >= 8)
                {
                    AppendPacketByte((byte)(_curAccum & 0xFF));
                    _curAccum >>= 8;
                    _curBits -= 8;
                }

                // Widening happens after a code is written, once the next code would no longer
                // fit. For example, when _nextCode reaches 512 at 9 bits, later codes use 10 bits,
                // and the size never goes above 12.
                if (_nextCode > _maxCode && _codeSize < 12)
                {
                    _codeSize++;
                    _maxCode = (1 << _codeSize) - 1;
                }
            }

            private void FlushBits()
            {
                // The last partial byte is padded with zero bits.
                while (_curBits > 0)
                {
                    AppendPacketByte((byte)(_curAccum & 0xFF));
                    _curAccum >>= 8;
                    _curBits -= 8;
                }
            }

            private void AppendPacketByte(byte b)
            {
                _packet[_packetLen++] = b;
                if (_packetLen >= 254)
                {
                    FlushPacket();
                }
            }

            private void FlushPacket()
            {
                if (_packetLen > 0)
                {
                    // Each sub-block starts with its byte count.
                    _stream.WriteByte((byte)_packetLen);
                    _stream.Write(_packet, 0, _packetLen);
                    _packetLen = 0;
                }
            }
        }
    }
}
