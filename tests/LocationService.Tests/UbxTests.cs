/*
 * Tests UBX encoding against fixed byte strings, decoding of a byte stream through UBXDecoder, the
 * length checks in Decode, and the fill limit of the UBXFrame buffer. Hex parses expected bytes,
 * Encoded trims an encoded buffer to its reported size, Frame builds a frame the way a receiver
 * would, and Decode feeds bytes in one at a time, collecting every completed frame. Bad frames
 * must be dropped without stopping the next good frame from decoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Empower.GNSS;
using Xunit;

public class UbxTests
{
    static byte[] Hex(string text)
    {
        // Expects tokens separated by single spaces, for example "B5 62" becomes { 0xB5, 0x62 }.
        return text.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
    }

    static byte[] Encoded(UBX_Packet packet)
    {
        int size;
        byte[] data = packet.Encode(out size);
        // Encode may return a buffer longer than the frame, so only the first size bytes are
        // compared.
        return data.Take(size).ToArray();
    }

    /// <summary>A frame as the receiver sends it, with its Fletcher checksum.</summary>
    static byte[] Frame(byte msgClass, byte id, params byte[] payload)
    {
        // Sync bytes B5 62, then class, ID and the payload length, low byte first.
        List<byte> frame = new List<byte> { 0xB5, 0x62, msgClass, id, (byte)payload.Length, (byte)(payload.Length >> 8) };
        frame.AddRange(payload);
        byte a = 0, b = 0;
        // The checksum covers class, ID, length and payload but not the sync bytes, and both sums
        // wrap at 8 bits. For the MON-VER poll (0A 04 00 00), a runs 0A, 0E, 0E, 0E and b runs 0A,
        // 18, 26, 34, which gives the 0E 34 expected below.
        for (int i = 2; i < frame.Count; i++)
        {
            a += frame[i];
            b += a;
        }
        frame.Add(a);
        frame.Add(b);
        return frame.ToArray();
    }

    /// <summary>Decodes a byte stream the way the service reads the module.</summary>
    static List<UBXFrame> Decode(params byte[][] chunks)
    {
        UBXDecoder decoder = new UBXDecoder(0);
        decoder.Start();
        List<UBXFrame> frames = new List<UBXFrame>();
        foreach (byte b in chunks.SelectMany(c => c))
        {
            byte[] packet = null;
            // Returns true only when a frame completes, with packet then holding that frame's
            // bytes.
            if (decoder.DecodeByte(b, ref packet))
                frames.Add(new UBXFrame(packet));
        }
        return frames;
    }

    [Fact]
    public void SetupExchangeEncodesAndDecodes()
    {
        UBX_CFG_PRT uart = new UBX_CFG_PRT { portID = 1, txReady = 0, mode = 0x8C0, baudRate = 9600, inProtoMask = 1, outProtoMask = 1, flags = 0 };
        Assert.Equal(Hex("B5 62 0A 04 00 00 0E 34"), Encoded(new UBX_MON_VER_Poll()));
        // The baud rate 9600 = 0x2580 is sent low byte first, as 80 25 00 00.
        Assert.Equal(Hex("B5 62 06 00 14 00 01 00 00 00 C0 08 00 00 80 25 00 00 01 00 01 00 00 00 00 00 8A 79"), Encoded(uart));
        Assert.Equal(Hex("B5 62 06 00 01 00 01 08 22"), Encoded(new UBX_CFG_PRT_PollPort(1)));
        // The message ID goes out high byte first (F0 00), unlike the little-endian fields of
        // CFG-PRT.
        Assert.Equal(Hex("B5 62 06 01 02 00 F0 00 F9 11"), Encoded(new UBX_CFG_MSG_Poll(0xF000)));
        // A single rate makes the payload 3 bytes long.
        Assert.Equal(Hex("B5 62 06 01 03 00 F0 00 01 FB 10"), Encoded(new UBX_CFG_MSG { msgId = 0xF000, rate = new byte[] { 1 } }));

        // 70 bytes is 40 plus one 30-byte extension, a length UBX_MON_VER accepts.
        byte[] version = new byte[70];
        List<UBXFrame> frames = Decode(
            Frame(0x0A, 0x04, version),
            Frame(0x06, 0x00, Hex("01 00 00 00 C0 08 00 00 00 C2 01 00 07 00 03 00 00 00 00 00")),
            Frame(0x06, 0x01, Hex("F0 04 00 01 00 00 00 00")),
            Frame(0x05, 0x01, 0x06, 0x01));
        // A frame's message type is its class in the high byte and its ID in the low byte.
        Assert.Equal(new ushort[] { 0x0A04, 0x0600, 0x0601, 0x0501 }, frames.Select(f => f.m_MsgType));

        Assert.True(new UBX_MON_VER().Decode(frames[0]));
        UBX_CFG_PRT port = new UBX_CFG_PRT();
        Assert.True(port.Decode(frames[1]));
        Assert.Equal(1, port.portID);
        Assert.Equal(0x8C0u, port.mode);
        Assert.Equal(115200u, port.baudRate);
        Assert.Equal(7, port.inProtoMask);
        Assert.Equal(3, port.outProtoMask);
        UBX_CFG_PRT copy = port.Clone();
        copy.baudRate = 9600;
        // Clone must give an independent copy: changing the copy leaves the original at 115200.
        Assert.Equal(115200u, port.baudRate);
        UBX_CFG_MSG rates = new UBX_CFG_MSG();
        Assert.True(rates.Decode(frames[2]));
        Assert.Equal(0xF004, rates.msgId);
        // The rates 00 01 00 00 00 00 set a rate of 1 on the second port and 0 on the others.
        Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0 }, rates.rate);
        UBX_ACK_ACK ack = new UBX_ACK_ACK();
        Assert.True(ack.Decode(frames[3]));
        Assert.Equal(0x0601, ack.msgId);
    }

    [Fact]
    public void BadFramesYieldNoPacketAndTheNextFrameDecodes()
    {
        byte[] badChecksum = Frame(0x05, 0x01, 0x06, 0x00);
        // Flipping the final checksum byte makes the frame invalid.
        badChecksum[badChecksum.Length - 1] ^= 0xFF;
        // One byte over UBX_DATA_SIZE must be rejected, while exactly UBX_DATA_SIZE must decode.
        byte[] tooLong = Frame(0x06, 0x00, new byte[UBX.UBX_DATA_SIZE + 1]);
        byte[] longest = Frame(0x0A, 0x04, new byte[UBX.UBX_DATA_SIZE]);
        byte[] good = Frame(0x05, 0x01, 0x06, 0x01);

        Assert.Equal(new ushort[] { 0x0501 }, Decode(badChecksum, good).Select(f => f.m_MsgType));
        Assert.Equal(new ushort[] { 0x0501 }, Decode(tooLong, good).Select(f => f.m_MsgType));
        Assert.Equal(new ushort[] { 0x0A04, 0x0501 }, Decode(longest, good).Select(f => f.m_MsgType));
    }

    [Fact]
    public void AppendsFillTheFrameBufferToItsLastByte()
    {
        // A frame for no payload has room for 4 bytes after its 6-byte header.
        UBXFrame frame = new UBXFrame(0x0A04, 0);
        frame.AppendUint(0x01020304);
        Assert.Equal(10, frame.Size);

        // A stuffed byte needs room for both of its copies.
        UBXFrame stuffed = new UBXFrame(0x0A04, 0) { StuffByte = 0x10 };
        stuffed.AppendBlock(new byte[] { 1, 2, 3 });
        stuffed.AppendByte(0x10);
        // Three bytes bring the size to 9, and a stuffed 0x10 needs two bytes where only one is
        // left, so it is not appended.
        Assert.Equal(9, stuffed.Size);
        stuffed.AppendByte(0x20);
        // The plain byte 0x20 fits in the last slot.
        Assert.Equal(10, stuffed.Size);
    }

    [Fact]
    public void RepliesOfTheWrongLengthFailToDecode()
    {
        // CFG-PRT accepts only a 20-byte payload, so 19 bytes and 1 byte both fail.
        Assert.False(new UBX_CFG_PRT().Decode(Decode(Frame(0x06, 0x00, new byte[19]))[0]));
        Assert.False(new UBX_CFG_PRT().Decode(Decode(Frame(0x06, 0x00, new byte[1]))[0]));
        // CFG-MSG decodes only the 8-byte poll reply, so this 3-byte payload fails.
        Assert.False(new UBX_CFG_MSG().Decode(Decode(Frame(0x06, 0x01, 0xF0, 0x00, 0x01))[0]));
        Assert.False(new UBX_MON_VER().Decode(Decode(Frame(0x0A, 0x04, new byte[39]))[0]));
        // 41 - 40 leaves 1, which is not a multiple of 30.
        Assert.False(new UBX_MON_VER().Decode(Decode(Frame(0x0A, 0x04, new byte[41]))[0]));
    }
}
