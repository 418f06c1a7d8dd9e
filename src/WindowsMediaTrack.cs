/// <summary>
/// Wraps a Windows Media Player COM object as one track. A source that is not already open starts
/// muted playback; when the open state reaches media-open, the handler pauses, unmutes and marks
/// the track ready. A seek may run on a BackgroundWorker. While a seek is pending, later targets
/// are stored in seekPreservedPosition and applied when PositionChange fires, so only the latest
/// target survives. Media end and media errors go to the base PlaybackStopped and PlaybackError.
/// </summary>
public sealed class WindowsMediaTrack : MediaPlayerBase
{
    WMPLib.WindowsMediaPlayer player;
    bool opened = false;
    bool playbackError = false;

    bool seeking = false;
    double seekPreservedPosition;

    /// <summary>
    /// -1 until the media is open; after that the first value read is cached.
    /// </summary>
    double realDuration = -1;

    public WindowsMediaTrack()
    {
        player = new WMPLib.WindowsMediaPlayer();
        player.PositionChange += OnPositionChange;
        player.PlayStateChange += OnPlayStateChange;
        player.MediaError += OnMediaError;
        player.OpenStateChange += OnOpenStateChange;
    }

    public override void SetSource(string inputFile)
    {
        base.SetSource(inputFile);

        player.windowlessVideo = true;

        player.uiMode = "none";


        WMPLib.IWMPMedia newMedia = player.newMedia(inputFile);
        newMedia.duration.ToString();
        player.currentMedia = newMedia;
        player.currentMedia.duration.ToString();

        // Already-open media is ready at once; otherwise muted playback loads it and
        // OnOpenStateChange completes the setup.
        if (player.openState != WMPLib.WMPOpenState.wmposMediaOpen)
        {
            player.settings.mute = true;
            player.controls.play();
            
        }
        else
        {
            opened = true;
        }
    }

    public override void Dispose()
    {
        player.close();
        player = null;
    }

    public override void Play()
    {
        player.controls.play();
    }

    public override void Pause()
    {
        player.controls.pause();
    }

    public override void Seek(double inputTime, bool continuePlay = false)
    {
        if (continuePlay)
        {
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += (sender, e) => {
                    player.controls.currentPosition = inputTime;
                };

            // A seek is already pending, so only the newest target is kept, to be applied when the
            // position changes.
            if (seeking)
            {
                seekPreservedPosition = inputTime;
            }
            else
            {
                seeking = true;
                // -1 means no stored target.
                seekPreservedPosition = -1;
                worker.RunWorkerCompleted += (sender, e) => {
                    worker.Dispose();
                };
                worker.RunWorkerAsync();
            }
        }
        else
        {
            
            // Synchronous seek; seeking stays true until PositionChange clears it.
            seeking = true;
            seekPreservedPosition = -1;
            player.controls.currentPosition = inputTime;
        }
    }

    public override double GetTotalTime()
    {
        if(realDuration > -1)
            return realDuration;
        if (player.openState == WMPLib.WMPOpenState.wmposMediaOpen)
        {
            // Adds half a second to the reported duration; 59.6 becomes 60.1.
            realDuration = player.currentMedia.duration + 0.5;
            return realDuration;
        }
        else
        {
            return -1;
        }
    }

    public override double GetTime()
    {
        return player.controls.currentPosition;
    }

    public override bool IsPlaying()
    {
        return player.playState == WMPLib.WMPPlayState.wmppsPlaying;
    }

    public override bool IsReady()
    {
        return opened;
    }

    public override bool HasError()
    {
        return playbackError;
    }

    public override bool CanLoop()
    {
        return seeking;
    }

    void OnPositionChange(double oldPosition, double newPosition)
    {
        seeking = false;
        // Applies the stored target synchronously, which sets seeking again and clears the stored
        // value.
        if (seekPreservedPosition >= 0)
        {
            Seek(seekPreservedPosition, false);
        }
    }

    void OnPlayStateChange(int newState)
    {
        if (newState == (int)WMPLib.WMPPlayState.wmppsMediaEnded)
        {
            PlaybackStopped(true);
        }
    }

    void OnMediaError(object pMediaObject)
    {
        playbackError = true;
        PlaybackError(pMediaObject);
    }

    void OnOpenStateChange(int newState)
    {
        if (newState == (int)WMPLib.WMPOpenState.wmposMediaOpen)
        {
            System.Diagnostics.Trace.WriteLine ("ready");
            // Pausing before unmuting keeps the muted loading playback from being heard.
            player.controls.pause();
            player.settings.mute = false;
            opened = true;
        }
    }
}
