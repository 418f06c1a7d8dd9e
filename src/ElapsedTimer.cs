using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

/// <summary>
/// Timing log made of labelled sections: Start ends the running section and times a new one.
/// Request handlers share one log across threads, so each change is made under a lock.
/// </summary>
internal sealed class ElapsedTimer
{
    private readonly List<KeyValuePair<string, long>> sections = new List<KeyValuePair<string, long>>();
    private readonly Stopwatch watch = new Stopwatch();
    private string current;

    public void Start(string label)
    {
        lock (sections)
        {
            Stop();
            current = label;
            watch.Restart();
        }
    }

    public void Stop()
    {
        lock (sections)
        {
            if (current != null)
                sections.Add(new KeyValuePair<string, long>(current, watch.ElapsedMilliseconds));
            current = null;
            watch.Reset();
        }
    }

    public void StopAndTrace()
    {
        Stop();
        Trace.WriteLine(ToString());
    }

    public void Reset()
    {
        lock (sections)
        {
            sections.Clear();
            current = null;
            watch.Reset();
        }
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        lock (sections)
        {
            foreach (KeyValuePair<string, long> section in sections)
                sb.AppendFormat("{0}: {1} ms", section.Key, section.Value).AppendLine();
        }
        return sb.ToString();
    }
}
