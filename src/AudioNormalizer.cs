using System;
using System.Diagnostics;
using NAudio.Wave;

/// <summary>
/// Automatic gain control with a ramp from the previous gain to the new one.
/// </summary>
internal sealed class AudioNormalizer
{
	private float gain = 1;
	private ElapsedTimer timer = new ElapsedTimer();
	public AudioNormalizer()
	{
	}

	public void Normalize(byte[] buf, WaveFormat format)
	{
		NormalizeBuffer(buf, 0, buf.Length, format);
	
	}

	public void NormalizeBuffer(byte[] buf, int offset, int count, WaveFormat format)
	{
		// The peak is the largest magnitude, so a large negative swing counts as much as a
		// positive one.
		int maxSample = 0;

		short sample = 0;

		for (int i = offset; i < count + offset; i += 2)
		{
			sample    = (short)((buf[i + 1] << 8) | buf[i + 0]);
			maxSample = Math.Max(Math.Abs((int)sample), maxSample);
		}

		// Gain is clamped to 1..8, aiming the peak at 13106.8, which is 40% of full scale. A peak
		// of 3276 gives about 4. A zero peak gives an infinite ratio, which clamps to gain 8.
		float newGain = Math.Max(1, Math.Min(13106.8f / maxSample, 8));

		if (newGain > 1)
		{
			// The ramp lasts 50 ms when gain drops and 100 ms when it rises, for example 800 or
			// 1600 samples at 16 kHz.
			var attackSamples = (int)(format.SampleRate * (newGain < this.gain ? 0.05 : 0.1));
			var currentGain   = 0f;

			for (var i = offset; i < count + offset; i += 2)
			{
				sample      = (short)((buf[i + 1] << 8) | buf[i + 0]);
				currentGain += 1.0f / attackSamples;
				if (currentGain > 1)
				{
					currentGain = 1;
				}
				// The product saturates at the 16-bit limits, so a gain ramping down from a higher
				// previous gain cannot wrap loud samples around.
				sample      = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, sample * (newGain * currentGain + this.gain * (1d - currentGain))));
				buf[i + 1]  = (byte)(sample >> 8);
				buf[i + 0]  = (byte)(sample & 0xFF);
			}
		}
		// The new gain is stored even when gain 1 means the buffer is left unscaled.
		this.gain = newGain;
		Trace.WriteLine(newGain);
	}

	public void ApplyMovingAverage(byte[] buf, int windowSize)
	{
		// Moving average over the last windowSize samples; the window starts zero-filled, so the
		// first outputs are attenuated.
		short[] window = new short[windowSize];
		var pos = 0;
		for (var i = 0; i < buf.Length; i += 2)
		{
			var sample = (short)((buf[i + 1] << 8) | buf[i + 0]);
			window[pos++ % window.Length] = sample;
			double total = window.Length;
			int targetSample = 0;
			for (var c = 0; c < windowSize; c++)
			{
				targetSample += window[c];
			}
			sample      = (short)(targetSample / total);
			buf[i + 1] = (byte)(sample >> 8);
			buf[i]     = (byte)(sample & 0xFF);
		}
	}
}
