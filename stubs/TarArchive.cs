using System;
using System.IO;
using System.Text;

// Stand-in for the tar_cs library: a ustar archive reader and writer with the members the program
// calls. Names longer than the 100-byte header field travel in a GNU long-name entry before their
// header.
namespace tar_cs
{
    public sealed class TarHeader
    {
        public string FileName { get; internal set; }
        public long SizeInBytes { get; internal set; }
    }

    public sealed class TarReader
    {
        private const string LongNameEntry = "././@LongLink";
        private readonly Stream stream;
        private long dataStart = -1;

        public TarReader(Stream stream)
        {
            this.stream = stream;
        }

        public TarHeader FileInfo { get; private set; }

        /// <summary>
        /// Moves to the next entry, whatever was read of the current one, and leaves the stream at
        /// the entry's first data byte. Returns false at the end of the archive.
        /// </summary>
        public bool MoveNext(bool skipDirectories)
        {
            string longName = null;
            while (true)
            {
                if (dataStart >= 0)
                    stream.Position = dataStart + (FileInfo.SizeInBytes + 511) / 512 * 512;
                byte[] header = new byte[512];
                if (ReadFully(header) < 512 || header[0] == 0)
                {
                    dataStart = -1;
                    return false;
                }

                string name = Field(header, 0, 100);
                string prefix = Field(header, 345, 155);
                if (prefix.Length > 0)
                    name = prefix + "/" + name;
                FileInfo = new TarHeader { FileName = name, SizeInBytes = Octal(header, 124, 12) };
                dataStart = stream.Position;
                char type = (char)header[156];

                if (type == 'L' && name == LongNameEntry)
                {
                    byte[] data = new byte[FileInfo.SizeInBytes];
                    ReadFully(data);
                    longName = Encoding.UTF8.GetString(data).TrimEnd('\0');
                    continue;
                }
                // A long name belongs to the header it was written for, which holds its first
                // bytes; a long name left in front of another entry is passed over.
                if (longName != null && longName.StartsWith(name, StringComparison.Ordinal))
                    FileInfo.FileName = longName;
                longName = null;
                if (type == '5' && skipDirectories)
                    continue;
                return true;
            }
        }

        public void Read(Stream output)
        {
            Read(output, 0, FileInfo.SizeInBytes);
        }

        /// <summary>
        /// Copies count bytes of the current entry, starting offset bytes into it, and never past
        /// its end.
        /// </summary>
        public void Read(Stream output, long offset, long count)
        {
            stream.Position = dataStart + offset;
            long left = Math.Min(count, FileInfo.SizeInBytes - offset);
            byte[] buffer = new byte[81920];
            int read;
            while (left > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
            {
                output.Write(buffer, 0, read);
                left -= read;
            }
        }

        private int ReadFully(byte[] buffer)
        {
            int total = 0, read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }

        private static string Field(byte[] header, int offset, int length)
        {
            int end = Array.IndexOf(header, (byte)0, offset, length);
            return Encoding.UTF8.GetString(header, offset, (end < 0 ? offset + length : end) - offset);
        }

        private static long Octal(byte[] header, int offset, int length)
        {
            string text = Field(header, offset, length).Trim(' ', '\0');
            return text.Length == 0 ? 0 : Convert.ToInt64(text, 8);
        }
    }

    public sealed class TarWriter : IDisposable
    {
        private readonly Stream stream;

        public TarWriter(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Appends an entry of size bytes read from data.
        /// </summary>
        public void Write(Stream data, long size, string name)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            if (nameBytes.Length > 100)
            {
                byte[] longName = new byte[nameBytes.Length + 1];
                nameBytes.CopyTo(longName, 0);
                WriteHeader(Encoding.UTF8.GetBytes("././@LongLink"), longName.Length, 'L');
                WritePadded(new MemoryStream(longName), longName.Length);
            }
            WriteHeader(nameBytes, size, '0');
            WritePadded(data, size);
        }

        /// <summary>
        /// Ends the archive with two empty blocks; the stream itself stays open.
        /// </summary>
        public void Dispose()
        {
            stream.Write(new byte[1024], 0, 1024);
        }

        private void WriteHeader(byte[] name, long size, char type)
        {
            byte[] header = new byte[512];
            // A name cut to the field's 100 bytes ends on a whole character.
            int length = name.Length;
            if (length > 100)
                for (length = 100; (name[length] & 0xC0) == 0x80; length--) ;
            Array.Copy(name, header, length);
            Put(header, 100, "0000644");
            Put(header, 108, "0000000");
            Put(header, 116, "0000000");
            Put(header, 124, Convert.ToString(size, 8).PadLeft(11, '0'));
            Put(header, 136, Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0'));
            header[156] = (byte)type;
            Put(header, 257, "ustar");
            Put(header, 263, "00");
            // The checksum is summed with its own field read as spaces.
            Put(header, 148, "        ");
            int sum = 0;
            foreach (byte b in header)
                sum += b;
            Put(header, 148, Convert.ToString(sum, 8).PadLeft(6, '0') + "\0 ");
            stream.Write(header, 0, header.Length);
        }

        private void WritePadded(Stream data, long size)
        {
            byte[] buffer = new byte[81920];
            long left = size;
            int read;
            while (left > 0 && (read = data.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
            {
                stream.Write(buffer, 0, read);
                left -= read;
            }
            int padding = (int)((512 - size % 512) % 512);
            stream.Write(new byte[padding], 0, padding);
        }

        private static void Put(byte[] header, int offset, string text)
        {
            Encoding.ASCII.GetBytes(text, 0, text.Length, header, offset);
        }
    }
}
