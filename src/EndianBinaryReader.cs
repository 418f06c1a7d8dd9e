/*
 * Reads unsigned 16- and 32-bit integers, signed 64-bit integers and doubles from a stream, and
 * reverses the byte order of each value the base little-endian read returns unless Order is
 * BigEndian.
 */
using System;
using System.IO;

internal sealed partial class EndianBinaryReader : System.IO.BinaryReader
{
    public enum ByteOrder
    {
        LittleEndian,
        BigEndian
    }

    public ByteOrder Order;

    public EndianBinaryReader(Stream input, ByteOrder order) : base(input)
    {
        this.Order = order;
    }

    public UInt16 ReadOrderedUInt16()
    {
        var uInt16 = base.ReadUInt16();

        if (Order == ByteOrder.BigEndian)
        {
            return uInt16;
        }
        else
        {
            // For example, stream bytes 12 34 come back from the base read as 0x3412 and are
            // swapped to 0x1234.
            return (ushort)(uInt16 << 8 | uInt16 >> 8);
        }
    }

    public UInt32 ReadOrderedUInt32()
    {
        var uInt32 = base.ReadUInt32();

        if (Order == ByteOrder.BigEndian)
        {
            return uInt32;
        }
        else
        {
            // Each of the four bytes moves to its mirrored position, so 0x11223344 becomes
            // 0x44332211.
            return (uInt32 << 24 | (uInt32 >> 24) | (uInt32 & 0x00FF0000) >> 8 | ((uInt32 & 0x0000FF00) << 8));
        }
    }

    public Int64 ReadOrderedInt64()
    {
        var int64 = base.ReadInt64();

        if (Order == ByteOrder.BigEndian)
        {
            return int64;
        }
        else
        {
            Int64 result = 0;
            for (int j = 0; j < 8; j++)
            {
                // Byte j, counted from the low end, is masked out and shifted to position 7 - j,
                // so the eight bytes end in reverse order.
                result |= (Int64)((0xFF & (int64 >> (j * 8)))) << ((8 - 1 - j) * 8);
            }
            return result;
        }
    }

    public double ReadOrderedDouble()
    {
        if (Order == ByteOrder.BigEndian)
        {
            return base.ReadDouble();
        }
        else
        {
            var bytes = base.ReadBytes(8);
            byte[] val = new byte[bytes.Length];
            for (int i = 0; i < 8; i++)
            {
                val[i] = bytes[7 - i];
            }
            return BitConverter.ToDouble(val, 0);
        }
    }
}
