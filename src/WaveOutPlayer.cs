/*
 * Base class for players that feed a WaveStream to an NAudio WaveOut device. Subclasses must
 * assign waveStream in their own SetSource before calling this one, which initializes the device
 * with it and throws when the stream is null. The device's PlaybackStopped event is passed on to
 * the listener.
 */
using System;
using System.IO;
using NAudio.Wave;

public abstract class WaveOutPlayer : MediaPlayerBase
{
	/// <summary>
	/// Embedded object to play
	/// </summary>
	protected WaveOut waveOut;

	/// <summary>
	/// Stream of data pushed to WaveOut
	/// </summary>
	protected WaveStream waveStream;

	bool _failed;
	bool _opened;
	bool _stopped;

	public WaveOutPlayer()
	{
		try
		{
			this.waveOut = new WaveOut();
			this.waveOut.PlaybackStopped += OnPlaybackStopped;
			// _opened is set only when the device opens; otherwise _failed flags the
			// failure, and waveOut stays null.
			this._opened = true;
		}
		catch
		{
			this._failed = true;
		}
	}

	private void OnPlaybackStopped(object sender, EventArgs e)
	{
		// Counted as completed when less than half a second remains, for example 9.7 s played of
		// 10.0 s.
		base.PlaybackStopped(GetTotalTime() - GetTime() < 0.5);
	}

	public override void SetSource(string path)
	{
		base.SetSource(path);

		if (this.waveStream == null)
		{
			throw new Exception(AudioNote.Resources.Strings.EXCEPTION_LOADED_INCORRECT_AUDIO_FILE);
		}

		this.waveOut.Init(this.waveStream);
	}

	public override void Dispose()
	{
		if (this.waveOut != null)
		{
			// The handler is detached first, so disposing the device does not reach the listener.
			this.waveOut.PlaybackStopped -= OnPlaybackStopped;

			this.waveOut.Dispose();
		}

		this.waveOut = null;

		if (this.waveStream != null)
		{
			this.waveStream.Close();
		}

		this.waveStream = null;
	}

	public override void Play()
	{
		// If the device is already playing, it is paused and then started again.
		if (this.waveOut.PlaybackState == PlaybackState.Playing)
		{
			this.waveOut.Pause();
		}

		this.waveOut.Play();
		this._stopped = false;
	}

	public override void Pause()
	{
		// A Pause at the end of the stream only sets _stopped, so IsPlaying reports false until
		// the next Play.
		if (this.waveStream.Position >= this.waveStream.Length)
		{
			this._stopped = true;
			return;
		}

		this.waveOut.Pause();
	}

	public override void Seek(double seconds, bool continuePlay = false)
	{
		this.waveStream.CurrentTime = TimeSpan.FromSeconds(seconds);

		if (this._stopped)
		{
			// After a seek from the end-of-stream state, the device is left paused at the new
			// position.
			this.waveOut.Pause();
		}
	}

	public override double GetTotalTime()
	{
		return waveStream.TotalTime.TotalSeconds;
	}

	public override double GetTime()
	{
		return waveStream.CurrentTime.TotalSeconds;
	}

	public override bool IsPlaying()
	{
		if (this.waveOut.PlaybackState == PlaybackState.Playing)
		{
			return !this._stopped;
		}
		return false;
	}

	public override bool IsReady()
	{
		return this._opened;
	}

	public override bool CanLoop()
	{
		return false;
	}

	public override bool HasError()
	{
		return this._failed;
	}
}
