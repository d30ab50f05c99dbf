// Part of the SIP and RTP library replacement (see README.md): RTP packets (RFC 3550 section 5.1).
using System.Buffers.Binary;

namespace SIPSorcery.Net;

internal sealed class RtpPacket
{
    public int PayloadType { get; private init; }
    public uint Timestamp { get; private init; }
    public byte[] Payload { get; private init; } = [];

    /// <summary>Null for anything that is not an RTP version 2 packet.</summary>
    public static RtpPacket? Parse(byte[] data, int length)
    {
        if (length < 12 || data[0] >> 6 != 2) return null;
        var offset = 12 + (data[0] & 0x0F) * 4;
        if ((data[0] & 0x10) != 0 && length >= offset + 4)
            offset += 4 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2)) * 4;
        var end = (data[0] & 0x20) != 0 ? length - data[length - 1] : length;
        if (offset > end) return null;
        return new RtpPacket
        {
            PayloadType = data[1] & 0x7F,
            Timestamp = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)),
            Payload = data[offset..end],
        };
    }

    public static byte[] Write(int payloadType, bool marker, ushort sequence, uint timestamp, uint ssrc, byte[] payload)
    {
        var packet = new byte[12 + payload.Length];
        packet[0] = 0x80;
        packet[1] = (byte)((marker ? 0x80 : 0) | payloadType);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
        payload.CopyTo(packet, 12);
        return packet;
    }
}
