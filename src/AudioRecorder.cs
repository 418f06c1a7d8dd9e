/*
 * Records 16 kHz mono 16-bit audio from the input device into an ADPCM WAV file. StartRecording
 * opens the device, coder and writer, then blocks until the first buffer has been handled. Each
 * buffer then goes through peak metering into Gain, a two-sample smoothing pass, the
 * AudioNormalizer and the coder before it is written. A non-null writer means a recording is
 * active: the data callback and StopRecording both check it under lock(this), and StopRecording
 * clears it before stopping the device.
 */
using System;
using NAudio.Wave;

public sealed class AudioRecorder : RecorderBase, IDisposable
{
	private WaveIn _waveIn;
	private WaveFileWriter _writer;

	private IAudioSource _adpcmCoder;

	private AudioNormalizer _normalizer;

	private float _recordingMaxLevel = 1;

	public override bool IsRecording()
	{
		return _waveIn != null;
	}

	public override void StartRecording(string path)
	{
		// Function callbacks deliver buffers without a window message loop, which the busy-wait
		// below depends on.
		WaveCallbackInfo callback = WaveCallbackInfo.FunctionCallback();
		this._waveIn = new WaveIn(callback);
		this._waveIn.WaveFormat = new WaveFormat(16000, 1);


		this._normalizer = new AudioNormalizer();
		this._adpcmCoder = new WaveFormatConverter(new WaveFormat(16000, 1), new AdpcmWaveFormat(16000, 1));
		
		this._writer = new WaveFileWriter(path, new AdpcmWaveFormat(16000, 1));

		// elapsedSeconds must start at zero because the wait loop below ends on the first buffer
		// that makes it non-zero.
		this.elapsedSeconds = 0;
		this._recordingMaxLevel = 1;
		Gain       = 0;

		this._waveIn.DataAvailable += WaveIn_DataAvailable;
		this._waveIn.RecordingStopped += (object s, StoppedEventArgs e) =>
		{
			// StopRecording nulls the writer before it stops the device, so only a stop that did
			// not come from StopRecording is reported as a failure.
			if (this._writer != null)
			{
				this.RecordingFailed(e);
			}
		};
		this._waveIn.StartRecording();

		var start = DateTime.Now.Ticks;

		// Busy-waits until the first buffer arrives; if none arrives within about five seconds the
		// recording is treated as lost, and the device and the file are released first.
		while (elapsedSeconds == 0)
		{
			if (TimeSpan.FromTicks(DateTime.Now.Ticks - start).Seconds > 5)
			{
				StopRecording();
				throw new Exception(AudioNote.Resources.Strings.RECORDING_LOST);
			}
		}
	}

	private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
	{
		lock (this)
		{
			// Buffers that arrive after StopRecording are dropped.
			if (this._writer == null)
			{
				return;
			}

			var max = 0f;
			for (var i = 0; i < e.BytesRecorded; i += 2)
			{
				// Samples are little-endian 16-bit; the peak magnitude is scaled to the range 0..1
				// and exposed through Gain.
				var sample = (short) ((e.Buffer[i + 1] << 8) | e.Buffer[i + 0]);
				var sample32 = sample / 32768f;
				max = Math.Max(Math.Abs(sample32), max);
			}
			// For example, a peak sample of -16384 gives a Gain of 0.5.
			Gain = max;

			// Сглаживание
			var buffer = new short[2];
			var posInBuffer = 0;
			
			// Each output is the mean of the current and previous sample, so 100 then 200 gives
			// 150. The window is new for each callback, so the first sample of a buffer is
			// averaged with zero.
			for (var n = 0; n < e.BytesRecorded; n += 2)
			{
				var sample = (short)((e.Buffer[n + 1] << 8) | e.Buffer[n + 0]);
				buffer[posInBuffer++ % buffer.Length] = sample;
				float total = buffer.Length;
				int targetSample = 0;
				for (var c = 0; c < buffer.Length; c++)
				{
					targetSample += buffer[c];
				}
				sample         = (short)(targetSample / total);
				e.Buffer[n + 1] = (byte)(sample >> 8);
				e.Buffer[n] = (byte)(sample & 0xFF);
			}
			


			// The normalizer is created once per recording and keeps its gain, so gain ramps
			// continue across buffers.
			_normalizer.Normalize(e.Buffer, _waveIn.WaveFormat);
				
			var buf = this._adpcmCoder.ReadSamples(e.Buffer, 0, e.BytesRecorded);
			this._writer.Write(buf, 0, buf.Length);
			// For example, 3200 bytes are 1600 samples, which at 16000 Hz adds 0.1 s.
			this.elapsedSeconds += (double) (e.BytesRecorded/2)/this._waveIn.WaveFormat.SampleRate;
		}
	}



	public override void StopRecording()
	{
		lock (this)
		{
			if (this._writer != null)
			{
				// The partial block that the coder holds back is written before the writer closes.
				var rest = ((WaveFormatConverter)this._adpcmCoder).Flush();
				this._writer.Write(rest, 0, rest.Length);
				this._writer.Close();
				this._writer.Dispose();
			}
			this._writer = null;
		}

		if (this._waveIn != null)
		{
			this._waveIn.DataAvailable -= WaveIn_DataAvailable;
			// Failures while stopping or disposing the device are ignored, so the coder is still
			// released below.
			try
			{
				this._waveIn.StopRecording();
			}
			catch
			{
			}
			try
			{
				this._waveIn.Dispose();
			}
			catch
			{
			}
		}
		this._waveIn = null;

		if (this._adpcmCoder != null)
		{
			this._adpcmCoder.Dispose();
		}
		this._adpcmCoder = null;

	}

	~AudioRecorder()
	{
		StopRecording();
	}

	/// <summary>
	/// Dispose releases the objects without flushing the coder's held-back block.
	/// </summary>
	public void Dispose()
	{
		if (this._waveIn != null)
		{
			this._waveIn.Dispose();
		}
		if (this._writer != null)
		{
			this._writer.Dispose();
		}
		if (this._adpcmCoder != null)
		{
			this._adpcmCoder.Dispose();
		}
		GC.SuppressFinalize(this);
	}
}
