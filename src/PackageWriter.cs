/*
 * Keeps a note as one folder: the note's XML under a fixed file name, beside its recordings and
 * its document. OpenNote finds those files through the note's tags and caption. Instance creates
 * the single writer on first use. Save writes the XML, then copies in each recording and the
 * document unless they already sit in the folder. It records the save time and reports to Host. A
 * failure reaches Host as a message, and IsBusy is cleared either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Stores a note, its recordings and its document as files of one folder.
/// </summary>
internal sealed class PackageWriter : SessionBase
{
    private static PackageWriter instance;

    internal static SessionBase Instance()
    {
        if (instance == null)
        {
            instance = new PackageWriter();
        }
        return instance;
    }

    protected override void Initialize()
    {
        AudioFiles = new List<string>();
    }

    /// <summary>
    /// The note file carries the name TarStorage gives its note entry; each tag names a recording
    /// and the caption the document.
    /// </summary>
    protected override void OpenNote(string path)
    {
        CurrentNote = NoteDocument.Load(Path.Combine(path, StringTable.mq(1060278947)));
        // This list replaces the one Initialize made and holds one path per tag.
        AudioFiles = new List<string>(CurrentNote.Tags.Count);
        foreach (string tag in CurrentNote.Tags)
        {
            AudioFiles.Add(Path.Combine(path, tag));
        }
        // A null caption means the note has no document, and PdfPath keeps its earlier value.
        if (CurrentNote.Caption != null)
        {
            PdfPath = Path.Combine(path, CurrentNote.Caption);
        }
    }

    protected override void Save()
    {
        try
        {
            try
            {
                File.WriteAllText(Path.Combine(NotePath, StringTable.mq(1060278947)), CurrentNote.ToXml(), new UTF8Encoding(false));
                foreach (string audioFile in AudioFiles)
                {
                    CopyIntoNote(audioFile, Path.GetFileName(audioFile));
                }
                if (CurrentNote.Caption != null)
                {
                    CopyIntoNote(PdfPath, CurrentNote.Caption);
                }

                LastSessionTime = DateTime.Now;
                DeleteNoteFiles();
                if (Host != null)
                {
                    Host.SaveFinished(null);
                }
            }
            catch
            {
                // Any exception from writing or copying goes to Host as a message instead of being
                // thrown.
                if (Host != null)
                {
                    Host.SaveFinished(StringTable.mq(1060277011));
                }
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies a file that is not yet in the note folder into it.
    /// </summary>
    private static void CopyIntoNote(string file, string name)
    {
        string target = Path.Combine(NotePath, name);
        // Full paths are compared ignoring case, so a file already in the note folder is not
        // copied onto itself. For example, NotePath\rec1 saved back to NotePath is left alone.
        if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            // An existing file of the same name is overwritten.
            File.Copy(file, target, true);
        }
    }

    protected override void SaveAs(string path)
    {
        // Only the folder changes; Save then copies each file from where it now is into the new
        // folder.
        NotePath = path;
        Save();
    }

    protected override List<string> ListFiles()
    {
        List<string> files = new List<string>();
        // With no folder chosen yet, this gives an empty list.
        if (NotePath == null)
        {
            return files;
        }
        foreach (string file in Directory.GetFiles(NotePath))
        {
            files.Add(Path.GetFileName(file));
        }
        return files;
    }
}
