using System.IO;
using NAudio.Wave;

/// <summary>
/// Plays recorded data
/// </summary>
public sealed class PcmFileSource : WaveOutPlayer
{
	private Stream _stream;

	/// <summary>
	/// Opens the file and prepares it for playback
	/// </summary>
	/// <param name="path">Path to file</param>
	public override void SetSource(string path)
	{
		
		// Paths with the "res:" prefix are opened as a segment rather than from the file system.
		if (path.StartsWith(AudioNote.Usefuls.FileScheme))
		{
			this._stream = SegmentStream.OpenSegment(path);
		}
		else
		{
			this._stream = File.OpenRead(path);
		}

		var wave = new WaveFileReader(this._stream);
		// Decoded audio is converted to 16-bit PCM at the source sample rate and channel count
		// before playback.
		this.waveStream = new WaveFormatConversionStream(new WaveFormat(wave.WaveFormat.SampleRate, 16, wave.WaveFormat.Channels), wave);

		// The base call must come after waveStream is set, because it rejects a null stream and
		// initialises output from it.
		base.SetSource(path);
	}

	public override void Dispose()
	{
		if (this._stream != null)
		{
			this._stream.Close();
			this._stream.Dispose();
			this._stream = null;
		}
		base.Dispose();
	}

	/// <summary>
	/// The finalizer runs the same cleanup as Dispose.
	/// </summary>
	~PcmFileSource()
	{
		Dispose();
	}
}
