using System;

/// <summary>
/// Recording failures go to a listener held only weakly, so the recorder does not keep it alive.
/// </summary>
public abstract class RecorderBase : IRecordingFailureListener
{

    public float Gain;
    public double elapsedSeconds;

    private WeakReference weakListener;

    public abstract void StartRecording(String filename);

    public abstract void StopRecording();

    public abstract bool IsRecording();

    public bool Enabled = true;

    public virtual void AttachListener(IRecordingFailureListener listener)
    {
        weakListener = new WeakReference(listener);
    }

    public virtual void RecordingFailed(EventArgs e) {
        // The target can still be collected between the IsAlive check and the cast.
        if (weakListener != null && weakListener.IsAlive) {
            ((IRecordingFailureListener)weakListener.Target).RecordingFailed(e);
        }
    }
}
