using System;
using System.IO;
using NAudio.Wave;

/// <summary>
/// 16-bit PCM view of an IMA4 Core Audio recording, decoded by CafFileReader. Length and
/// Position count PCM bytes. Reads decode whole packets and keep the rest of the last one for the
/// next read; seeks move by whole packets.
/// </summary>
internal sealed class AudioStreamReader : WaveStream
{
    private readonly CafFileReader reader;
    private readonly WaveFormat format;
    private byte[] pending = new byte[0];
    private int pendingOffset, pendingCount;

    public AudioStreamReader(string path)
        : this(File.OpenRead(path))
    {
    }

    public AudioStreamReader(Stream stream)
    {
        reader = new CafFileReader(stream);
        format = new WaveFormat((int)reader.Format.SampleRate, 16, (int)reader.Format.ChannelsPerFrame);
    }

    public override WaveFormat WaveFormat
    {
        get { return format; }
    }

    public override long Length
    {
        get { return reader.DataLength / reader.Format.BytesPerPacket * PacketBytes; }
    }

    public override long Position
    {
        get { return (reader.GetPosition() - reader.DataStart) / reader.Format.BytesPerPacket * PacketBytes - pendingCount; }
        set { reader.SetPosition(reader.DataStart + value / PacketBytes * reader.Format.BytesPerPacket); pendingCount = 0; }
    }

    /// <summary>
    /// PCM bytes of one packet: two bytes for each of its frames.
    /// </summary>
    private int PacketBytes
    {
        get { return (int)reader.Format.FramesPerPacket * 2; }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        count = (int)Math.Min(count, Length - Position);
        if (count > pendingCount)
        {
            // Decodes the missing packets in one call, after the rest kept from the last read.
            int packets = (count - pendingCount + PacketBytes - 1) / PacketBytes;
            byte[] decoded = new byte[pendingCount + packets * PacketBytes];
            Buffer.BlockCopy(pending, pendingOffset, decoded, 0, pendingCount);
            pendingCount += reader.ReadPcm(decoded, pendingCount, packets * PacketBytes);
            pending = decoded;
            pendingOffset = 0;
        }
        count = Math.Min(count, pendingCount);
        Buffer.BlockCopy(pending, pendingOffset, buffer, offset, count);
        pendingOffset += count;
        pendingCount -= count;
        return count;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            reader.Close();
        base.Dispose(disposing);
    }
}
