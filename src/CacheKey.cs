using System;
using System.Globalization;

namespace AudioNote
{
    internal static class Usefuls
    {
        /// <summary>
        /// Prefix of a key that names a byte range inside a file.
        /// </summary>
        internal const string FileScheme = "res:";
    }
}

/// <summary>
/// Names a byte range of a file: its offset and its byte count.
/// The text form is "res:offset:count:path:name", the path escaped, so that it may hold ':' and '\',
/// and the name last, so that the key ends with the entry's extension.
/// </summary>
internal sealed class CacheKey
{
    internal string Path;
    internal long Offset;
    internal long Count;
    internal string Name;

    internal CacheKey(string path, long offset, long count, string name)
    {
        Path = path;
        Offset = offset;
        Count = count;
        Name = name;
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2}:{3}:{4}", AudioNote.Usefuls.FileScheme, Offset, Count, Uri.EscapeDataString(Path), Name);
    }

    internal static CacheKey Parse(string key)
    {
        string[] parts = key.Substring(AudioNote.Usefuls.FileScheme.Length).Split(new char[] { ':' }, 4);
        return new CacheKey(Uri.UnescapeDataString(parts[2]), long.Parse(parts[0], CultureInfo.InvariantCulture), long.Parse(parts[1], CultureInfo.InvariantCulture), parts[3]);
    }
}
