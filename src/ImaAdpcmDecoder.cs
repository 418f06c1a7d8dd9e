using System;

/// <summary>
/// Decodes 4-bit ADPCM records; the step index and predictor persist between calls, so the blocks
/// must be fed in order.
/// </summary>
internal sealed class ImaAdpcmDecoder
{
	// Step sizes for indices 0 to 88; the index is clamped to this range before each lookup.
	private static readonly int[] StepSizes =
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
	private static readonly int[] IndexAdjustments =
	{
		-1,-1,-1,-1, 2, 4, 6, 8,
		-1,-1,-1,-1, 2, 4, 6, 8
	};

	private int _stepIndex;
	private int _predictor;

	// Decodes the blocks in the buffer. If count == -1, decodes the whole buffer.

	public short[] Decode(byte[] buf, int rec_size, int count)
	{
		if (count == -1)
			count = buf.Length;
		// A step index left outside 0..88 by the last call is clamped before this lookup too.
		int c = StepSizes[Math.Min(Math.Max(_stepIndex, 0), 88)];
		int cur = 0;
		// Bytes left after the last whole record are ignored.
		int n = count / rec_size;
		// Each record yields (rec_size - 2) * 2 samples, 64 for a 34-byte record.
		short[] output = new short[n * (rec_size - 2) * 2];
		int q = 0;
		int delta;

		// Decode
		for (int i = 0; i < n; i++)
		{
			// A big-endian 16-bit header: the low 7 bits hold the step index and the high 9 bits a
			// signed predictor.
			int code = (buf[rec_size * i] << 8) | buf[rec_size * i + 1];
			int stepIndex    = code & 0x7F;         // Извлекаем индекс из ADPCM-кода
			int predictor    = code & 0xFF80;       // Последние 9 разрядов кода - смещение
			
			if ((predictor & 0x8000) > 0)
				predictor -= 0x10000;

			// With an unchanged index the predictor is resynced only when it differs by more than
			// 127, so small drift is kept.
			if (_stepIndex == stepIndex)
			{
				var diff = predictor - _predictor;
				if (diff < 0)
				{
					diff = -diff;
				}
				if (diff > 127)
				{
					_stepIndex = stepIndex;
					_predictor = predictor;
				}
			}
			else
			{
				_predictor = predictor;
				_stepIndex = stepIndex;
			}

			for (int k = 2; k < rec_size; k++)
			{
				// Each byte in the row is broken into two numbers.
				for (int byte_part = 0; byte_part < 2; byte_part++)
				{
					int t = rec_size * i + k;
					// Low nibble first, then high nibble.
					q = ((0xF & (buf[t] >> (byte_part * 4))));
					if (_stepIndex < 0)
						_stepIndex = 0;
					else if (_stepIndex > 88)
						_stepIndex = 88;
					c = StepSizes[_stepIndex];
					_stepIndex += IndexAdjustments[q];

					// The delta is step/8, plus step, step/2 and step/4 for code bits 2, 1 and 0.
					delta = c >> 3;

					if ((q & 4) > 0) delta += c;
					if ((q & 2) > 0) delta += c >> 1;
					if ((q & 1) > 0) delta += c >> 2;

					if ((q & 8) > 0) _predictor -= delta;
					else _predictor += delta;

					if (_predictor < -32768)
						_predictor = -32768;
					else if (_predictor > 32767)
						_predictor = 32767;

					output[cur++] = (short)_predictor;
				}
			}
		}
		return output;
	}
}
