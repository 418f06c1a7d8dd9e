/*
 * Abstract base for recorders holding gain, elapsed time and an enabled flag. It passes recording
 * failures on to a single listener that it holds only weakly.
 */
using System;

public abstract class RecorderBase : IRecordingFailureListener
{

    public float Gain;
    public double elapsedSeconds;

    /// <summary>
    /// Held weakly so the recorder does not keep its listener alive.
    /// </summary>
    private WeakReference weakListener;

    public abstract void StartRecording(String filename);

    public abstract void StopRecording();

    public abstract bool IsRecording();

    public bool Enabled = true;

    public virtual void AttachListener(IRecordingFailureListener listener)
    {
        // Replaces any previous listener; only one is held.
        weakListener = new WeakReference(listener);
    }

    public virtual void RecordingFailed(EventArgs e) {
        // The target is read once and then checked, so a collected listener is skipped.
        IRecordingFailureListener listener = weakListener != null ? (IRecordingFailureListener)weakListener.Target : null;
        if (listener != null) {
            listener.RecordingFailed(e);
        }
    }
}
