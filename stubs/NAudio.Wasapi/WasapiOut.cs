// Stand-in for WASAPI devices, for builds off Windows: a speaker is a file, and what it plays is
// written to a WAV file beside it, the device's path plus ".wav".
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// Plays to a stand-in speaker.
/// </summary>
public sealed class WasapiOut : IDisposable
{
    private readonly string _path;
    private readonly int _latencyMilliseconds;
    private readonly object _gate = new();
    private IWaveProvider? _provider;
    private WaveFileWriter? _writer;
    private CancellationTokenSource? _run;
    private long _position;

    /// <summary>
    /// Opens the speaker.
    /// </summary>
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
    {
        _path = device.ID;
        _latencyMilliseconds = latency;
    }

    /// <summary>Playing while the output runs, else Stopped.</summary>
    public PlaybackState PlaybackState => _run != null ? PlaybackState.Playing : PlaybackState.Stopped;

    /// <summary>Raised when playback stops, with an exception when the device was lost.</summary>
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    /// <summary>
    /// Sets the audio source and starts a new output WAV file in its format.
    /// </summary>
    public void Init(IWaveProvider waveProvider)
    {
        lock (_gate)
        {
            _provider = waveProvider;
            _writer = new WaveFileWriter(_path + ".wav", waveProvider.WaveFormat);
        }
    }

    /// <summary>
    /// Starts reading one latency period of audio from the source each period, on a background
    /// thread.
    /// </summary>
    public void Play()
    {
        lock (_gate)
        {
            if (_provider == null)
                throw new InvalidOperationException("Init must be called before Play");
            if (_run != null)
                return;

            var run = new CancellationTokenSource();
            _run = run;
            DeviceClock.Start(run.Token, _path, _latencyMilliseconds, _provider.WaveFormat.SampleRate, Render, error =>
            {
                lock (_gate)
                {
                    if (_run == run)
                        _run = null;
                }
                PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
            });
        }
    }

    /// <summary>
    /// Stops playback; PlaybackStopped follows from the playback thread.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _run?.Cancel();
            _run = null;
        }
    }

    /// <summary>
    /// Bytes played so far.
    /// </summary>
    public long GetPosition()
    {
        return Interlocked.Read(ref _position);
    }

    /// <summary>
    /// Stops playback and closes the output WAV file.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            Stop();
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Render(int frames)
    {
        lock (_gate)
        {
            if (_writer == null || _provider == null)
                return;

            var buffer = new byte[frames * _provider.WaveFormat.BlockAlign];
            int read = _provider.Read(buffer, 0, buffer.Length);
            _writer.Write(buffer, 0, read);
            // Flushing updates the header, so the file stays a valid WAV file as it grows.
            _writer.Flush();
            Interlocked.Add(ref _position, read);
        }
    }
}
