using System;

namespace Brimeto.Empower.GNSS
{
    /// <summary>
    /// UBX-ACK-ACK
    /// </summary>
    public class UBX_ACK_ACK : UBX_Packet
    {
        /// <summary>
        /// Message ID
        /// </summary>
        public UInt16 msgId { get; set; }
        /// <summary>
        /// Class for message and message flow indication
        /// </summary>
        public UBX_ACK_ACK() : base(UBX.ACK_ACK) { }
        /// <summary>
        /// Decode data into object
        /// </summary>
        /// <param name="data">UBXFrame</param>
        /// <returns></returns>
        public override bool Decode(UBXFrame data)
        {
            // The first byte read becomes the high byte, so a class 0x06, ID 0x00 reply gives
            // 0x0600. This relies on C# evaluating the left GetByte call before the right one.
            msgId = (ushort)((data.GetByte() << 8) | data.GetByte());
            // The decode fails when anything follows the two identifier bytes.
            return data.RemainingBytes() == 0;
        }

    }
}
