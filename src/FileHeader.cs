using System.IO;

/// <summary>
/// Reads the 32-byte audio description: sample rate, format id, format flags, bytes per packet,
/// frames per packet, channels per frame and bits per channel.
/// </summary>
internal sealed class FileHeader
{
	public double SampleRate;

	public uint FormatId;

	public uint FormatFlags;

	public uint BytesPerPacket;

	public uint FramesPerPacket;

	public uint ChannelsPerFrame;

	public FileHeader(Stream s)
	{
		EndianBinaryReader reader = new EndianBinaryReader(s, EndianBinaryReader.ByteOrder.LittleEndian);
		this.SampleRate = reader.ReadOrderedDouble();
		this.FormatId = reader.ReadOrderedUInt32();
		this.FormatFlags = reader.ReadOrderedUInt32();
		this.BytesPerPacket = reader.ReadOrderedUInt32();
		this.FramesPerPacket = reader.ReadOrderedUInt32();
		this.ChannelsPerFrame = reader.ReadOrderedUInt32();
		// Bits per channel is read only so that the next chunk starts in place.
		reader.ReadOrderedUInt32();
	}
}
