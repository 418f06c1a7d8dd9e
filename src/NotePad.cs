using System;

/// <summary>
/// Receives the file name once saving has finished.
/// </summary>
internal interface ISaveNotifier {
  void SaveFinished(string fileName);
}

public interface IRecordingFailureListener {
  void RecordingFailed(EventArgs e);
}
