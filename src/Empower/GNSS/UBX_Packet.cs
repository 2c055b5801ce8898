/*
 * Base for UBX messages: Decode accepts a frame only when all of it has been read, and Encode
 * builds an empty-payload frame typed by ID.
 */
using System;

namespace Brimeto.Empower.GNSS {
    public class UBX_Packet : PacketBase {
        public UBX_Packet(uint iD) : base(EType.eUBX, iD) {}

        public virtual Boolean Decode(UBXFrame data) {
            // must be at end of buffer
            return data.RemainingBytes() == 0;
        }

        public virtual byte[] Encode(out int Size) {
            UBXFrame frame = new UBXFrame((ushort)ID, 0);
            return frame.GetFrame(out Size);
        }
    }
}
