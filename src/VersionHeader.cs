using System.IO;

internal sealed class VersionHeader
{
	public uint totalSize;

	public ushort majorVersion;

	public ushort minorVersion;

	/// <summary>
	/// Reads a little-endian header: 32-bit total size, then 16-bit major and minor versions.
	/// </summary>
	public VersionHeader(Stream s)
	{
		EndianBinaryReader reader = new EndianBinaryReader(s, EndianBinaryReader.ByteOrder.LittleEndian);
		this.totalSize = reader.ReadOrderedUInt32();
		this.majorVersion = reader.ReadOrderedUInt16();
		this.minorVersion = reader.ReadOrderedUInt16();
	}
}
