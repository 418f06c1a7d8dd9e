using System.Linq;
using NAudio.Wave;
using Xunit;

public class AudioNormalizerTests
{
    private static byte[] Constant(short value, int samples)
    {
        byte[] buffer = new byte[samples * 2];
        for (int i = 0; i < buffer.Length; i += 2)
        {
            buffer[i] = (byte)value;
            buffer[i + 1] = (byte)(value >> 8);
        }
        return buffer;
    }

    private static short[] Samples(byte[] buffer)
    {
        return Enumerable.Range(0, buffer.Length / 2).Select(i => (short)(buffer[2 * i] | buffer[2 * i + 1] << 8)).ToArray();
    }

    [Fact]
    public void RaisesAQuietBufferByAtMostEightAndLeavesAFullOneAsItIs()
    {
        AudioNormalizer normalizer = new AudioNormalizer();
        WaveFormat format = new WaveFormat(16000, 16, 1);

        byte[] quiet = Constant(1000, 4000);
        normalizer.Normalize(quiet, format);
        short[] raised = Samples(quiet);
        // The gain ramps up over 0.1 s (1600 samples) and then holds at the cap of 8.
        Assert.True(raised[0] > 1000 && raised[0] < 1100);
        Assert.True(raised.Zip(raised.Skip(1), (a, b) => a <= b).All(x => x));
        Assert.Equal(8000, raised[1600]);
        Assert.Equal(8000, raised.Last());

        byte[] full = Constant(32767, 1000);
        normalizer.Normalize(full, format);
        Assert.All(Samples(full), s => Assert.Equal(32767, s));
    }

    [Fact]
    public void KeepsScaledSamplesWithinSixteenBits()
    {
        WaveFormat format = new WaveFormat(16000, 16, 1);

        // A louder buffer after a quiet one starts at the quiet one's gain of 8 and saturates.
        AudioNormalizer afterQuiet = new AudioNormalizer();
        afterQuiet.Normalize(Constant(1000, 4000), format);
        byte[] louder = Constant(6000, 1000);
        afterQuiet.Normalize(louder, format);
        Assert.Equal(32767, Samples(louder)[0]);
        Assert.All(Samples(louder), s => Assert.True(s >= 6000));

        // A large negative swing is a peak too, so this buffer needs no gain.
        short[] swings = { 1000, -20000, 1000, -20000 };
        byte[] mixed = swings.SelectMany(s => Constant(s, 1)).ToArray();
        new AudioNormalizer().Normalize(mixed, format);
        Assert.Equal(swings, Samples(mixed));
    }
}
