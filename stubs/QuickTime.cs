/*
 * The movie and control types keep settable properties. Play, Pause, Stop, QuickTimeTerminate,
 * BeginInit, EndInit and listener registration have empty bodies. The event argument classes carry
 * only an id or a status code, or nothing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using QTOLibrary;

// Stand-in for the QuickTime ActiveX control and its type library. The QuickTime player is a host
// program and is not rebuilt: the control loads no movie, so Movie stays null and no event is
// raised.
namespace QTOLibrary
{
    public enum QTEventClassesEnum
    {
        qtEventClassStateChange
    }

    public enum QTEventIDsEnum
    {
        qtEventMovieDidEnd
    }

    public sealed class QTEventListeners
    {
        public void Add(QTEventClassesEnum eventClass, QTEventIDsEnum eventId, object options, object target)
        {
        }
    }

    public sealed class QTMovie
    {
        public bool AutoQuit { get; set; }
        public bool AutoClose { get; set; }
        public int Time { get; set; }
        public int TimeScale { get; set; }
        public int EndTime { get; set; }
        public int Duration { get; set; }
        public QTEventListeners EventListeners { get; } = new QTEventListeners();

        public void Play(object rate)
        {
        }

        public void Pause()
        {
        }

        public void Stop()
        {
        }
    }
}

namespace AxQTOControlLib
{
    public sealed class _IQTControlEvents_QTEventEvent
    {
        public int eventID;
    }

    public sealed class _IQTControlEvents_StatusUpdateEvent
    {
        public int statusCode;
    }

    public sealed class _IQTControlEvents_ErrorEvent
    {
    }

    public class AxQTControl : Control, ISupportInitialize
    {
        public string AutoPlay { get; set; }
        public string URL { get; set; }
        public QTMovie Movie { get; private set; }

#pragma warning disable 67
        public event EventHandler<_IQTControlEvents_QTEventEvent> QTEvent;
        public event EventHandler<_IQTControlEvents_StatusUpdateEvent> StatusUpdate;
        public event EventHandler<_IQTControlEvents_ErrorEvent> Error;
#pragma warning restore 67

        public void QuickTimeTerminate()
        {
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
