using System;
using System.IO;
using System.Text;
using NAudio.Wave;

/// <summary>
/// Reads the IMA4 audio of a Core Audio (.caf) file and decodes it to 16-bit PCM.
/// </summary>
sealed class CafFileReader
{
    internal long DataStart, DataLength;
    internal FileHeader Format;

    Stream s;
    AudioNormalizer normalizer = new AudioNormalizer();

    /// <summary>
    /// Reads chunks up to the data chunk and leaves the stream positioned at the first data byte.
    /// Throws if the header magic does not match or the format fields are rejected.
    /// </summary>
    public CafFileReader(Stream s)
    {
        this.s = s;

        var header = new VersionHeader(s);
        if (header.fileType != 1667327590u)
            throw new Exception(Localization.Strings.ErrFileIsNotCaf);
        FileHeader f = null;

        // Chunks that match neither magic are skipped by their Size. If the data chunk comes
        // before the format chunk, Format stays null.
        while (s.Position < s.Length)
        {
            var chunk = new HeaderReader(s);
            if (chunk.Magic == 1684370275u)
            {
                f = new FileHeader(s);
                if (f.FormatId != 1768775988u || f.BytesPerPacket == 0u)
                    throw new Exception(Localization.Strings.ErrNotIma4);
            }
            else if (chunk.Magic == 1684108385u)
            {
                new DataChunk(s);
                DataStart = s.Position;
                // A negative Size means the data length is unknown, so the data is taken to run
                // to the end of the stream.
                DataLength = chunk.Size >= 0 ? chunk.Size - 4L : s.Length - DataStart;
                break;
            }
            else
                s.Seek(chunk.Size, SeekOrigin.Current); //ignore
        }

        // Format is null when no format chunk was found before the data, and ReadPcm then fails.
        Format = f;
    }

    internal long GetPosition()
    {
        return s.Position;
    }

    internal void SetPosition(long value)
    {
        s.Position = value;
    }

    /// <summary>
    /// Fills at most count bytes of 16-bit samples into outdata at offset. It returns the number
    /// of bytes written, or 0 at the end of the data.
    /// </summary>
    public int ReadPcm(byte[] outdata, int offset, int count)
    {
        var samplecount = count / 2;
        // Reads the whole blocks whose samples fit, e.g. count 4096 gives 2048 samples; with
        // BytesPerPacket 256 and FramesPerPacket 505 this reads 2048/505 = 4 blocks of 256 bytes.
        // Reads stop at the end of the data chunk.
        var bytestoread = (int)(samplecount / Format.FramesPerPacket * Format.BytesPerPacket);
        var inputFormat = new WaveFormat((int)Format.SampleRate, (int)Format.FormatFlags, (int)Format.ChannelsPerFrame);
        var indata = new byte[bytestoread];
        long toread = Math.Min(bytestoread, DataStart + DataLength - s.Position);
        var decoder = new ImaAdpcmDecoder();

        int read = s.Read(indata, 0, (int)Math.Min(toread, indata.Length));
        if (read == 0) return 0; //EOF

        var samples = decoder.Decode(indata, (int)Format.BytesPerPacket, read);
        for (var i = 0; i < samples.Length; i++)
        {
            // Each sample is written little-endian, low byte first, so outdata must hold offset +
            // 2 * samples.Length bytes.
            outdata[offset + i * 2 + 1] = (byte)(samples[i] >> 8);
            outdata[offset + i * 2] = (byte)samples[i];
        }

        normalizer.NormalizeBuffer(outdata, offset, samples.Length * 2, inputFormat);
        return samples.Length * 2;
    }

    public void Close()
    {
        // Setting s to null makes a second Close, and the finalizer, skip the stream.
        if (s != null) { s.Close(); s.Dispose(); s = null; }
    }

    ~CafFileReader() { if (s != null) s.Dispose(); }

    static string typeToString(long type)
    {
        StringBuilder sb = new StringBuilder();
        for (var i = 8; i >= 1; i--)
            sb.Append((char)(0xff & (type >> ((i - 1) * 8))));
        return sb.ToString();
    }

    static string typeToString(uint type)
    {
        StringBuilder sb = new StringBuilder();
        for (var i = 4; i >= 1; i--)
            sb.Append((char)(0xff & (type >> ((i - 1) * 8))));
        return sb.ToString();
    }
}
