/*
 * Checks that a WindowsMediaTrack tells its listener that playback completed when the media ends,
 * and is no longer playing afterwards.
 */
using Xunit;

public class WindowsMediaTrackTests
{
    private sealed class Listener : IPlaybackListener
    {
        internal bool? Stopped;

        public void PlaybackStopped(bool completed)
        {
            Stopped = completed;
        }

        public void PlaybackError(object error)
        {
        }
    }

    [Fact]
    public void TheEndOfTheMediaReportsAFinishedPlayback()
    {
        Listener listener = new Listener();
        WindowsMediaTrack track = new WindowsMediaTrack();
        track.SetListener(listener);
        track.SetSource("lecture.wma");
        Assert.True(track.IsReady());

        track.Play();

        Assert.True(listener.Stopped);
        Assert.False(track.IsPlaying());
    }
}
