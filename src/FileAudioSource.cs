using System.IO;

/// <summary>
/// Player that reads its audio from a file or from a segment of a file
/// </summary>
public sealed class FileAudioSource : WaveOutPlayer
{
    private Stream audioStream;


    /// <summary>
    /// A name with the segment prefix is read through a SegmentStream that this player owns and
    /// closes in Dispose.
    /// </summary>
    public override void SetSource(string fileNameIn)
    {
        // A source set before is closed first, with the file or segment it reads.
        if (waveStream != null)
            waveStream.Close();
        if (fileNameIn.StartsWith(StringTable.mq(1060277739)))
        {
            audioStream = SegmentStream.OpenSegment(fileNameIn);
            waveStream = new AudioStreamReader(audioStream);
        }
        else
        {
            waveStream = new AudioStreamReader(fileNameIn);
        }

        base.SetSource(fileNameIn);
    }

    public override void Dispose()
    {
        {
            if (audioStream != null)
            {
                audioStream.Close();
                audioStream.Dispose();
                audioStream = null;
            }
        }
        base.Dispose();
    }


    /// <summary>
    /// The finalizer runs the full Dispose so the segment file handle is released even without an
    /// explicit Dispose.
    /// </summary>
    ~FileAudioSource()
    {
        Dispose();
    }
}
