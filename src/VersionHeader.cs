using System.IO;

internal sealed class VersionHeader
{
	public uint fileType;

	public ushort fileVersion;

	public ushort fileFlags;

	/// <summary>
	/// Reads the file header: the 32-bit file type, then the 16-bit file version and flags.
	/// </summary>
	public VersionHeader(Stream s)
	{
		EndianBinaryReader reader = new EndianBinaryReader(s, EndianBinaryReader.ByteOrder.LittleEndian);
		this.fileType = reader.ReadOrderedUInt32();
		this.fileVersion = reader.ReadOrderedUInt16();
		this.fileFlags = reader.ReadOrderedUInt16();
	}
}
