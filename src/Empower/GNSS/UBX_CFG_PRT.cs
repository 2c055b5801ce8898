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
        public UBX_CFG_PRT_PollUsedPort() : base(0x0600u) { }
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
        public UBX_CFG_PRT_PollPort(byte port) : base(0x0600u) { portID = port; }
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
}
