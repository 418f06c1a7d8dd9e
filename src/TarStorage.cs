/*
 * Keeps an audio note session in one tar archive holding a note XML entry, the audio recordings
 * named by the note's tags, and an optional document stored under the note's caption. OpenNote
 * indexes every entry as a cache key, loads the note and extracts the document into the work
 * directory. Save rewrites the archive in place: it cuts off the entries it will rewrite, then
 * appends new audio, the document and finally the note XML. SaveAs copies or creates the target
 * file before calling Save. NotePath, PdfPath, AudioFiles and CurrentNote are state shared with
 * SessionBase, and defining TRACE keeps the Trace calls compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using tar_cs;

internal sealed class TarStorage : SessionBase
{
    /// <summary>
    /// Created on the first Instance call and returned by every later one.
    /// </summary>
    private static TarStorage instance;

    internal static SessionBase Instance()
    {
        if (instance == null)
        {
            instance = new TarStorage();
        }
        return instance;
    }

    protected override void Initialize()
    {
        AudioFiles = new List<string>();
    }

    /// <summary>
    /// Resolves workDirectory plus caption and throws InvalidDataException unless the result lies
    /// strictly inside the directory of workDirectory + "_", compared case-insensitively. With
    /// workDirectory C:\w\, caption "a.pdf" passes. "..\a.pdf", which resolves to C:\a.pdf, throws.
    /// An empty caption, which resolves to C:\w\ itself, also throws. The unnormalized path is
    /// returned.
    /// </summary>
    private string GetCaptionPath(string caption)
    {
        string path = workDirectory + caption;
        string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(workDirectory + "_"));
        string fullPath = Path.GetFullPath(path);
        string prefix = baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || fullPath.Length == prefix.Length)
        {
            throw new InvalidDataException();
        }
        return path;
    }

    protected override void OpenNote(string path)
    {
        bool noteFound = false;
        // Maps each entry name to a cache-key string built from the archive path, the stream
        // position at that point, the size and the name; a repeated name makes Add throw.
        Dictionary<string, string> entries = new Dictionary<string, string>();
        using (FileStream stream = File.OpenRead(path))
        {
            TarReader reader = new TarReader(stream);
            while (reader.MoveNext(true))
            {
                string fileName = reader.FileInfo.FileName;
                entries.Add(reader.FileInfo.FileName, new CacheKey(path, stream.Position, reader.FileInfo.SizeInBytes, reader.FileInfo.FileName).ToString());
                // The note entry is loaded from its cache key; once it is found, later document
                // entries are no longer extracted.
                if (fileName.EndsWith(StringTable.mq(1060277159), StringComparison.CurrentCultureIgnoreCase))
                {
                    noteFound = true;
                    CurrentNote = NoteDocument.Load(entries[reader.FileInfo.FileName]);
                }
                if (!noteFound && fileName.EndsWith(StringTable.mq(1060274803), StringComparison.CurrentCultureIgnoreCase))
                {
                    // The document is first extracted under a fixed name in the work directory and
                    // renamed after the loop.
                    PdfPath = workDirectory + StringTable.mq(1060285485);
                    using (FileStream output = File.Open(PdfPath, FileMode.Create, FileAccess.Write))
                    {
                        reader.Read(output);
                    }
                }
            }
        }

        if (CurrentNote == null)
        {
            throw new InvalidDataException();
        }

        // The extracted copy is moved to the caption's checked path; File.Move throws if a file
        // already exists there.
        if (CurrentNote.Caption != null && PdfPath != null)
        {
            string extractedPath = PdfPath;
            PdfPath = GetCaptionPath(CurrentNote.Caption);
            File.Move(extractedPath, PdfPath);
        }

        // AudioFiles holds the cache keys of the tagged entries in tag order; a tag with no
        // matching entry throws KeyNotFoundException.
        AudioFiles = new List<string>(CurrentNote.Tags.Count);
        for (int i = 0; i < CurrentNote.Tags.Count; i++)
        {
            string tag = CurrentNote.Tags[i];
            // Only the name after the last slash is kept, so a tag "a/b.wav" looks up the entry
            // "b.wav".
            int slash = tag.LastIndexOf('/');
            if (slash >= 0)
            {
                tag = tag.Substring(slash + 1);
            }
            AudioFiles.Add(entries[tag]);
        }
    }

    protected override void Save()
    {
        // This check sits outside the try/finally, so it neither clears IsBusy nor notifies Host.
        if (NotePath == null)
        {
            throw new Exception(StringTable.mq(1060285471));
        }

        try
        {
            try
            {
                string noteEntryName = StringTable.mq(1060278947);
                List<string> keptEntries = new List<string>();
                // truncateAt marks the header start of the first entry to be rewritten;
                // long.MaxValue means nothing is cut.
                long truncateAt = long.MaxValue;

                using (FileStream stream = File.OpenRead(NotePath))
                {
                    if (stream.Length > 0L)
                    {
                        TarReader reader = new TarReader(stream);
                        while (reader.MoveNext(true))
                        {
                            string fileName = reader.FileInfo.FileName;
                            if (fileName.EndsWith(StringTable.mq(1060277030), StringComparison.CurrentCultureIgnoreCase) || fileName.EndsWith(StringTable.mq(1060277858), StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (CurrentNote.Tags.Contains(fileName))
                                {
                                    // A kept audio entry resets the mark, so the cut never removes
                                    // an audio entry that is still tagged. With entries [note,
                                    // a.wav kept] nothing is cut, while [a.wav kept, note] cuts at
                                    // the note's header.
                                    truncateAt = long.MaxValue;
                                    keptEntries.Add(fileName);
                                }
                                else
                                {
                                    // Subtracting 512, the size of one tar header block, turns the
                                    // position into the start of this entry's header.
                                    truncateAt = Math.Min(truncateAt, stream.Position - 512L);
                                }
                            }
                            else if (fileName.EndsWith(StringTable.mq(1060277159), StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The existing note entry's name is reused when the XML is written
                                // again.
                                noteEntryName = fileName;
                                truncateAt = Math.Min(truncateAt, stream.Position - 512L);
                            }
                            else if (fileName.EndsWith(StringTable.mq(1060274803), StringComparison.CurrentCultureIgnoreCase))
                            {
                                truncateAt = Math.Min(truncateAt, stream.Position - 512L);
                                // When the document path still starts with one of the two
                                // prefixes, the document is extracted to its caption path so it
                                // can be written back below.
                                if (CurrentNote.Caption != null && (PdfPath.StartsWith(StringTable.mq(1060280553)) || PdfPath.StartsWith(StringTable.mq(1060277739))))
                                {
                                    PdfPath = GetCaptionPath(CurrentNote.Caption);
                                    using (FileStream output = File.Open(PdfPath, FileMode.Create, FileAccess.Write))
                                    {
                                        reader.Read(output);
                                    }
                                }
                            }
                            else
                            {
                                keptEntries.Add(fileName);
                            }
                        }
                    }
                }

                using (FileStream archive = File.Open(NotePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Only a mark inside the file truncates, and the writer then starts at the
                    // cut.
                    if (truncateAt < archive.Length)
                    {
                        Trace.WriteLine(string.Format(StringTable.mq(1060285537), archive.Position));
                        archive.SetLength(truncateAt);
                        archive.Position = truncateAt;
                    }

                    using (TarWriter writer = new TarWriter(archive))
                    {
                        for (int i = 0; i < AudioFiles.Count; i++)
                        {
                            string audioFile = AudioFiles[i];
                            // Audio paths starting with either prefix are skipped. The others are
                            // read from disk and added under the name after the last backslash, so
                            // C:\rec\take1.wav becomes take1.wav, unless that name is already kept
                            // in the archive.
                            if (!audioFile.StartsWith(StringTable.mq(1060280553)) && !audioFile.StartsWith(StringTable.mq(1060277739)))
                            {
                                string entryName = audioFile.Substring(audioFile.LastIndexOf('\\') + 1);
                                if (!keptEntries.Contains(entryName))
                                {
                                    using (FileStream input = File.OpenRead(audioFile))
                                    {
                                        writer.Write(input, input.Length, entryName);
                                    }
                                }
                            }
                        }

                        if (CurrentNote.Caption != null)
                        {
                            // By this point the document must be a file on disk; a prefixed path
                            // aborts the save.
                            if (PdfPath.StartsWith(StringTable.mq(1060280553)) || PdfPath.StartsWith(StringTable.mq(1060277739)))
                            {
                                throw new Exception(StringTable.mq(1060285514));
                            }
                            using (FileStream input = File.OpenRead(PdfPath))
                            {
                                writer.Write(input, input.Length, CurrentNote.Caption);
                            }
                        }

                        // The note XML is written last, encoded as UTF-8.
                        using (MemoryStream noteXml = new MemoryStream(Encoding.UTF8.GetBytes(CurrentNote.ToXml())))
                        {
                            writer.Write(noteXml, noteXml.Length, noteEntryName);
                        }
                    }

                    // Flush(true) also asks the OS to write its file buffers to disk before
                    // success is reported.
                    archive.Flush(true);
                }

                // On success, temporary note files are deleted, the new entry list is traced and
                // Host receives null; any exception in the try sends Host a message string
                // instead.
                LastSessionTime = DateTime.Now;
                DeleteNoteFiles();
                foreach (string entry in ListFiles())
                {
                    Trace.WriteLine(StringTable.mq(1060285369), entry);
                }
                if (Host != null)
                {
                    Host.SaveFinished(null);
                }
            }
            catch
            {
                if (Host != null)
                {
                    Host.SaveFinished(StringTable.mq(1060277011));
                }
            }
        }
        finally
        {
            // IsBusy is cleared whether the save succeeded or failed.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prepares the target file, points NotePath at it and calls Save, which reports its own result
    /// to Host; this catch covers failures while creating or copying the file.
    /// </summary>
    protected override void SaveAs(string path)
    {
        try
        {
            try
            {
                if (NotePath == null)
                {
                    // Creates an empty file when no note was saved yet; Save then skips reading
                    // an empty archive.
                    using (File.Open(path, FileMode.Create, FileAccess.Write))
                    {
                    }
                }
                else if (NotePath != path)
                {
                    // Copying to the new path, overwriting any file there, lets Save reuse the
                    // entries already stored.
                    File.Copy(NotePath, path, true);
                }
                NotePath = path;
                Save();
            }
            catch
            {
                if (Host != null)
                {
                    Host.SaveFinished(StringTable.mq(1060285359));
                }
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lists entry names in archive order, or returns an empty list while no note path is set.
    /// </summary>
    protected override List<string> ListFiles()
    {
        List<string> files = new List<string>();
        if (NotePath == null)
        {
            return files;
        }
        using (FileStream stream = File.OpenRead(NotePath))
        {
            TarReader reader = new TarReader(stream);
            while (reader.MoveNext(true))
            {
                files.Add(reader.FileInfo.FileName);
            }
        }
        return files;
    }
}
