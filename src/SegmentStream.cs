/*
 * Exposes a byte range of a file as a stream of its own: positions count from the start of the
 * range, Length is the size of the range, and reads stop at its end. A segment string is turned
 * into a path, an offset and a count through CacheKey before the file is opened for reading.
 */
using System;
using System.IO;

/// <summary>
/// Read-only stream over a range of bytes inside a file
/// </summary>
internal sealed class SegmentStream : FileStream
{
    long _offset;
    long _count;

    SegmentStream(string path, long offset, long count)
        : base(path, FileMode.Open, FileAccess.Read)
    {
        _offset = offset;
        _count = count;
        // Goes through the overridden setter, so the file is placed at the first byte of the
        // range.
        Position = 0;
    }

    public static SegmentStream OpenSegment(string uri)
    {
        return OpenDescriptor(CacheKey.Parse(uri));
    }

    public static SegmentStream OpenDescriptor(CacheKey key)
    {
        return Create(key.Path, key.Offset, key.Count);
    }

    /// <summary>
    /// Offset: <paramref name="offset"/>, Length: <paramref name="count"/>
    /// </summary>
    public static SegmentStream Create(string path, long offset, long count)
    {
        return new SegmentStream(path, offset, count);
    }

    public override long Length
    {
        get
        {
            return _count;
        }
    }

    public override long Position
    {
        get
        {
            return base.Position - _offset;
        }
        set
        {
            base.Position = value + _offset;
        }
    }

    public override int Read(byte[] array, int offset, int count)
    {
        // Example: offset 100, count 50, file position 140 and 20 bytes requested give min(20, 10)
        // = 10; at or past the end the count becomes 0.
        return base.Read(array, offset, (int)Math.Max(0, Math.Min(count, (_offset + _count) - base.Position)));

    }

    public override int ReadByte()
    {
        if ((_offset + _count) - base.Position <= 0)
            return -1;

        return base.ReadByte();
    }
}
