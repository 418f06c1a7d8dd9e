/*
 * Reads the little-endian 32-bit length that opens a data chunk into Length.
 */
using System.IO;

sealed class DataChunk
{
    public uint Length;
    public byte[] Payload;

    public DataChunk(Stream s)
    {
        var reader = new EndianBinaryReader(s, EndianBinaryReader.ByteOrder.LittleEndian);

        Length = reader.ReadOrderedUInt32();
    }
}
