// Stand-in for WASAPI devices, for builds off Windows: a microphone is a WAV file that is
// "recorded" in real time, from its start again after its end.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Records a stand-in microphone.
/// </summary>
public sealed class WasapiCapture : IDisposable
{
    private readonly string _path;
    private readonly int _bufferMilliseconds;
    private readonly byte[] _audio;
    private readonly object _gate = new();
    private CancellationTokenSource? _run;
    private int _position;

    /// <summary>
    /// Opens the microphone and reads its WAV file.
    /// </summary>
    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        _path = captureDevice.ID;
        _bufferMilliseconds = audioBufferMillisecondsLength;
        using var reader = new WaveFileReader(_path);
        WaveFormat = reader.WaveFormat;
        _audio = new byte[reader.Length - reader.Length % reader.BlockAlign];
        reader.ReadExactly(_audio);
    }

    /// <summary>How the device is shared.</summary>
    public AudioClientShareMode ShareMode { get; set; }

    /// <summary>The recorded format: the WAV file's own.</summary>
    public WaveFormat WaveFormat { get; }

    /// <summary>Raised once every buffer period with that period's audio.</summary>
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    /// <summary>Raised when recording stops, with an exception when the device was lost.</summary>
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <summary>
    /// Starts raising DataAvailable on a background thread.
    /// </summary>
    public void StartRecording()
    {
        lock (_gate)
        {
            if (_run != null)
                return;

            var run = new CancellationTokenSource();
            _run = run;
            DeviceClock.Start(run.Token, _path, _bufferMilliseconds, WaveFormat.SampleRate, Record, error =>
            {
                lock (_gate)
                {
                    if (_run == run)
                        _run = null;
                }
                RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
            });
        }
    }

    /// <summary>
    /// Stops recording; RecordingStopped follows from the recording thread.
    /// </summary>
    public void StopRecording()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }

    /// <summary>
    /// Stops recording.
    /// </summary>
    public void Dispose()
    {
        StopRecording();
    }

    private void Record(int frames)
    {
        var buffer = new byte[frames * WaveFormat.BlockAlign];
        for (int done = 0; done < buffer.Length && _audio.Length > 0;)
        {
            int count = Math.Min(buffer.Length - done, _audio.Length - _position);
            Buffer.BlockCopy(_audio, _position, buffer, done, count);
            done += count;
            _position = (_position + count) % _audio.Length;
        }
        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
    }
}
