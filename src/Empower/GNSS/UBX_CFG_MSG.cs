using System;

namespace Brimeto.Empower.GNSS
{
    /// <summary>
    /// UBX-CFG-MSG message rates
    /// </summary>
    public class UBX_CFG_MSG : UBX_Packet
    {
        /// <summary>
        /// Message ID, class in the high byte
        /// </summary>
        public UInt16 msgId { get; set; }
        /// <summary>
        /// Per-port rates: six in a poll reply; a single rate sets the port it is received on
        /// </summary>
        public byte[] rate { get; set; }
        /// <summary>
        /// Set or get message rates
        /// </summary>
        public UBX_CFG_MSG() : base(UBX.CFG_MSG) { }
        public override byte[] Encode(out int Size)
        {
            UBXFrame ubxFrame = new UBXFrame((ushort)(this.ID), 2 + rate.Length);
            ubxFrame.AppendByte((byte)(msgId >> 8));
            ubxFrame.AppendByte((byte)(msgId & 0xff));
            ubxFrame.AppendBlock(rate);
            return ubxFrame.GetFrame(out Size);
        }
        /// <summary>
        /// Decode a poll reply: the message ID and the rates of the six ports.
        /// </summary>
        public override bool Decode(UBXFrame data)
        {
            if (data.RemainingBytes() != 8)
                return false;
            msgId = (ushort)((data.GetByte() << 8) | data.GetByte());
            rate = new byte[6];
            data.GetBlock(rate, rate.Length);
            return data.RemainingBytes() == 0;
        }
    }
    /// <summary>
    /// UBX-CFG-MSG Poll for one message's rates
    /// </summary>
    public class UBX_CFG_MSG_Poll : UBX_Packet
    {
        private readonly ushort msgId;
        public UBX_CFG_MSG_Poll(ushort msgId) : base(UBX.CFG_MSG) { this.msgId = msgId; }
        public override byte[] Encode(out int Size)
        {
            UBXFrame ubxFrame = new UBXFrame((ushort)(this.ID), 2);
            ubxFrame.AppendByte((byte)(msgId >> 8));
            ubxFrame.AppendByte((byte)(msgId & 0xff));
            return ubxFrame.GetFrame(out Size);
        }
    }
}
