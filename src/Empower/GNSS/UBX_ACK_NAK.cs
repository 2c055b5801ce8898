using System;

namespace Brimeto.Empower.GNSS
{
    /// <summary>
    /// UBX-ACK-NAK
    /// </summary>
    public class UBX_ACK_NAK : UBX_Packet
    {
        /// <summary>
        /// Message ID
        /// </summary>
        public UInt16 msgId { get; set; }
        /// <summary>
        /// Class for message was not acknowledged
        /// </summary>
        public UBX_ACK_NAK() : base(UBX.ACK_NAK) { }
        /// <summary>
        /// The payload is the same two bytes as the acknowledgement.
        /// </summary>
        public override bool Decode(UBXFrame data)
        {
            // The class byte is the high byte and the ID byte the low one, as in UBX_ACK_ACK.
            msgId = (ushort)((data.GetByte() << 8) | data.GetByte());
            return data.RemainingBytes() == 0;
        }
    }
}
