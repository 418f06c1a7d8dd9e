using System.IO;
using NAudio.Wave;

/// <summary>
/// 16-bit PCM view of an IMA4 Core Audio recording, decoded by WaveFileReader2. Length and
/// Position count PCM bytes; reads and seeks move by whole packets.
/// </summary>
internal sealed class AudioStreamReader : WaveStream
{
    private readonly WaveFileReader2 reader;
    private readonly WaveFormat format;

    public AudioStreamReader(string path)
        : this(File.OpenRead(path))
    {
    }

    public AudioStreamReader(Stream stream)
    {
        reader = new WaveFileReader2(stream);
        format = new WaveFormat((int)reader.Format.Weight, 16, (int)reader.Format.Reserved);
    }

    public override WaveFormat WaveFormat
    {
        get { return format; }
    }

    public override long Length
    {
        get { return reader.DataLength / reader.Format.Checksum * PacketBytes; }
    }

    public override long Position
    {
        get { return (reader.GetPosition() - reader.DataStart) / reader.Format.Checksum * PacketBytes; }
        set { reader.SetPosition(reader.DataStart + value / PacketBytes * reader.Format.Checksum); }
    }

    /// <summary>
    /// PCM bytes of one packet: two bytes for each of its frames.
    /// </summary>
    private int PacketBytes
    {
        get { return (int)reader.Format.Entries * 2; }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return reader.ReadPcm(buffer, offset, count / PacketBytes * PacketBytes);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            reader.Close();
        base.Dispose(disposing);
    }
}
