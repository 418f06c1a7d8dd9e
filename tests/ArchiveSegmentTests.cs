/*
 * Checks that a CacheKey built from a tar entry's data offset and size, in an archive whose folder
 * name holds ':' and '\', opens through SegmentStream.OpenSegment to exactly that entry's bytes.
 * The key also has to start with the program's file scheme and end with the entry's name.
 */
using System;
using System.IO;
using System.Linq;
using tar_cs;
using Xunit;

public class ArchiveSegmentTests
{
    [Fact]
    public void RecordingInANoteArchiveReadsBackThroughItsKey()
    {
        // The folder's name holds ':' and '\', which a key's path keeps.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "c:\\notes");
        Directory.CreateDirectory(folder);
        string archive = Path.Combine(folder, "note.anpf");
        byte[] recording = Recordings.Caff("caff", "ima4", Recordings.Packet(0x07), Recordings.Packet(0x70));
        using (FileStream stream = File.Create(archive))
        using (TarWriter writer = new TarWriter(stream))
        {
            // An entry with a long name goes ahead of the recording, so the recording's data
            // offset has to come from the reader's position and cannot be assumed.
            writer.Write(new MemoryStream(new byte[700]), 700, new string('p', 150) + ".pdf");
            writer.Write(new MemoryStream(recording), recording.Length, "0.caf");
            writer.Write(new MemoryStream(new byte[10]), 10, "note.xml");
        }

        string key = null;
        using (FileStream stream = File.OpenRead(archive))
        {
            TarReader reader = new TarReader(stream);
            while (reader.MoveNext(true))
            {
                // As TarStorage makes it: the entry's data starts where the reader stands.
                if (reader.FileInfo.FileName == "0.caf")
                    key = new CacheKey(archive, stream.Position, reader.FileInfo.SizeInBytes, reader.FileInfo.FileName).ToString();
            }
        }

        Assert.StartsWith(AudioNote.Usefuls.FileScheme, key);
        // The program reads a recording's kind from the end of its key.
        Assert.EndsWith(":0.caf", key);
        // The segment is bounded by the entry's size: a read asking for 100 more bytes than the
        // recording returns only its length, then 0, and ReadByte gives -1.
        using (SegmentStream segment = SegmentStream.OpenSegment(key))
        {
            Assert.Equal(recording.Length, segment.Length);
            byte[] read = new byte[recording.Length + 100];
            Assert.Equal(recording.Length, segment.Read(read, 0, read.Length));
            Assert.Equal(recording, read.Take(recording.Length));
            Assert.Equal(0, segment.Read(read, 0, read.Length));
            Assert.Equal(-1, segment.ReadByte());
        }
        // Deletes the folder that holds the archive's folder, so no temporary files outlive the
        // test.
        Directory.Delete(Path.GetDirectoryName(folder), true);
    }
}
