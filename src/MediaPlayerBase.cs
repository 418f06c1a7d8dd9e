using System;

/// <summary>
/// Inteface to playback object
/// </summary>
public abstract class MediaPlayerBase : IPlaybackListener
{

	/// <summary>
	/// Path to file
	/// </summary>
	string _path;

	/// <summary>
	/// Held weakly so the player does not keep its listener alive; events are dropped once the
	/// listener is collected.
	/// </summary>
	WeakReference _listener;



	/// <summary>
	/// Save file path
	/// </summary>
	public virtual void SetSource(string path)
	{
		this._path = path;
	}


	/// <summary>
	/// Start playback
	/// </summary>
	public abstract void Play();

	/// <summary>
	/// Pause playback
	/// </summary>
	public abstract void Pause();

	/// <summary>
	/// Go to position
	/// </summary>
	public abstract void Seek(double seconds, bool continuePlay);

	/// <summary>
	/// Get total length of file in seconds
	/// </summary>
	public abstract double GetTotalTime();

	/// <summary>
	/// Get current time position
	/// </summary>
	public abstract double GetTime();

	public virtual string GetSource()
	{
		return _path;
	}

	/// <summary>
	/// Is it playing?
	/// </summary>
	public abstract bool IsPlaying();

	/// <summary>
	/// Is it ready for playback?
	/// </summary>
	public abstract bool IsReady();

	public abstract bool CanLoop();
	public abstract bool HasError();

	public void SetListener(IPlaybackListener listener)
	{
		this._listener = new WeakReference(listener);
	}

	/// <summary>
	/// Forwards to the listener only while it is still alive: the target is read once and then
	/// checked.
	/// </summary>
	public virtual void PlaybackStopped(bool completed)
	{
		IPlaybackListener listener = this._listener != null ? (IPlaybackListener)this._listener.Target : null;
		if (listener != null)
		{
			listener.PlaybackStopped(completed);
		}
	}
	public virtual void PlaybackError(object error)
	{
		IPlaybackListener listener = this._listener != null ? (IPlaybackListener)this._listener.Target : null;
		if (listener != null)
		{
			listener.PlaybackError(error);
		}
	}

	public abstract void Dispose();
}
