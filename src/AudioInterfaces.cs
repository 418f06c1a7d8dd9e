/*
 * Declares a listener that is told when playback stops (with whether it completed) or fails, and a
 * disposable audio source with a name, active flag, sample count, NAudio wave format, and sample
 * reads and writes.
 */
using NAudio.Wave;
using System;

public interface IPlaybackListener {
  void PlaybackStopped(bool completed);
  void PlaybackError(object error);
}

public interface IAudioSource : IDisposable {
  string GetSourceName();
  bool IsActive();
  int GetSampleCount();
  WaveFormat GetWaveFormat();
  byte[] ReadSamples(byte[] buffer, int offset, int count);
  byte[] WriteSamples(byte[] buffer, int offset, int count);
}
