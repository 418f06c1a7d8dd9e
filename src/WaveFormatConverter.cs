using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.Compression;

/// <summary>
/// Converts buffers from one wave format to another through an ACM stream. A partial block left
/// over by one call is kept and converted with the next, and Flush converts the last one, so no
/// audio is lost.
/// </summary>
internal sealed class WaveFormatConverter : IAudioSource
{
    private readonly AcmStream stream;
    private readonly WaveFormat target;
    private int pending;

    public WaveFormatConverter(WaveFormat source, WaveFormat target)
    {
        this.target = target;
        stream = new AcmStream(source, target);
    }

    public byte[] ReadSamples(byte[] buffer, int offset, int count)
    {
        using (MemoryStream output = new MemoryStream())
        {
            while (count > 0)
            {
                int chunk = Math.Min(count, stream.SourceBuffer.Length - pending);
                Array.Copy(buffer, offset, stream.SourceBuffer, pending, chunk);
                offset += chunk;
                count -= chunk;
                int used;
                int converted = stream.Convert(pending + chunk, out used);
                output.Write(stream.DestBuffer, 0, converted);
                pending += chunk - used;
                Array.Copy(stream.SourceBuffer, used, stream.SourceBuffer, 0, pending);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Converts the partial block held back, padded with silence to one whole block.
    /// </summary>
    internal byte[] Flush()
    {
        if (pending == 0)
            return new byte[0];
        int block = stream.DestToSource(target.BlockAlign);
        return ReadSamples(new byte[block - pending % block], 0, block - pending % block);
    }

    public byte[] WriteSamples(byte[] buffer, int offset, int count)
    {
        return ReadSamples(buffer, offset, count);
    }

    public string GetSourceName()
    {
        return target.ToString();
    }

    public bool IsActive()
    {
        return true;
    }

    public int GetSampleCount()
    {
        return 0;
    }

    public WaveFormat GetWaveFormat()
    {
        return target;
    }

    public void Dispose()
    {
        stream.Dispose();
    }
}
