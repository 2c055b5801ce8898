namespace Brimeto.Empower.GNSS
{
    /// <summary>
    /// UBX-CFG-PRT Poll for active port
    /// </summary>
    public class UBX_CFG_PRT_PollUsedPort : UBX_Packet
    {
        /// <summary>
        /// Port configuration
        /// </summary>
        public UBX_CFG_PRT_PollUsedPort() : base(UBX.CFG_PRT) { }
    }
    /// <summary>
    /// UBX-CFG-PRT Poll for port
    /// </summary>
    public class UBX_CFG_PRT_PollPort : UBX_Packet
    {
        /// <summary>
        /// Port ID
        /// </summary>
        public byte portID { get; set; } = 0;
        /// <summary>
        /// Port configuration
        /// </summary>
        /// <param name="port"></param>
        public UBX_CFG_PRT_PollPort(byte port) : base(UBX.CFG_PRT) { portID = port; }
        public override byte[] Encode(out int Size)
        {
            // The frame starts with a length of 0, and the port byte is appended afterwards.
            UBXFrame ubxFrame = new UBXFrame((ushort)(this.ID), 0);
            // The single port byte is what separates this poll from UBX_CFG_PRT_PollUsedPort,
            // which shares the 0x0600 identifier and adds no payload byte.
            ubxFrame.AppendByte(portID); //portId
            return ubxFrame.GetFrame(out Size);
        }



    }
    /// <summary>
    /// UBX-CFG-PRT port configuration
    /// </summary>
    public class UBX_CFG_PRT : UBX_Packet
    {
        /// <summary>
        /// Port ID
        /// </summary>
        public byte portID { get; set; }
        /// <summary>
        /// TX ready pin configuration
        /// </summary>
        public ushort txReady { get; set; }
        /// <summary>
        /// Character length, parity and stop bits (UBX.CFG_PRT_mode_*)
        /// </summary>
        public uint mode { get; set; }
        public uint baudRate { get; set; }
        /// <summary>
        /// Input protocols (UBX.CFG_PRT_in*)
        /// </summary>
        public ushort inProtoMask { get; set; }
        /// <summary>
        /// Output protocols (UBX.CFG_PRT_out*)
        /// </summary>
        public ushort outProtoMask { get; set; }
        public ushort flags { get; set; }
        /// <summary>
        /// Port configuration
        /// </summary>
        public UBX_CFG_PRT() : base(UBX.CFG_PRT) { }
        public UBX_CFG_PRT Clone()
        {
            return (UBX_CFG_PRT)MemberwiseClone();
        }
        public override byte[] Encode(out int Size)
        {
            UBXFrame ubxFrame = new UBXFrame((ushort)(this.ID), 20);
            ubxFrame.AppendByte(portID);
            ubxFrame.AppendByte(0); //reserved
            ubxFrame.AppendUshort(txReady);
            ubxFrame.AppendUint(mode);
            ubxFrame.AppendUint(baudRate);
            ubxFrame.AppendUshort(inProtoMask);
            ubxFrame.AppendUshort(outProtoMask);
            ubxFrame.AppendUshort(flags);
            ubxFrame.AppendUshort(0); //reserved
            return ubxFrame.GetFrame(out Size);
        }
        /// <summary>
        /// Decode the 20-byte payload; any other length fails.
        /// </summary>
        public override bool Decode(UBXFrame data)
        {
            if (data.RemainingBytes() != 20)
                return false;
            portID = data.GetByte();
            data.GetByte(); //reserved
            txReady = data.GetUshort();
            mode = data.GetUint();
            baudRate = data.GetUint();
            inProtoMask = data.GetUshort();
            outProtoMask = data.GetUshort();
            flags = data.GetUshort();
            data.GetUshort(); //reserved
            return data.RemainingBytes() == 0;
        }
    }
}
