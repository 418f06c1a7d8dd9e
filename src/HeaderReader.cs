using System.IO;

/// <summary>
/// Reads a chunk header: 32-bit chunk type, then 64-bit chunk size, where -1 means the chunk runs
/// to the end of the file.
/// </summary>
internal sealed class HeaderReader
{
	public uint Magic;

	public long Size;

	public HeaderReader(Stream s)
	{
		EndianBinaryReader reader = new EndianBinaryReader(s, EndianBinaryReader.ByteOrder.LittleEndian);
		this.Magic = reader.ReadOrderedUInt32();
		this.Size = reader.ReadOrderedInt64();
	}
}
