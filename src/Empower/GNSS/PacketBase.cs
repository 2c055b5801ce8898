/*
 * Base record for packets, holding an EType kind and a numeric ID, both fixed at construction.
 */
using System;

namespace Brimeto.Empower.GNSS {
    public class PacketBase {
        public enum EType { eBreak, eMessage, eDCOL, eSTIM, eNotify, eUBX };
        public PacketBase(EType type, uint iD) { Type = type; ID = iD; }
        public EType Type { get; private set; }
        public uint ID { get; private set; }
    }
}
