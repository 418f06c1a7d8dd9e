/*
 * Chains several media sources into one timeline. Each path becomes a FileAudioSource for .mp3
 * files or a PcmFileSource otherwise, with this playlist as its listener. Global time is the sum
 * of earlier tracks' durations plus the current track's position. Seek finds the track that
 * contains a global time and switches to it. When a track completes, PlaybackStopped plays the
 * next one, or marks the end after the last. While any track's duration is not positive, the total
 * is -1 and Seek does nothing.
 */
using System;

public sealed class Playlist : MediaPlayerBase
{
    private System.Collections.Generic.List<MediaPlayerBase> players = new System.Collections.Generic.List<MediaPlayerBase>();
    /// <summary>
    /// -1 means no tracks; the first AddTrack sets it to 0.
    /// </summary>
    private int currentPlayer = -1;

    /// <summary>
    /// While set, GetTime reports the total duration and Play restarts from the beginning.
    /// </summary>
    private bool reachedEnd;

    private System.Windows.Forms.Control replayControl;

    ElapsedTimer log = new ElapsedTimer();

    public Playlist(System.Windows.Forms.Control replayControl)
    {
        this.replayControl = replayControl;
    }

    public void LoadPathList (System.Collections.Generic.List<string> input)
    {
        LoadPaths(input.ToArray());
    }

    public void LoadPaths(string[] inputs)
    {
        // Disposes and clears the previous tracks, so a load replaces the list rather than
        // appending to it.
        Dispose();
        ElapsedTimer log = new ElapsedTimer();
        log.Start("Opening");


        foreach (string media in inputs)
        {
            AddTrack(media);
        }
        log.Stop();
        log.StopAndTrace();
    }

    public override void Dispose()
    {
        foreach (MediaPlayerBase p in players)
            p.Dispose();

        // Clears the list and index, so the playlist can be loaded again after disposal.
        Reset();
    }

    public override string GetSource()
    {
        return players[currentPlayer].GetSource();
    }

    private void Reset(){
        currentPlayer = -1;
        players = new System.Collections.Generic.List<MediaPlayerBase>();
        reachedEnd = false;
    }

    public void AddTrack(string input)
    {
        MediaPlayerBase player;
        // Extension compared case-insensitively, so ".MP3" also counts.
        if (input.EndsWith(".mp3", StringComparison.CurrentCultureIgnoreCase))
        {
            player = new FileAudioSource();
        }
        else
        {
            player = new PcmFileSource();
        }
        player.SetListener(this);
        players.Add(player);
        player.SetSource(input);
        if (currentPlayer < 0)
        {
            currentPlayer = 0;
        }
        
    }

    public override void SetSource(string inputFile)
    {
        // A playlist takes its tracks through LoadPaths or AddTrack instead.
        throw new Exception("Not Supported");
    }

    public override void Play()
    {
        if (currentPlayer < 0)
            return;
        // Restarts from zero when at the end or when the last track is within one second of its
        // end.
        if (reachedEnd || (currentPlayer == players.Count - 1 && players[currentPlayer].GetTotalTime() - players[currentPlayer].GetTime() < 1))
        {
            Seek(0);
        }

        players[currentPlayer].Play();
    }

    public override void Pause()
    {
        if (currentPlayer < 0)
            return;
        players[currentPlayer].Pause();
    }

    public override void Seek(double inputTime, bool continuePlay = false)
    {
        log.Start("TimeSeek");
        reachedEnd = false;
        if (inputTime < 0)
        {
            inputTime = 0;
        }

        log.Start("Evaluating Duration");
        double length = GetTotalTime();
        // Does nothing while any track's duration is unknown, or with no tracks.
        if (length < 0 || currentPlayer < 0)
            return;

        // A time past the end clamps to the total and marks the end.
        if (inputTime > length)
        {
            reachedEnd = true;
            inputTime = GetTotalTime();
        }

        log.Start("finding correct file");
        //get file number
        int currentFile = 0;
        double pastTime = 0;
        // A time equal to a boundary stays in the earlier track. With durations 10 and 20, time 10
        // is track 0 at 10 and time 15 is track 1 at 5.
        for (; currentFile < players.Count; currentFile++)
        {
            
            if (inputTime <= pastTime + players[currentFile].GetTotalTime())
                break;
            pastTime += players[currentFile].GetTotalTime();
        }
        
        log.Start("checking if playing");
        // Read before any pause, so the new track can resume only if the old one was playing.
        bool wasPlaying = players[currentPlayer].IsPlaying();
        log.Start("calling current pause");
        if (currentPlayer != currentFile)
        {
            players[currentPlayer].Pause();
        }

        log.Start("calling new Timeseek");

        players[currentFile].Seek(inputTime - pastTime, continuePlay);


        log.Start("playing again");
        // When the track stays the same, its own Seek keeps its play state, so Play is called only
        // on a switch.
        if (currentPlayer != currentFile)
        {
            if (wasPlaying)
            {
                players[currentFile].Play();
            }
        }
        currentPlayer = currentFile;
        log.Stop();
    }

    public override bool CanLoop()
    {
        return players[currentPlayer].CanLoop();
    }

    public override double GetTotalTime()
    {
        double result = 0;
        double duration = 0;
        foreach (MediaPlayerBase p in players) {
            duration = p.GetTotalTime();
            // One track with unknown duration makes the whole total unknown, for example 10 plus
            // an unopened track gives -1.
            if (duration <= 0) {
                return -1;
            }
            result += duration;
        }
        return result;
    }

    public override double GetTime()
    {
        if (currentPlayer < 0)
            return -1;
        if (reachedEnd)
            return GetTotalTime();
        double pos = 0;
        //calculate all previous times
        for (int i = currentPlayer - 1; i >= 0; i--)
        {
            pos += players[i].GetTotalTime();
        }
        return pos + players[currentPlayer].GetTime();
    }

    public override bool IsPlaying()
    {
        if (currentPlayer < 0)
            return false;
        return players[currentPlayer].IsPlaying();
    }

    public override bool IsReady()
    {
        foreach (MediaPlayerBase p in players)
        {
            if (!p.IsReady())
                return false;
        }
        return true;
    }

    public override bool HasError()
    {
        foreach (MediaPlayerBase p in players)
        {
            if (p.HasError())
                return true;
        }
        return false;
    }


    public override void PlaybackStopped(bool completed)
    {
        if (completed)
        {
            if(currentPlayer != players.Count-1)
            {
                // The post-increment pauses the finished track and then moves the index to the
                // next one, which starts from zero.
                players[currentPlayer++].Pause();
                players[currentPlayer].Seek(0,false);
                players[currentPlayer].Play();
            } else
            {
                reachedEnd = true;
                players[currentPlayer].Pause();
                // Only the last track's completion reaches the base handler.
                base.PlaybackStopped(completed);
            }
        }
    }
}
