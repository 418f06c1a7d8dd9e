/*
 * Imitates the Windows Media Player automation object: setting currentMedia raises OpenStateChange
 * at once, and play() moves the position to the media's end and raises Playing and then MediaEnded
 * before it returns, while Windows Media Player plays asynchronously.
 */
using System;

// Stand-in for the Windows Media Player control. The player is a host program and is not rebuilt:
// it renders nothing, so a media opens as soon as it is set and plays straight through to its end.
namespace WMPLib
{
    public enum WMPOpenState
    {
        wmposUndefined,
        wmposMediaOpen
    }

    public enum WMPPlayState
    {
        wmppsUndefined,
        wmppsPaused,
        wmppsPlaying,
        wmppsMediaEnded
    }

    public interface IWMPMedia
    {
        double duration { get; }
    }

    public sealed class WindowsMediaPlayer
    {
        private IWMPMedia media;

        public WindowsMediaPlayer()
        {
            settings = new PlayerSettings();
            controls = new PlayerControls(this);
        }

        public event Action<double, double> PositionChange;
        public event Action<int> PlayStateChange;
#pragma warning disable 67
        public event Action<object> MediaError;
#pragma warning restore 67
        public event Action<int> OpenStateChange;

        public bool windowlessVideo { get; set; }
        public string uiMode { get; set; }
        public PlayerSettings settings { get; private set; }
        public PlayerControls controls { get; private set; }
        public WMPOpenState openState { get; private set; }
        public WMPPlayState playState { get; private set; }

        public IWMPMedia currentMedia
        {
            get { return media; }
            set
            {
                media = value;
                openState = WMPOpenState.wmposMediaOpen;
                if (OpenStateChange != null)
                    OpenStateChange((int)openState);
            }
        }

        public IWMPMedia newMedia(string url)
        {
            // The url is ignored here, and the media's duration is always 0, unlike Windows Media
            // Player, whose media refers to the given url.
            return new Media();
        }

        public void close()
        {
            media = null;
            openState = WMPOpenState.wmposUndefined;
            playState = WMPPlayState.wmppsUndefined;
        }

        private void SetPlayState(WMPPlayState state)
        {
            playState = state;
            if (PlayStateChange != null)
                PlayStateChange((int)state);
        }

        private sealed class Media : IWMPMedia
        {
            public double duration
            {
                get { return 0; }
            }
        }

        public sealed class PlayerSettings
        {
            public bool mute { get; set; }
        }

        public sealed class PlayerControls
        {
            private readonly WindowsMediaPlayer player;
            private double position;

            internal PlayerControls(WindowsMediaPlayer player)
            {
                this.player = player;
            }

            public double currentPosition
            {
                get { return position; }
                set
                {
                    double old = position;
                    position = value;
                    if (player.PositionChange != null)
                        player.PositionChange(old, value);
                }
            }

            public void play()
            {
                if (player.media == null)
                    return;
                player.SetPlayState(WMPPlayState.wmppsPlaying);
                position = player.media.duration;
                player.SetPlayState(WMPPlayState.wmppsMediaEnded);
            }

            public void pause()
            {
                if (player.media != null)
                    player.SetPlayState(WMPPlayState.wmppsPaused);
            }
        }
    }
}
