using System;

namespace Brimeto.Empower.GNSS {
    public class UBXFrame : FieldWrangler {
        public ushort m_MsgType;
        // Checksums
        private byte m_CK_A;
        private byte m_CK_B;
        // from UBX
        public UBXFrame(byte[] data) {
            var length = data.Length - 6;
            Data = new byte[length];
            System.Buffer.BlockCopy(data, 6, Data, 0, length);
            m_MsgType = (ushort)(data[2] << 8 | data[3]);
        }

        public UBXFrame(ushort type, int size) {
            m_CK_A = m_CK_B = 0;
            // size is the payload capacity; 10 covers the 6 header bytes and the 2 checksum bytes,
            // with 2 bytes to spare.
            Data = new byte[size + 10];
            m_MsgType = type;
            AppendByte(UBX.UBX_SYNC1);
            AppendByte(UBX.UBX_SYNC2);
            AppendByte((byte)(m_MsgType >> 8 & 0xff));
            AppendByte((byte)(m_MsgType & 0xff));
            AppendByte(0); // length placeholder
            AppendByte(0); // length placeholder
        }

        /// <summary>
        /// Call once: it appends the checksum, so a second call would add bytes and fold earlier
        /// sums into the new ones.
        /// </summary>
        public byte[] GetFrame(out int size) {
            // Payload length is everything written after the 6-byte header, stored little-endian.
            int length = Size - 6;
            // patch packet length in the UBX header
            Data[4] = (byte)(length & 0xff);
            Data[5] = (byte)(length >> 8);
            // The 8-Bit Fletcher Algorithm, which is used in the UBX protocol, is calculated from the
            // class field to the end of the payload. The checksum field has two bytes.
            for (int i = 2; i < Size; i++) {
                m_CK_A += Data[i];
                m_CK_B += m_CK_A;
            }
            AppendByte(m_CK_A);
            AppendByte(m_CK_B);
            size = Size;
            return Data;
        }
    }
}
