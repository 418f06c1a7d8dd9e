using System.IO;

/// <summary>
/// Builds Core Audio Format files in memory: a 'caff' header, a 'desc' chunk and a 'data' chunk of
/// 34-byte IMA4 packets, every number big-endian.
/// </summary>
internal static class Recordings
{
    internal static byte[] Caff(string fileType, string format, params byte[][] packets)
    {
        MemoryStream s = new MemoryStream();
        Tag(s, fileType);
        Put(s, 1, 2);
        Put(s, 0, 2);
        Tag(s, "desc");
        Put(s, 32, 8);
        Put(s, (ulong)System.BitConverter.DoubleToInt64Bits(8000), 8);
        Tag(s, format);
        Put(s, 0, 4);
        Put(s, 34, 4);
        Put(s, 64, 4);
        Put(s, 1, 4);
        Put(s, 0, 4);
        Tag(s, "data");
        Put(s, (ulong)(4 + 34 * packets.Length), 8);
        Put(s, 0, 4);
        foreach (byte[] packet in packets)
            s.Write(packet, 0, packet.Length);
        return s.ToArray();
    }

    /// <summary>
    /// A packet whose header sets the predictor to 16384 and the step index to 0, with the given
    /// first data byte and zeros after it.
    /// </summary>
    internal static byte[] Packet(byte first)
    {
        byte[] packet = new byte[34];
        packet[0] = 0x40;
        packet[2] = first;
        return packet;
    }

    private static void Tag(Stream s, string tag)
    {
        foreach (char c in tag)
            s.WriteByte((byte)c);
    }

    private static void Put(Stream s, ulong value, int bytes)
    {
        for (int i = bytes - 1; i >= 0; i--)
            s.WriteByte((byte)(value >> (8 * i)));
    }
}
