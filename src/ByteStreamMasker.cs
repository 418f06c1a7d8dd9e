/// <summary>
/// Masks data in place and returns the same array, XORing each byte with key[1], the previous
/// original byte plus 3, and a byte from a linear congruential generator. The generator is seeded
/// from key[0], key[2] and the data length, and each of its steps supplies two mask bytes, low byte
/// first.
/// </summary>
internal static class ByteStreamMasker
{
	public static byte[] MaskBytes(byte[] key, byte[] data)
	{
		int keyByte = (int)key[1];
		int length = data.Length;
		int previous = (int)((byte)(length + 11 ^ keyByte + 7));
		uint state = (key[0] | (uint)key[2] << 8) + (uint)((uint)previous << 3);
		ushort random = 0;
		for (int i = 0; i < length; i++)
		{
			if ((i & 1) == 0)
			{
				state = state * 214013u + 2531011u;
				random = (ushort)(state >> 16);
			}
			byte mask = (byte)random;
			random = (ushort)(random >> 8);
			byte current = data[i];
			data[i] = (byte)((int)current ^ keyByte ^ previous + 3 ^ (int)mask);
			previous = (int)current;
		}
		return data;
	}
}
