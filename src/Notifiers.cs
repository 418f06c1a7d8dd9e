using System;

/// <summary>
/// Told when saving has finished: error is null after a save that succeeded, else it holds the
/// failure's message.
/// </summary>
internal interface ISaveNotifier {
  void SaveFinished(string error);
}

public interface IRecordingFailureListener {
  void RecordingFailed(EventArgs e);
}
