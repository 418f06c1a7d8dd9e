/*
 * Plays media through an embedded QuickTime ActiveX control that is created on the constructing
 * thread's dispatcher. Player state comes from control events: a status update carrying
 * MovieLoadedStatusCode marks the player ready and registers a movie-end listener, and the
 * resulting QTEvent becomes PlaybackStopped(true). An Error event sets HasError, and it raises
 * PlaybackError only once the movie has loaded. Playing state is tracked only by Play and Pause,
 * and positions are converted between seconds and the movie's time scale.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Threading;
using AxQTOControlLib;
using QTOLibrary;

public class QuickTimePlayer : MediaPlayerBase
{
	private const int MovieLoadedStatusCode = 4099;

	protected AxQTControl quickTimeControl;

	/// <summary>
	/// Captured at construction so the finalizer can post disposal back to the thread that created
	/// the control.
	/// </summary>
	private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

	public QuickTimePlayer(Control parent)
	{
		// Invoke on the current thread's own dispatcher runs the delegate synchronously, so the
		// control is assigned before the next line runs.
		Dispatcher.CurrentDispatcher.Invoke((Action)delegate
		{
			this.quickTimeControl = CreateQuickTimeControl(parent);
		});

		// AutoPlay takes a string; "False" stops a newly set URL from starting playback by itself.
		this.quickTimeControl.AutoPlay = false.ToString();
		quickTimeControl.Parent = null;

		this.quickTimeControl.QTEvent += OnQuickTimeEvent;

		this.quickTimeControl.StatusUpdate += (object sender, _IQTControlEvents_StatusUpdateEvent e) =>
		{
			if (e.statusCode == MovieLoadedStatusCode)
			{
				this._started = true;
				// This movie-end listener is what lets OnQuickTimeEvent raise
				// PlaybackStopped(true) when the movie finishes.
				this.quickTimeControl.Movie.EventListeners.Add(QTEventClassesEnum.qtEventClassStateChange, QTEventIDsEnum.qtEventMovieDidEnd, null, null);
			}
		};

		this.quickTimeControl.Error += (object sender, _IQTControlEvents_ErrorEvent e) =>
		{
			this._hasError = true;
			// Errors raised before the movie loads are visible only through HasError.
			if (this._started)
			{
				this.PlaybackError(null);
			}
		};
	}

	~QuickTimePlayer()
	{
		if (this.quickTimeControl != null && this.quickTimeControl.IsDisposed == false)
		{
			// The control is disposed on the thread that created it, not on the finalizer thread.
			this.dispatcher.BeginInvoke((Action)this.quickTimeControl.Dispose);
		}
	}


	/// <summary>
	/// Clears the load, error and playing flags; the control and its URL stay as they are.
	/// </summary>
	public void ResetFlags()
	{
		this._started    = false;
		this._hasError   = false;
		this._isPlaying  = false;
	}

	private static AxQTControl CreateQuickTimeControl(Control owner)
	{
		var qt = new AxQTOControlLib.AxQTControl();
		qt.Parent = owner;
		qt.CreateControl();

		qt.BeginInit();
		qt.Enabled = true;
		qt.Location = new System.Drawing.Point(0, 0);
		qt.Name = "qtSound";
		qt.Size = new System.Drawing.Size(1, 1);
		qt.TabIndex = 0;
		qt.Visible = true;
		qt.EndInit();

		return qt;
	}

	/// <summary>
	/// Movie is null until a URL has loaded, hence the guard; the finalizer checks IsDisposed, so
	/// it does not dispose the control a second time.
	/// </summary>
	public override void Dispose()
	{
		// Stop the content
		
		if (this.quickTimeControl.Movie != null)
		{
			this.quickTimeControl.Movie.Stop();
			this.quickTimeControl.Movie.AutoQuit  = true;
			this.quickTimeControl.Movie.AutoClose = true;
		}
		
		quickTimeControl.URL = string.Empty;
		quickTimeControl.QuickTimeTerminate();
		quickTimeControl.Dispose();
	}


	private bool _hasError;
	private bool _started;
	private bool _isPlaying;

	public override void SetSource(string path)
	{
		base.SetSource(path);
		// Setting the URL starts loading, and IsReady turns true only later, through the status
		// update.
		this.quickTimeControl.URL = path;
	}

	public override void Play()
	{
		this.quickTimeControl.Movie.Play(Missing.Value);
		this._isPlaying = true;
	}

	public override void Pause()
	{
		this.quickTimeControl.Movie.Pause();
		this._isPlaying = false;
	}

	public override void Seek(double seconds, bool continuePlay = false)
	{
		QTMovie movie = this.quickTimeControl.Movie;
		// Seconds become movie time units, for example 2.5 s at a TimeScale of 600 gives 1500. The
		// result is clamped to one unit before EndTime.
		movie.Time = Math.Min((int) (seconds*movie.TimeScale), movie.EndTime - 1);
	}

	public override double GetTotalTime()
	{
		// For example, a Duration of 6000 at a TimeScale of 600 gives 10 seconds.
		return (double) this.quickTimeControl.Movie.Duration/this.quickTimeControl.Movie.TimeScale;
	}

	public override double GetTime()
	{
		return (double) this.quickTimeControl.Movie.Time/this.quickTimeControl.Movie.TimeScale;
	}

	public override bool IsPlaying()
	{
		// Reflects only the last Play or Pause call, so it stays true after the movie ends.
		return this._isPlaying;
	}

	public override bool IsReady()
	{
		return this._started;
	}

	public override bool CanLoop()
	{
		return false;
	}

	public override bool HasError()
	{
		return this._hasError;
	}

	public void OnQuickTimeEvent(object sender, _IQTControlEvents_QTEventEvent e)
	{
		// Events other than the movie end are only traced.
		if (e.eventID == (int)QTEventIDsEnum.qtEventMovieDidEnd)
		{
			PlaybackStopped(true);
		}

		Trace.WriteLine("QT Event: " + e.ToString() );
	}

	public void OnStatusUpdate(object sender, _IQTControlEvents_StatusUpdateEvent e)
	{
		if (e.statusCode == MovieLoadedStatusCode)
		{
			this._started = true;
			this.quickTimeControl.Movie.EventListeners.Add(QTEventClassesEnum.qtEventClassStateChange, QTEventIDsEnum.qtEventMovieDidEnd, null, null);
		}
	}

	public void OnErrorEvent(object sender, _IQTControlEvents_ErrorEvent e)
	{
		this._hasError = true;
		if (this._started)
		{
			this.PlaybackError(null);
		}
	}
}
