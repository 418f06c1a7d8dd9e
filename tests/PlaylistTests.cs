/*
 * Checks that a Playlist made from null ignores Seek and Play and reports -1 as its time.
 */
using Xunit;

public class PlaylistTests
{
    [Fact]
    public void APlaylistWithNoTracksIgnoresSeekAndPlay()
    {
        Playlist playlist = new Playlist(null);

        playlist.Seek(5);
        playlist.Play();

        Assert.False(playlist.IsPlaying());
        Assert.Equal(-1, playlist.GetTime());
    }
}
