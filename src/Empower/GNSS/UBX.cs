namespace Brimeto.Empower.GNSS {
    /// <summary>
    /// Message IDs are class in the high byte and id in the low byte, e.g. ACK_ACK 0x0501 is class
    /// 0x05, id 0x01.
    /// </summary>
    public class UBX {
        /// <summary>
        /// Largest payload length the decoder accepts; longer announced lengths drop the frame.
        /// </summary>
        public const int UBX_DATA_SIZE = 1024;
        public const byte UBX_SYNC1 = 0xB5;
        public const byte UBX_SYNC2 = 0x62;

        // ACK Messages: Positive/Negative Acknowledge
        public const ushort ACK_NAK = 0x0500;
        public const ushort ACK_ACK = 0x0501;

        // CFG Messages: Reset Receiver / Clear, Save and Load configurations
        public const ushort CFG_PRT = 0x0600;          // Polls the configuration for one I/O Port
        public const ushort CFG_PRT_inUBX = 0x0001;     // ubx protocol
        public const ushort CFG_PRT_inNMEA = 0x0002;    // nmea protocol
        public const ushort CFG_PRT_inRTCM = 0x0004;    // rtcm protocol

        public const ushort CFG_PRT_outUBX = 0x0001;    // ubx protocol
        public const ushort CFG_PRT_outNMEA = 0x0002;   // nmea protocol

        public const ushort CFG_PRT_mode_charlen_5bit = 0 << 6;     // 5 bits
        public const ushort CFG_PRT_mode_charlen_6bit = 1 << 6;     // 6 bits
        public const ushort CFG_PRT_mode_charlen_7bit = 2 << 6;     // 7 bits
        public const ushort CFG_PRT_mode_charlen_8bit = 3 << 6;     // 8 bits
        public const ushort CFG_PRT_mode_parity_even = 0 << 9;      // Even parity
        public const ushort CFG_PRT_mode_parity_odd = 1 << 9;       // Odd parity
        /// <summary>
        /// Unlike the other parity values this is shifted by 10, not 9, giving 0x0800.
        /// </summary>
        public const ushort CFG_PRT_mode_parity_none = 2 << 10;     // No parity
        public const ushort CFG_PRT_mode_stop_1 = 0 << 12;          // 1 stop bit
        public const ushort CFG_PRT_mode_stop_1_5 = 1 << 12;        // 1.5 stop bit
        public const ushort CFG_PRT_mode_stop_2 = 2 << 12;          // 2 stop bits
        public const ushort CFG_PRT_mode_stop_0_5 = 3 << 12;        // 0.5 stop bit

        public const ushort CFG_MSG = 0x0601;          // Configure the contents of the navigation message block.

        public const ushort MON_VER = 0x0A04;          // ROM and FLASH, FPGA, Boot Image and OS versions.

        // NMEA messages
        public const ushort NMEA_GGA = 0xF000;          // Global Positioning System Fix Data
        public const ushort NMEA_GLL = 0xF001;          // Latitude, longitude, UTC time
        public const ushort NMEA_GSA = 0xF002;          // DOP and Active satellites
        public const ushort NMEA_GSV = 0xF003;          // Satellites in view
        public const ushort NMEA_RMC = 0xF004;          // Recommended Minimum data                     
        public const ushort NMEA_VTG = 0xF005;          // Course over ground and ground speed 
        public const ushort NMEA_GRS = 0xF006;          // GPS range residuals
        public const ushort NMEA_GST = 0xF007;          // GPS pseudorange noise statistics
        public const ushort NMEA_ZDA = 0xF008;          // Time within day, month, year, time zone
        public const ushort NMEA_GBS = 0xF009;          // Satellite fault detection
        public const ushort NMEA_DTM = 0xF00A;          // Datum reference
        public const ushort NMEA_GNS = 0xF00D;          // GNSS fix data
        public const ushort NMEA_VLW = 0xF00F;          // Total and total since last reset of trip odometer.

        public const ushort NMEA_GPQ = 0xF040;          // Poll GxGGA, GxRMC, GxVTG and GxGLL messages
        public const ushort NMEA_TXT = 0xF041;          // Text Transmission
        public const ushort NMEA_GNQ = 0xF042;          // Poll GxGGA, GxRMC, GxVTG, GxGLL, GxGSA, GxGSV, GxRMC and GxGST messages
        public const ushort NMEA_GLQ = 0xF043;          // Poll GxGGA, GxRMC, GxVTG, GxGLL, GxGSA, GxGSV, GxRMC, GxGST, GxGRS, GxGBS, GxDTM, GxGNS,
                                                        // GxVLW, GxEVE and GxHDT messages
        public const ushort NMEA_GBQ = 0xF044;          // Poll GxGGA, GxRMC, GxVTG, GxGLL, GxGSA, GxGSV, GxRMC, GxGST, GxGRS, GxGBS, GxDTM, GxGNS,
                                                        // GxVLW, GxEVE and GxHDT messages.
    };
}
