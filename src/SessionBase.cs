/*
 * Keeps the whole state of the open note in static fields (the note, its audio files, and its note
 * and PDF paths) and runs loading, saving and exports over a per-process working directory.
 * Configure must run first: it stores the notifier, creates a root directory and a subdirectory
 * named after the process, and picks a default backend. The abstract members are carried out by
 * one of two singleton backends, TarStorage or PackageWriter, which the static methods select and
 * call. SaveMetaInfo writes a meta file and the note into the working directory;
 * RemoveStaleDirectories finds directories left by ended processes, and LoadNoteFolder moves one
 * of them back in and rebuilds the session from its files.
 */
using AudioNote;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Holds the state of the current note session and its working directory.
/// </summary>
internal abstract class SessionBase
{
    internal static NoteDocument CurrentNote;
    internal static List<string> AudioFiles;
    internal static string NotePath;
    internal static string PdfPath;
    /// <summary>
    /// Set when a session starts, loads or resets; HasPendingChanges compares the note's modified
    /// time against it.
    /// </summary>
    internal static DateTime LastSessionTime;
    /// <summary>
    /// The active backend that performs Initialize, OpenNote, Save, SaveAs and ListFiles.
    /// </summary>
    private static SessionBase backend;
    /// <summary>
    /// Holds rootDirectory combined with this process's id; file names are appended to it directly.
    /// </summary>
    internal static string workDirectory;
    private static string rootDirectory;
    protected static ISaveNotifier Host;
    protected static StaticFileServer Platform;

    private static bool isModified = false;
    private static bool useTarStorage = true;
    /// <summary>
    /// True only inside LoadNoteFolder, so the ResetSession run there by StartNewSession or
    /// LoadNote keeps the files that were just moved in.
    /// </summary>
    private static bool isRestoring = false;
    /// <summary>
    /// Set while a load, start, save or trim runs; SaveMetaInfo does nothing while it is set.
    /// </summary>
    protected static bool IsBusy = false;
    /// <summary>
    /// The note's modified time at the last meta save; HasNewerData compares against it.
    /// </summary>
    private static DateTime lastSavedTime = DateTime.Now;

    protected abstract void Initialize();
    protected abstract void OpenNote(string path);
    protected abstract void Save();
    protected abstract void SaveAs(string path);
    protected abstract List<string> ListFiles();

    internal static void Configure(ISaveNotifier notifier)
    {
        Host = notifier;
        // The directory comes from the first of two environment variables that is set, otherwise
        // from a constant, and then gets a fixed suffix.
        workDirectory = Environment.GetEnvironmentVariable(StringTable.mq(1060279057));
        if (workDirectory == null)
            workDirectory = Environment.GetEnvironmentVariable(StringTable.mq(1060279070));
        if (workDirectory == null)
            workDirectory = StringTable.mq(1060279044);
        workDirectory += StringTable.mq(1060279158);
        rootDirectory = workDirectory;
        if (!Directory.Exists(workDirectory))
            Directory.CreateDirectory(workDirectory);

        using (System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess())
        {
            // The working directory is formatted from the root and the process id, so
            // RemoveStaleDirectories can match directories to running processes.
            workDirectory = string.Format(StringTable.mq(1060279140), workDirectory, current.Id);
        }
        if (!Directory.Exists(workDirectory))
            Directory.CreateDirectory(workDirectory);

        // With useTarStorage true, TarStorage is the default backend.
        backend = useTarStorage ? TarStorage.Instance() : PackageWriter.Instance();
    }

    internal static void ClearWorkDirectory()
    {
        try
        {
            // Deletes the directory and everything below it; any failure is ignored.
            Directory.Delete(workDirectory, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes directories of sessions that are no longer running and hold no meta info;
    /// returns the names of the directories that can still be restored.
    /// </summary>
    internal static List<string> RemoveStaleDirectories()
    {
        using (System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess())
        {
            int currentId = current.Id;
            // Each path is reduced to its last segment, which is the process id for directories
            // made by Configure.
            List<string> directories = new List<string>(Directory.GetDirectories(rootDirectory));
            for (int i = 0; i < directories.Count; i++)
                directories[i] = directories[i].Substring(directories[i].LastIndexOf('\\') + 1);

            if (directories.Count > 0)
            {
                // Every running process with this program's name on the machine, the current one
                // included, takes its own directory off the list, so only directories of ended
                // processes remain.
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(current.ProcessName, current.MachineName);
                for (int i = 0; i < processes.Length; i++)
                {
                    using (System.Diagnostics.Process process = processes[i])
                    {
                        if (process.Id == currentId || directories.Contains(process.Id.ToString()))
                            directories.Remove(process.Id.ToString());
                    }
                }
            }

            // Walks backwards so removals keep the remaining indices valid. Directories without
            // the meta file are deleted; if a deletion fails, the name stays in the result, which
            // therefore lists ended sessions that hold a meta file or could not be deleted.
            for (int i = directories.Count - 1; i >= 0; i--)
            {
                string name = directories[i];
                string path = new Uri(rootDirectory + name).LocalPath;
                bool hasMetaInfo = false;
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    if (file.EndsWith(StringTable.mq(1060279126)))
                        hasMetaInfo = true;
                }
                if (!hasMetaInfo)
                {
                    try
                    {
                        Directory.Delete(path, true);
                        directories.Remove(name);
                    }
                    catch
                    {
                    }
                }
            }
            return directories;
        }
    }

    /// <summary>
    /// Moves the files of an earlier session into the working directory and restores that session.
    /// </summary>
    internal static void LoadNoteFolder(string folder)
    {
        isRestoring = true;
        try
        {
            try
            {
                // Only top-level files are moved; the emptied folder is then deleted
                // non-recursively, which throws if anything is left in it.
                foreach (string file in Directory.GetFiles(rootDirectory + folder))
                    File.Move(file, workDirectory + file.Substring(file.LastIndexOf('\\') + 1));
                Directory.Delete(rootDirectory + folder);

                MetaInfo info = null;
                List<string> waveFiles = new List<string>();
                foreach (string file in Directory.EnumerateFiles(workDirectory))
                {
                    if (file.EndsWith(StringTable.mq(1060279126)))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(MetaInfo));
                        // DTD processing is prohibited and no resolver is set while the meta file
                        // is read.
                        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                        using (StreamReader reader = new StreamReader(file))
                        using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                        {
                            info = (MetaInfo)serializer.Deserialize(xmlReader);
                        }
                    }
                    if (file.EndsWith(StringTable.mq(1060277030)))
                        waveFiles.Add(file);
                }

                // A folder without a meta file cannot be restored.
                if (info == null)
                    throw new Exception(StringTable.mq(1060279106));

                // isRestoring keeps ResetSession, which both of these calls run, from wiping the
                // files that were moved in.
                if (info.notePath == null)
                    StartNewSession();
                else
                    LoadNote(info.notePath);

                // The meta file's PDF path is used unless the loaded note already set one starting
                // with either of two prefixes; a path inside an old session directory is remapped
                // to the same file name in the working directory.
                if (PdfPath == null || !PdfPath.StartsWith(StringTable.mq(1060280553)) && !PdfPath.StartsWith(StringTable.mq(1060277739)))
                {
                    if (info.pdfPath != null && info.pdfPath.StartsWith(rootDirectory))
                        info.pdfPath = workDirectory + info.pdfPath.Substring(info.pdfPath.LastIndexOf('\\') + 1);
                    PdfPath = info.pdfPath;
                }

                // Only audio paths under the root directory are remapped into the working
                // directory and added; other entries from the meta file are skipped.
                foreach (string uri in info.audioFileURI)
                {
                    string path = uri;
                    if (path.StartsWith(rootDirectory))
                    {
                        path = workDirectory + path.Substring(path.LastIndexOf('\\') + 1);
                        AudioFiles.Add(path);
                    }
                }

                // The note is then replaced by the copy that SaveMetaInfo wrote into the working
                // directory.
                CurrentNote = NoteDocument.Load(workDirectory + StringTable.mq(1060278947));
                // Wave files on disk that neither AudioFiles nor the note's tags know about are
                // added to both; when this happens, a note Scale of 0 becomes -1.
                foreach (string file in waveFiles)
                {
                    string name = file.Substring(file.LastIndexOf('\\') + 1);
                    if (!AudioFiles.Contains(file) && !CurrentNote.Tags.Contains(name))
                    {
                        AudioFiles.Add(file);
                        CurrentNote.Tags.Add(name);
                        if (CurrentNote.Scale == 0d)
                            CurrentNote.Scale = -1d;
                    }
                }

                // Setting lastSavedTime to the same value makes HasNewerData false right after the
                // restore.
                CurrentNote.ModifiedTime = DateTime.Now;
                lastSavedTime = CurrentNote.ModifiedTime;
            }
            catch (Exception ex)
            {
                // Every failure along the way is wrapped in a single exception.
                throw new Exception(StringTable.mq(1060278956), ex);
            }
        }
        finally
        {
            isRestoring = false;
        }
    }

    internal static bool HasNewerData()
    {
        return CurrentNote.ModifiedTime > lastSavedTime;
    }

    internal static void SaveMetaInfo()
    {
        // Skipped while a load, save or trim holds IsBusy.
        if (IsBusy)
            return;

        Trace.WriteLine(string.Format(StringTable.mq(1060278916), DateTime.Now));
        MetaInfo info = new MetaInfo();
        info.audioFileURI = AudioFiles;
        info.notePath = NotePath;
        info.pdfPath = PdfPath;

        XmlSerializer serializer = new XmlSerializer(typeof(MetaInfo));
        // These two files are what LoadNoteFolder reads back.
        using (StreamWriter writer = new StreamWriter(workDirectory + StringTable.mq(1060279126)))
        {
            serializer.Serialize(writer, info);
        }
        using (StreamWriter writer = new StreamWriter(workDirectory + StringTable.mq(1060278947)))
        {
            writer.Write(CurrentNote.ToXml());
        }
        lastSavedTime = CurrentNote.ModifiedTime;
    }

    internal static void StartNewSession()
    {
        try
        {
            try
            {
                IsBusy = true;
                ResetSession();
                backend = useTarStorage ? TarStorage.Instance() : PackageWriter.Instance();
                CurrentNote = new NoteDocument();
                // Initialize has to fill AudioFiles, which ResetSession set to null; if it stays
                // null, the start fails and the session is reset again.
                backend.Initialize();
                if (AudioFiles == null || CurrentNote == null)
                    throw new InvalidOperationException();
                LastSessionTime = DateTime.Now;
                NotePath = null;
                isModified = false;
            }
            catch (Exception ex)
            {
                ResetSession();
                throw new Exception(StringTable.mq(1060279008), ex);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    internal static void LoadNote(string path)
    {
        try
        {
            try
            {
                IsBusy = true;
                ResetSession();
                // A directory path is opened by PackageWriter and a file path by TarStorage; a
                // missing path throws here and is wrapped below.
                bool isDirectory = (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
                backend = isDirectory ? PackageWriter.Instance() : TarStorage.Instance();
                backend.OpenNote(path);
                if (AudioFiles == null || CurrentNote == null)
                {
                    ResetSession();
                    throw new InvalidOperationException();
                }
                LastSessionTime = DateTime.Now;
                NotePath = path;
                isModified = false;
            }
            catch (Exception ex)
            {
                ResetSession();
                throw new Exception(StringTable.mq(1060278995), ex);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    internal static void SaveNoteInBackground()
    {
        SaveNote(false);
    }

    internal static void SaveNote(bool synchronous)
    {
        // IsBusy is set here but not cleared; that is left to the backend's Save or to later
        // calls.
        IsBusy = true;
        if (!synchronous)
        {
            // The background variant runs backend.Save on a new thread and returns at once.
            new Thread(new ThreadStart(backend.Save)).Start();
            return;
        }
        backend.Save();
    }

    internal static void SaveNoteAsInBackground(string path)
    {
        SaveNoteAs(path, false);
    }

    internal static void SaveNoteAs(string path, bool synchronous)
    {
        PathRequest request = new PathRequest();
        request.FilePath = path;
        IsBusy = true;
        // When tar storage is preferred, a note opened through PackageWriter is saved through
        // TarStorage instead, and NotePath is cleared.
        if (useTarStorage && backend == PackageWriter.Instance())
        {
            backend = TarStorage.Instance();
            NotePath = null;
        }
        if (!synchronous)
        {
            // PathRequest carries the path to the thread, since ThreadStart takes no argument.
            new Thread(new ThreadStart(request.InvokeSaveAs)).Start();
            return;
        }
        backend.SaveAs(request.FilePath);
    }

    internal static void ResetSession()
    {
        // Working files are kept while a restore runs; see isRestoring.
        DeleteWorkFiles();
        AudioFiles = null;
        NotePath = null;
        PdfPath = null;
        CurrentNote = null;
        LastSessionTime = DateTime.Now;
    }

    /// <summary>
    /// Picks an unused audio file name in the working directory and registers it with the note.
    /// </summary>
    internal static string CreateNewNoteFile()
    {
        // Example: with 3 tags the search starts at index 3, then moves on to 4, 5 and so on while
        // the built path exists or the name is already a tag.
        int index = CurrentNote.Tags.Count;
        string name, path;
        do
        {
            name = string.Format(StringTable.mq(1060279000), index++);
            path = string.Format(StringTable.mq(1060278989), workDirectory, name);
        } while (File.Exists(path) || CurrentNote.Tags.Contains(name));

        CurrentNote.Tags.Add(name);
        AudioFiles.Add(path);
        return path;
    }

    internal static void DownloadPdf(string location)
    {
        Uri uri = new Uri(location);
        string fileName = Path.GetFileName(uri.LocalPath);
        // Only non-file URIs are downloaded, into the working directory under a fixed prefix; a
        // local file stays where it is and its path is stored as given.
        if (!uri.IsFile)
        {
            using (WebClient client = new WebClient())
            {
                byte[] data = client.DownloadData(uri);
                fileName = Path.GetFileName(uri.AbsolutePath);
                location = workDirectory + StringTable.mq(1060277164) + fileName;
                using (FileStream stream = File.Open(location, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
        }
        // A non-null Caption together with PdfPath is the condition that ExportPdf and the
        // paginator check for a PDF.
        CurrentNote.Caption = fileName;
        PdfPath = location;
    }

    internal static void ExportPdf(string target)
    {
        if (PdfPath == null || CurrentNote.Caption == null)
            throw new Exception(StringTable.mq(1060278840));

        Uri uri = new Uri(PdfPath);
        if (uri.IsFile)
        {
            // An existing target is replaced; a remote PDF is downloaded again straight to the
            // target.
            if (File.Exists(target))
                File.Delete(target);
            File.Copy(uri.LocalPath, target);
            return;
        }
        using (WebClient client = new WebClient())
        {
            client.DownloadFile(uri, target);
        }
    }

    internal static bool HasPendingChanges()
    {
        // True when the note changed after the session was started, loaded or reset; false when
        // there is no note.
        return CurrentNote != null && LastSessionTime < CurrentNote.ModifiedTime;
    }

    internal static List<string> GetFiles()
    {
        return backend.ListFiles();
    }

    /// <summary>
    /// Writes all audio files of the session into one ADPCM wave file, stopping after
    /// <paramref name="maxSeconds"/> seconds unless it is -1.
    /// </summary>
    internal static void ExportAudio(string target, double maxSeconds)
    {
        if (File.Exists(target))
            File.Delete(target);

        // Output is 16 kHz mono ADPCM; each source passes through 16 kHz 16-bit mono PCM on the
        // way.
        WaveFormat format = new AdpcmWaveFormat(16000, 1);
        using (WaveFileWriter writer = new WaveFileWriter(target, format))
        {
            double elapsed = 0d;
            foreach (string file in AudioFiles)
            {
                WaveStream reader = null;
                Stream input = null;
                try
                {
                    // Sources with the segment prefix are read from inside a larger file through
                    // SegmentStream; those with another prefix are rejected, and the rest are
                    // opened as plain files.
                    if (file.StartsWith(StringTable.mq(1060277739)))
                    {
                        input = SegmentStream.OpenSegment(file);
                    }
                    else
                    {
                        if (file.StartsWith(StringTable.mq(1060280553)))
                            throw new NotSupportedException(string.Empty);
                        input = File.OpenRead(file);
                    }

                    // The decoder is chosen by file extension; any other extension throws.
                    if (file.EndsWith(StringTable.mq(1060277858), StringComparison.CurrentCultureIgnoreCase))
                        reader = new AudioStreamReader(input);
                    else if (file.EndsWith(StringTable.mq(1060277030), StringComparison.CurrentCultureIgnoreCase))
                        reader = new WaveFileReader(input);
                    else
                        throw new Exception(StringTable.mq(1060278815));

                    WaveFormat intermediate = new WaveFormat(16000, 16, 1);
                    using (WaveFormatConverter toIntermediate = new WaveFormatConverter(reader.WaveFormat, intermediate))
                    using (WaveFormatConverter toTarget = new WaveFormatConverter(intermediate, writer.WaveFormat))
                    {
                        double bytesPerSecond = reader.Length / reader.TotalTime.TotalSeconds;
                        // The buffer holds about half a second of source audio, with bytes per
                        // second capped at 65535, rounded down to whole blocks. Example: 16-bit
                        // 44.1 kHz stereo gives 176400 bytes per second, capped to 65535, halved
                        // to 32767.5, then 8191 blocks of 4 bytes, so 32764 bytes.
                        byte[] buffer = new byte[(int)(Math.Min(65535d, bytesPerSecond) / 2d / reader.BlockAlign) * reader.BlockAlign];
                        int read;
                        // maxSeconds is checked before each read, so output can run up to one
                        // buffer past it; once elapsed reaches maxSeconds, later sources read no
                        // data in this loop.
                        while ((maxSeconds == -1d || reader.CurrentTime.TotalSeconds + elapsed < maxSeconds)
                               && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            byte[] converted = toIntermediate.ReadSamples(buffer, 0, read);
                            byte[] output = toTarget.ReadSamples(converted, 0, converted.Length);
                            writer.Write(output, 0, output.Length);
                        }
                        // The blocks both converters hold back end the clip, padded with silence.
                        byte[] rest = toIntermediate.Flush();
                        rest = toTarget.ReadSamples(rest, 0, rest.Length);
                        writer.Write(rest, 0, rest.Length);
                        rest = toTarget.Flush();
                        writer.Write(rest, 0, rest.Length);
                        // The source's full TotalTime is added, not only the part that was
                        // written.
                        elapsed += reader.TotalTime.TotalSeconds;
                    }
                    input.Close();
                }
                finally
                {
                    // Disposal happens here even when conversion throws, and the writer's using
                    // block finishes the target file.
                    if (input != null)
                        input.Dispose();
                    if (reader != null)
                        reader.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Replaces the session's audio files by a single file of at most <paramref name="seconds"/> seconds.
    /// </summary>
    public static void TrimAudio(double seconds)
    {
        IsBusy = true;
        try
        {
            // A fresh name is taken through CreateNewNoteFile and its registration undone at once,
            // so ExportAudio does not read the new target as one of its own sources.
            string path = CreateNewNoteFile();
            CurrentNote.Tags.RemoveAt(CurrentNote.Tags.Count - 1);
            AudioFiles.RemoveAt(AudioFiles.Count - 1);
            try
            {
                ExportAudio(path, seconds);
            }
            catch (Exception ex)
            {
                // A partial output file is removed before the failure is rethrown, wrapped.
                if (File.Exists(path))
                    File.Delete(path);
                throw new Exception(StringTable.mq(1060278878), ex);
            }
            // On success the trimmed file becomes the note's only tag and only audio file, and
            // Scale holds the trim length.
            CurrentNote.Scale = seconds;
            CurrentNote.Tags.Clear();
            CurrentNote.Tags.Add(path.Substring(path.LastIndexOf('\\') + 1));
            CurrentNote.ModifiedTime = DateTime.Now;
            AudioFiles.Clear();
            AudioFiles.Add(path);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static void DeleteWorkFiles()
    {
        // Only top-level files are deleted.
        if (!isRestoring)
        {
            foreach (string file in Directory.GetFiles(workDirectory))
                File.Delete(file);
        }
    }

    /// <summary>
    /// Removing only the meta files means that, once this process has ended, RemoveStaleDirectories
    /// deletes this directory instead of offering it for restore.
    /// </summary>
    protected static void DeleteNoteFiles()
    {
        foreach (string file in Directory.GetFiles(workDirectory))
        {
            if (file.EndsWith(StringTable.mq(1060279126)))
                File.Delete(file);
        }
    }

    /// <summary>
    /// Holds the target path for a SaveAs that runs on a background thread.
    /// </summary>
    private sealed class PathRequest
    {
        public string FilePath;

        public void InvokeSaveAs()
        {
            backend.SaveAs(FilePath);
        }
    }
}
