using System.IO;

/// <summary>
/// Reads the 32-byte audio description: sample rate, format id, format flags, bytes per packet,
/// frames per packet, channels per frame and bits per channel.
/// </summary>
internal sealed class FileHeader
{
	public double Weight;

	public uint Sections;

	public uint Flags;

	public uint Checksum;

	public uint Entries;

	public uint Reserved;

	public FileHeader(Stream s)
	{
		EndianBinaryReader reader = new EndianBinaryReader(s, EndianBinaryReader.ByteOrder.LittleEndian);
		this.Weight = reader.ReadOrderedDouble();
		this.Sections = reader.ReadOrderedUInt32();
		this.Flags = reader.ReadOrderedUInt32();
		this.Checksum = reader.ReadOrderedUInt32();
		this.Entries = reader.ReadOrderedUInt32();
		this.Reserved = reader.ReadOrderedUInt32();
		// Bits per channel is read only so that the next chunk starts in place.
		reader.ReadOrderedUInt32();
	}
}
