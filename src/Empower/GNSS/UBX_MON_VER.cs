namespace Brimeto.Empower.GNSS
{
    /// <summary>
    /// UBX-MON-VER receiver and software version
    /// </summary>
    public class UBX_MON_VER : UBX_Packet
    {
        public UBX_MON_VER() : base(UBX.MON_VER) { }
        /// <summary>
        /// The payload is swVersion (30 bytes) and hwVersion (10 bytes), then any number of
        /// 30-byte extension strings; the text is not kept.
        /// </summary>
        public override bool Decode(UBXFrame data)
        {
            int length = data.RemainingBytes();
            if (length < 40 || (length - 40) % 30 != 0)
                return false;
            data.GetBlock(null, length);
            return data.RemainingBytes() == 0;
        }
    }
    /// <summary>
    /// UBX-MON-VER Poll
    /// </summary>
    public class UBX_MON_VER_Poll : UBX_Packet
    {
        public UBX_MON_VER_Poll() : base(UBX.MON_VER) { }
    }
}
