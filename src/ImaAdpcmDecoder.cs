using System;

/// <summary>
/// Decodes 4-bit ADPCM records; the step index and predictor persist between calls, so the blocks
/// must be fed in order.
/// </summary>
internal sealed class ImaAdpcmDecoder
{
	private static int[] Bounds;
	private static int[] Decrements;

	static ImaAdpcmDecoder()
	{
		// Step sizes for indices 0 to 88; the index is clamped to this range before each lookup.
		int[] bounds =
		{
			7, 8, 9, 10, 11, 12, 13, 14, 16, 17,
			19, 21, 23, 25, 28, 31, 34, 37, 41, 45,
			50, 55, 60, 66, 73, 80, 88, 97, 107, 118,
			130, 143, 157, 173, 190, 209, 230, 253, 279, 307,
			337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
			876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066,
			2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358,
			5894, 6484, 7132, 7845, 8630, 9493,10442,11487,12635,13899,
			15289,16818,18500,20350,22385,24623,27086,29794,32767
		};
		// Index adjustment for each 4-bit code; bit 3, the sign, does not affect it.
		int[] decrements =
		{
			-1,-1,-1,-1, 2, 4, 6, 8,
			-1,-1,-1,-1, 2, 4, 6, 8
		};

		Bounds = bounds;
		Decrements = decrements;
	}
	private int _ms;
	private int _yn;

	// Decodes the blocks in the buffer. If count == -1, decodes the whole buffer.

	public short[] Decode(byte[] buf, int rec_size, int count)
	{
		if (count == -1)
			count = buf.Length;
		// A step index left outside 0..88 by the last call is clamped before this lookup too.
		int c = Bounds[Math.Min(Math.Max(_ms, 0), 88)];
		int cur = 0;
		// Bytes left after the last whole record are ignored.
		int n = count / rec_size;
		// Each record yields (rec_size - 2) * 2 samples, 64 for a 34-byte record.
		short[] output = new short[n * (rec_size - 2) * 2];
		int q = 0;
		int snd;

		// Decode
		for (int i = 0; i < n; i++)
		{
			// A big-endian 16-bit header: the low 7 bits hold the step index and the high 9 bits a
			// signed predictor.
			int code = (buf[rec_size * i] << 8) | buf[rec_size * i + 1];
			int ms1    = code & 0x7F;         // Извлекаем индекс из ADPCM-кода
			int v7    = code & 0xFF80;       // Последние 9 разрядов кода - смещение
			
			if ((v7 & 0x8000) > 0)
				v7 -= 0x10000;

			// With an unchanged index the predictor is resynced only when it differs by more than
			// 127, so small drift is kept.
			if (_ms == ms1)
			{
				var diff = v7 - _yn;
				if (diff < 0)
				{
					diff = -diff;
				}
				if (diff > 127)
				{
					_ms = ms1;
					_yn = v7;
				}
			}
			else
			{
				_yn = v7;
				_ms = ms1;
			}

			for (int k = 2; k < rec_size; k++)
			{
				// Each byte in the row is broken into two numbers.
				for (int byte_part = 0; byte_part < 2; byte_part++)
				{
					int t = rec_size * i + k;
					// Low nibble first, then high nibble.
					q = ((0xF & (buf[t] >> (byte_part * 4))));
					if (_ms < 0)
						_ms = 0;
					else if (_ms > 88)
						_ms = 88;
					c = Bounds[_ms];
					_ms += Decrements[q];

					// The delta is step/8, plus step, step/2 and step/4 for code bits 2, 1 and 0.
					snd = c >> 3;

					if ((q & 4) > 0) snd += c;
					if ((q & 2) > 0) snd += c >> 1;
					if ((q & 1) > 0) snd += c >> 2;

					if ((q & 8) > 0) _yn -= snd;
					else _yn += snd;

					if (_yn < -32768)
						_yn = -32768;
					else if (_yn > 32767)
						_yn = 32767;

					output[cur++] = (short)_yn;
				}
			}
		}
		return output;
	}
}
