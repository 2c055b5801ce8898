/*
 * Reads and writes typed values at a cursor (_index) in the Data buffer, which a subclass must
 * assign before any call. The typed Get methods read at the cursor and advance it; when too few
 * bytes remain they return 0 or false and leave the cursor in place. Append methods write at the
 * cursor and advance it, dropping a value that doesn't fit. Endianize reverses the bytes of each
 * multi-byte number against BitConverter's host order, on reads and on writes. A StuffByte of at
 * most 0xff turns on byte stuffing for Append calls only, and the Get methods never unstuff.
 */
using System;

namespace Brimeto.Empower.GNSS {
    public class FieldWrangler {
        /// <summary>
        /// Next byte to read or write; after a run of Append calls it is also the number of bytes
        /// written.
        /// </summary>
        private int _index;

        public byte[] Data { get; protected set; }
        public bool Endianize { get; set; }
        /// <summary>
        /// Values above 0xff, like the default uint.MaxValue, turn stuffing off because no byte can
        /// equal them.
        /// </summary>
        public uint StuffByte { get; set; }
    
        /// <summary>
        /// Data is left null here, so a subclass must assign it before any cursor call.
        /// </summary>
        public FieldWrangler() {
            Endianize = false;
            StuffByte = uint.MaxValue;
            _index = 0;
        }
    
        public void Reset() { _index = 0; }
        /// <summary>
        /// _index + offset is computed as long (int plus uint), so a large offset can't wrap.
        /// Landing exactly on Data.Length is allowed, e.g. offset 4 from index 6 in a 10-byte
        /// buffer.
        /// </summary>
        public bool Offset(uint offset) { if (_index + offset <= Data.Length) { _index += (int)offset; return true; } else return false; }
    
        public int Index() { return _index; }
        /// <summary>
        /// Unlike Offset, this rejects the end position Data.Length, so it can't put the cursor
        /// just past the last byte.
        /// </summary>
        public bool Index(int index) { if (index < Data.Length) { _index = index; return true; } return false; }
    
        /// <summary>
        /// Same value as Index(); UBXFrame.GetFrame uses it as the number of frame bytes written so
        /// far.
        /// </summary>
        public int Size { get { return _index; } }
        public int RemainingBytes() { return Data.Length - _index; }

        /// <summary>
        /// Copies count bytes at the cursor and reverses them without advancing; callers check
        /// bounds first and advance afterward.
        /// </summary>
        private byte[] ReadReversed(int count) {
            byte[] tmp = new byte[count];
            Buffer.BlockCopy(Data, _index, tmp, 0, count);
            Array.Reverse(tmp);
            return tmp;
        }
    
        private void Endianize_(byte[] b) {
            if (Endianize) Array.Reverse(b);
        }
    
        /// <summary>
        /// Doubles every byte equal to StuffByte, e.g. {0x10,0x20} with StuffByte 0x10 gives
        /// {0x10,0x10,0x20}.
        /// </summary>
        private byte[] Stuff(byte[] b) {
            // The first pass counts matches so the output can be allocated at its exact size; with
            // stuffing off nothing matches and the result is a plain copy.
            int stuff = 0;
            for (int i = 0; i < b.Length; i++) {
                if (StuffByte == b[i])
                    ++stuff;
            }
    
            byte[] data = new byte[b.Length + stuff];
            int k = 0;
            for (int i = 0; i < b.Length; i++) {
                data[k++] = b[i];
                if (StuffByte == b[i])
                    data[k++] = b[i];  
            }
            return data;
        }
    
        public uint GetUint() {
            // A read that doesn't fit returns 0, which a caller can't tell from a stored zero, and
            // the cursor stays put; the other Get methods follow the same rule.
            if (_index + 4 <= Data.Length) {
                uint t;
                // With Endianize set the four bytes are reversed before conversion, so on a
                // little-endian host {0x00,0x00,0x01,0x02} reads as 0x0102 instead of 0x02010000.
                if (Endianize)
                    t = BitConverter.ToUInt32(ReadReversed(4), 0);
                else
                    t = BitConverter.ToUInt32(Data, _index);
                _index += 4;
                return t;
            }
            return 0;
        }
    
        public ushort GetUshort() {
            if (_index + 2 <= Data.Length) {
                ushort t;
                if (Endianize)
                    t = BitConverter.ToUInt16(ReadReversed(2), 0);
                else
                    t = BitConverter.ToUInt16(Data, _index);
                _index += 2;
                return t;
            }
            return 0;
        }
    
        public ulong GetUlong() {
            if (_index + 8 <= Data.Length) {
                ulong u;
                if (Endianize)
                    u = BitConverter.ToUInt64(ReadReversed(8), 0);
                else
                    u = BitConverter.ToUInt64(Data, _index);
                _index += 8;
                return u;
            }
            return 0;
        }
    
        public long GetInteger6() {
            if (_index + 6 <= Data.Length) {
                byte[] data = new byte[8];
                if (Endianize)
                    Buffer.BlockCopy(ReadReversed(6), 0, data, 0, 6);
                else Buffer.BlockCopy(Data, _index, data, 0, 6);
                // Sign-extends the 48-bit value: the six bytes fill the low end of an 8-byte
                // buffer in little-endian order, and if bit 47 is set the top two bytes become
                // 0xff. For example {0xFE,0xFF,0xFF,0xFF,0xFF,0xFF} gives -2.
                if ((data[5] & 0x80) == 0x80) { data[6] = data[7] = (byte)0xff; }
                long l = BitConverter.ToInt64(data, 0);
                _index += 6;
                return l;
            }
            return 0;
        }
    
        public long GetInteger3() {
            if (_index + 3 <= Data.Length) {
                byte[] data = new byte[4];
                if (Endianize)
                    Buffer.BlockCopy(ReadReversed(3), 0, data, 0, 3);
                else Buffer.BlockCopy(Data, _index, data, 0, 3);
                // Sign-extends the 24-bit value. {0x00,0x00,0x80} becomes {0x00,0x00,0x80,0xFF},
                // which is -8388608, while {0xFF,0xFF,0x7F} stays positive at 8388607.
                if ((data[2] & 0x80) == 0x80) {
                    data[3] = 0xff;
                }
                long n = BitConverter.ToInt32(data, 0);
                _index += 3;
                return n;
            }
            return 0;
        }
    
        public short GetShort() {
            if (_index + 2 <= Data.Length) {
                short s;
                if (Endianize)
                    s = BitConverter.ToInt16(ReadReversed(2), 0);
                else
                    s = BitConverter.ToInt16(Data, _index);
                _index += 2;
                return s;
            }
            return 0;
        }
    
        public int GetInteger() {
            if (_index + 4 <= Data.Length) {
                int s;
                if (Endianize)
                    s = BitConverter.ToInt32(ReadReversed(4), 0);
                else
                    s = BitConverter.ToInt32(Data, _index);
                _index += 4;
                return s;
            }
            return 0;
        }

        /// <summary>
        /// Reads an unsigned 16-bit value in the same way as GetUshort.
        /// </summary>
        public ushort GetWord() {
             if (_index + 2 <= Data.Length) {
                 ushort t;
                 if (Endianize)
                     t = BitConverter.ToUInt16(ReadReversed(2), 0);
                 else
                     t = BitConverter.ToUInt16(Data, _index);
                _index += 2;
                return t;
            }
            return 0;
        }
    
        public double GetDouble() {
            if (_index + 8 <= Data.Length) {
                double s;
                if (Endianize)
                    s = BitConverter.ToDouble(ReadReversed(8), 0);
                else
                    s = BitConverter.ToDouble(Data, _index);
                _index += 8;
                return s;
            }
            return 0;
        }
    
        public float GetFloat() {
            if (_index + 4 <= Data.Length) {
                float s;
                if (Endianize)
                    s = BitConverter.ToSingle(ReadReversed(4), 0);
                else
                    s = BitConverter.ToSingle(Data, _index);
                _index += 4;
                return s;
            }
            return 0;
        }
    
        public byte GetByte() {
            if (_index + 1 <= Data.Length)
                return Data[_index++];
            return 0;
        }
        /// <summary>
        /// If size bytes don't fit, nothing is copied and the cursor doesn't move. A null dst skips
        /// size bytes without copying, and a non-null dst needs room for size bytes.
        /// </summary>
        public void GetBlock(byte[] dst, int size) {
            if (_index + size > Data.Length) return;
            if (dst != null) Buffer.BlockCopy(Data, _index, dst, 0, size);
            _index += size;
        }
    
        public bool GetBool() {
            if (_index + 1 <= Data.Length) { 
                // BitConverter.ToBoolean gives true for any nonzero byte, not just 1.
                bool v = BitConverter.ToBoolean(Data, _index);
                _index++;
                return v;
            }
            return false;
        }
    
        /// <summary>
        /// With max_length 8 and the bytes "AB\0..." the result is "AB", and the cursor ends 3
        /// bytes on, just past the NUL, rather than 8 bytes on.
        /// </summary>
        public string GetAnsiString(int max_length = -1) {
            string str = "";
            int len = 0;
            // The default max_length of -1 cast to uint becomes uint.MaxValue, so the read runs to
            // the NUL or to the end of Data. Each byte is decoded on its own, so only single-byte
            // ASCII characters map one to one.
            while ((_index < Data.Length) && (len < (uint)max_length) && (Data[_index] != (byte)('\0'))) {
                str += System.Text.Encoding.UTF8.GetString(Data, _index, 1);
                _index++;
                len++;
            }
            // A field that fills max_length or runs to the end of Data has no terminator to skip;
            // otherwise the cursor steps past the NUL.
            if (len == max_length || _index == Data.Length)
                return str;
            _index++;
            return str;
        }
    
        public void AppendDouble(double d) {
            // A StuffByte above 0xff means no stuffing. Otherwise the bytes are stuffed before
            // Endianize reverses them, and the reversal keeps each doubled pair together. The fit
            // check then uses the stuffed length.
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(d);
                Endianize_(b);
                // A value that would run past Data.Length is dropped and the cursor stays put.
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            } else {
                // For example, a double whose bytes hold two stuff bytes needs 10 free bytes.
                byte[] b = Stuff(BitConverter.GetBytes(d));
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            }
        }
    
        public void AppendFloat(float f) {
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(f);
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            } else {
                byte[] b = Stuff(BitConverter.GetBytes(f));
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            }
        }
    
        public void AppendShort(short s) {
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(s);
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            } else {
                byte[] b = Stuff(BitConverter.GetBytes(s));
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            }
        }
    
        public void AppendUshort(ushort s) {
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(s);
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            } else {
                byte[] b = Stuff(BitConverter.GetBytes(s));
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
            }
        }
    
        public void AppendUint(uint i) {
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(i);
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
                return;
            }
            // With StuffByte 0x10, Endianize set and value 0x10 on a little-endian host,
            // {0x10,0,0,0} stuffs to {0x10,0x10,0,0,0} and reverses to {0,0,0,0x10,0x10}, five
            // bytes in all.
            var c = Stuff(BitConverter.GetBytes(i));
            Endianize_(c);
            if (_index + c.Length <= Data.Length) {
                Array.Copy(c, 0, Data, _index, c.Length);
                _index += c.Length;
            }
            return;
        }
    
        public void AppendInteger(Int32 i) {
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(i);
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
                return;
            }
            var d = Stuff(BitConverter.GetBytes(i));
            Endianize_(d);
            if (_index + d.Length <= Data.Length) {
                Array.Copy(d, 0, Data, _index, d.Length);
                _index += d.Length;
            }
            return;
        }
    
        public void AppendWord(UInt16 s) {
            if (StuffByte > 0xff) {
                var b = BitConverter.GetBytes(s);
                Endianize_(b);
                if (_index + b.Length <= Data.Length) {
                    Array.Copy(b, 0, Data, _index, b.Length);
                    _index += b.Length;
                }
                return;
            }
            var c = Stuff(BitConverter.GetBytes(s));
            Endianize_(c);
            if (_index + c.Length <= Data.Length) {
                Array.Copy(c, 0, Data, _index, c.Length);
                _index += c.Length;
            }
        }
    
        /// <summary>
        /// Like the other Appends, a doubled stuff byte is written only when both copies fit.
        /// </summary>
        public void AppendByte(byte b) {
            bool stuff = StuffByte <= 0xff && b == StuffByte;
            if (_index + (stuff ? 2 : 1) <= Data.Length) {
                Data[_index++] = b;
                if (stuff)
                    Data[_index++] = b;
            }
        }
    
        public void AppendBlock(byte[] block, int max_length = -1) {
            // A null block with a max_length moves the cursor forward max_length bytes without
            // writing, leaving those bytes as they were.
            if (null == block && -1 != max_length) {
                _index += max_length;
                return;
            }
            // stuff when a stuff byte is set, else write as is
            byte[] tmp = StuffByte <= 0xff ? Stuff(block) : block;
            // Truncation counts bytes after stuffing: with StuffByte 0x10, block {0x10,0x20} and
            // max_length 2, only {0x10,0x10} is written. Endianize never reverses a block, and a
            // block that doesn't fit is not written.
            int length = -1 == max_length ? tmp.Length : Math.Min(max_length, tmp.Length);
            if (_index + length <= Data.Length) {
                Array.Copy(tmp, 0, Data, _index, length);
                _index += length;
            }
        }

        public void AppendAnsiString(string str, int max_length = -1) {
            // There are three layouts. With max_length -1 the string is written followed by a NUL.
            // A string longer than max_length is truncated to max_length with no terminator.
            // Otherwise the string is padded with zero bytes up to max_length: "AB" with 4 gives
            // 'A','B',0,0, and a string of exactly max_length gets no terminator. ASCII gives one
            // byte per char, so str.Length equals the byte count.
            if (-1 == max_length) {
                AppendBlock(System.Text.Encoding.ASCII.GetBytes(str), -1);AppendByte((byte)'\0'); return;
            }
            if (str.Length > max_length) {
                AppendBlock(System.Text.Encoding.ASCII.GetBytes(str), max_length);
                return;
            }
            AppendBlock(System.Text.Encoding.ASCII.GetBytes(str), -1);
            if (str.Length < max_length) {
                byte[] tmp = new byte[max_length - str.Length];
                AppendBlock(tmp);
            }
        }

        public string GetTextField(byte n) {
            // Attempt to unpack a field of a text message where fields are delimited by comas.
            string s = "";
            // Scans all of Data from index 0, ignoring the cursor and leaving it unchanged.
            // Because count starts at -1, text before the first comma is never returned. For
            // "$GPGGA,123,456", n 0 gives "123" and n 1 gives "456"; a field that doesn't exist
            // gives an empty string.
            int count = -1;
            for (int i = 0; i < Data.Length; i++) {
                char c = System.Convert.ToChar(Data[i]);
                if (c == ',') {
                    count++;
                    if (count > n) break;
                    continue;
                }
                if (count == n) s += c;
            }
            return s;
        }
    }
}
