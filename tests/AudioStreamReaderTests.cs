using System;
using System.IO;
using System.Linq;
using Xunit;

public class AudioStreamReaderTests
{
    [Fact]
    public void DecodesAnIma4RecordingToPcm()
    {
        // Two equal packets, and 46 bytes of another chunk after the data chunk.
        byte[] file = Recordings.Caff("caff", "ima4", Recordings.Packet(0x07), Recordings.Packet(0x07)).Concat(new byte[46]).ToArray();
        using (AudioStreamReader reader = new AudioStreamReader(new MemoryStream(file)))
        {
            Assert.Equal(8000, reader.WaveFormat.SampleRate);
            Assert.Equal(16, reader.WaveFormat.BitsPerSample);
            Assert.Equal(1, reader.WaveFormat.Channels);
            Assert.Equal(256, reader.Length);

            // Requests that are no multiple of a 128-byte packet are filled until the data ends.
            byte[] buffer = new byte[4096];
            Assert.Equal(100, reader.Read(buffer, 0, 100));
            Assert.Equal(100, reader.Position);
            Assert.Equal(100, reader.Read(buffer, 100, 100));
            Assert.Equal(56, reader.Read(buffer, 200, 1000));
            short[] samples = new short[128];
            Buffer.BlockCopy(buffer, 0, samples, 0, 256);
            // Code 7 then zeros: the step grows to index 8 and falls back one index a sample.
            Assert.Equal(new short[] { 16395, 16397, 16398, 16399, 16400, 16401, 16402, 16403, 16404, 16404 }, samples.Take(10));
            Assert.Equal(16404, samples[63]);
            Assert.Equal(samples.Take(64), samples.Skip(64));
            Assert.Equal(256, reader.Position);
            Assert.Equal(0, reader.Read(buffer, 0, buffer.Length));
        }
    }

    [Fact]
    public void ReadsWholePacketsOfTheDataChunkOnly()
    {
        byte[] file = Recordings.Caff("caff", "ima4", Recordings.Packet(0x07), Recordings.Packet(0x07)).Concat(new byte[46]).ToArray();
        CafFileReader reader = new CafFileReader(new MemoryStream(file));
        byte[] first = new byte[200], second = new byte[200], rest = new byte[4096];

        // 200 bytes hold one packet's 128, so one whole packet is read and the next starts in place.
        Assert.Equal(128, reader.ReadPcm(first, 0, 200));
        Assert.Equal(128, reader.ReadPcm(second, 0, 200));
        Assert.Equal(first, second);
        // The other chunk after the data is not decoded.
        Assert.Equal(0, reader.ReadPcm(rest, 0, 4096));
        reader.Close();
    }

    [Fact]
    public void RefusesOtherFilesAndFormats()
    {
        Exception notCaff = Assert.Throws<Exception>(() => new AudioStreamReader(new MemoryStream(Recordings.Caff("RIFF", "ima4"))));
        Assert.Equal(Localization.Strings.ErrFileIsNotCaf, notCaff.Message);
        Exception notIma4 = Assert.Throws<Exception>(() => new AudioStreamReader(new MemoryStream(Recordings.Caff("caff", "lpcm"))));
        Assert.Equal(Localization.Strings.ErrNotIma4, notIma4.Message);
    }
}
