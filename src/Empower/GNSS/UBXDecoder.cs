/*
 * Finds UBX frames in a byte stream, one byte at a time, with a state machine. It checks the sync
 * pair, reads the id and a little-endian length, stores the payload, and verifies the 8-bit
 * Fletcher checksum over the id, length and payload. A valid frame is handed back as a copy
 * running from the first sync byte to the end of the payload, without the checksum bytes, which is
 * the layout UBXFrame(byte[]) expects. Nothing is decoded until Start is called, and after each
 * frame, valid or not, the decoder goes back to waiting for Sync1. DecodeBytes feeds a buffer
 * through DecodeByte and collects each finished packet.
 */
using System;
using System.Collections.Generic;

using System.Runtime.CompilerServices;

namespace Brimeto.Empower.GNSS {
    public class UBXDecoder : IDecoderBase {
        enum DecoderState {
            Idle, AwaitSync1, AwaitSync2, AwaitIdHigh, AwaitIdLow, AwaitLengthLow, AwaitLengthHigh, ReadPayload, AwaitChecksumA, AwaitChecksumB
        };

        /// <summary>
        /// Idle until Start; each finished or rejected frame returns it to AwaitSync1, not to Idle.
        /// </summary>
        DecoderState m_State;

        /// <summary>
        /// A stored frame is at most 6 header bytes plus UBX_DATA_SIZE payload bytes, so writes to
        /// m_Data stay within this size.
        /// </summary>
        int m_MaxDataSize = 32768;

        Byte[] m_Data;
        int m_DataIndex;
        ushort m_Type;
        int m_Length;
        /// <summary>
        /// Payload bytes stored so far, compared with m_Length to end the payload.
        /// </summary>
        int m_LengthCount;
        byte m_CheckA;
        byte m_CheckB;

        public UBXDecoder(ushort ID) {
            m_Data = new byte[m_MaxDataSize];
            m_Type = ID;
            Reset();
        }

        public void Reset() {
            m_DataIndex = 0;
            m_State = DecoderState.Idle;
            m_CheckA = m_CheckB = 0;
            m_Length = m_LengthCount = 0;
        }

        public void Start() {
            Reset();
            m_State = DecoderState.AwaitSync1;
        }

        public Boolean Started() {
            // in progress if we're not in the Idle state
            return m_State != DecoderState.Idle;
        }

        /// <summary>
        /// One step of the 8-bit Fletcher checksum; byte addition wraps modulo 256. For bytes 0x05
        /// then 0x01, A goes 5 then 6 and B goes 5 then 11.
        /// </summary>
        void Checksum(byte b) { m_CheckA += b; m_CheckB += m_CheckA; }

        public Boolean DecodeByte(byte ubx_byte, ref byte[] packet) {
            switch (m_State) {
                case DecoderState.Idle:
                    // not started
                    break;
                case DecoderState.AwaitSync1: 
                    // waiting for Sync1
                    if (ubx_byte == UBX.UBX_SYNC1) {
                        // Each Sync1 restarts the frame by clearing the index, the payload count
                        // and both checksums; the sync bytes are not checksummed.
                        m_LengthCount = m_DataIndex = 0;
                        m_CheckA = m_CheckB = 0;
                        m_Data[m_DataIndex++] = ubx_byte;
                        m_State = DecoderState.AwaitSync2;
                    }
                    break;
                case DecoderState.AwaitSync2:
                    // saw expected Sync1 byte, waiting for Sync2 byte
                    if (ubx_byte == UBX.UBX_SYNC2) {
                        m_Data[m_DataIndex++] = ubx_byte;
                        m_State = DecoderState.AwaitIdHigh;
                    } else 
                        m_State = DecoderState.AwaitSync1;
                    break;
                case DecoderState.AwaitIdHigh: // assemble type msb
                    // The first id byte becomes the high byte, the same order as constants such as
                    // ACK_ACK 0x0501.
                    m_Type = (ushort)(ubx_byte << 8);
                    Checksum(ubx_byte);
                    m_Data[m_DataIndex++] = ubx_byte;
                    m_State = DecoderState.AwaitIdLow;
                    break;
                case DecoderState.AwaitIdLow: // assemble type lsb
                    m_Type |= ubx_byte;
                    Checksum(ubx_byte);
                    m_Data[m_DataIndex++] = ubx_byte;
                    m_State = DecoderState.AwaitLengthLow;
                    break;
                case DecoderState.AwaitLengthLow:
                    // record Length LSB
                    m_Length = ubx_byte;
                    Checksum(ubx_byte);
                    m_Data[m_DataIndex++] = ubx_byte;
                    m_State = DecoderState.AwaitLengthHigh;
                    break;
                case DecoderState.AwaitLengthHigh:
                    // length msb completes the 16 bit length
                    m_Length |= (ushort)(ubx_byte << 8);
                    Checksum(ubx_byte);
                    m_Data[m_DataIndex++] = ubx_byte;
                    // A zero length must skip ReadPayload, which always stores the byte it
                    // receives as payload.
                    if (m_Length > UBX.UBX_DATA_SIZE)
                        m_State = DecoderState.AwaitSync1;
                    else if (m_Length == 0) 
                        m_State = DecoderState.AwaitChecksumA;
                    else
                        m_State = DecoderState.ReadPayload;
                    break;
                case DecoderState.ReadPayload:
                    // processing payload
                    if (m_LengthCount >= UBX.UBX_DATA_SIZE) 
                        m_State = DecoderState.AwaitSync1;
                    else {

                        Checksum(ubx_byte);
                        m_Data[m_DataIndex++] = ubx_byte;
                        m_LengthCount++;
                        if (m_LengthCount >= m_Length) 
                        // payload complete
                            m_State = DecoderState.AwaitChecksumA;
                        
                    }
                    // keep reading message
                    break;
                case DecoderState.AwaitChecksumA:
                    // waiting for Checksum A byte
                    if (m_CheckA == ubx_byte) 
                        m_State = DecoderState.AwaitChecksumB;
                    else 
                        m_State = DecoderState.AwaitSync1;
                    break;
                case DecoderState.AwaitChecksumB:
                    // waiting for Checksum B byte
                    if (m_CheckB == ubx_byte) {
                        // packet complete
                        packet = new byte[m_DataIndex];
                        System.Buffer.BlockCopy(m_Data, 0, packet, 0, m_DataIndex);
                    }
                    m_State = DecoderState.AwaitSync1;
                    break;
                default: m_State = DecoderState.Idle;break;
            }
            // The result only says whether packet is non-empty, so the caller must pass null, as
            // DecodeBytes does, or an old array would be reported as a new packet.
            return packet != null && packet.Length != 0;
        }

        /// <summary>
        /// Decoder state lives in fields, so a frame split across calls finishes on a later call.
        /// offset plus count must lie within data.
        /// </summary>
        public Boolean DecodeBytes(byte[] data, int offset, int count, out List<byte[]> packets) {
            packets = new List<byte[]>();
            for (int c = 0; c < count; c++) {
                byte ubx_byte = data[c + offset];
                byte[] packet = null;
                if (DecodeByte(ubx_byte, ref packet)) packets.Add(packet);
            }
            return packets.Count > 0;
        }
    }
}
