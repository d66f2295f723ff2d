/*
 * Plays mono float audio on a WASAPI output device and rebuilds that output whenever it stops or
 * stalls. Play copies each block to every device channel and queues it in a buffered provider that
 * WasapiOut drains, and every create, start and destroy step runs with _lock held. A background
 * watchdog polls the playback position every 500 ms. The watchdog, Play and the PlaybackStopped
 * handler all go through RequestRecovery, which lets only one recovery task run at a time.
 * GetStatus reports health, recovery counters and signal levels, and Dispose cancels the
 * background work and tears the output down.
 */
using AudioDuplex.Common;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Buffers;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AudioDuplex.Audio;

public sealed class WasapiAudioPlayback : IAudioPlayback
{
    /// <summary>
    /// The watchdog uses this window twice: it judges a stall only while input has arrived within
    /// it, and it asks for recovery once the position has not moved for this long.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(3);

    private readonly string _deviceId;
    private readonly int _sampleRate;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Keeps recovery runs one at a time, on top of the _recoveryRequested flag, so two rebuilds
    /// never overlap.
    /// </summary>
    private readonly SemaphoreSlim _recoveryLock = new(1, 1);

    private WasapiOut? _output;
    private MMDevice? _device;
    private BufferedWaveProvider? _buffer;
    private int _deviceChannels;
    private volatile bool _disposed;
    private Task? _watchdogTask;
    private Task? _recoveryTask;
    /// <summary>
    /// Stopwatch ticks written with Interlocked, so the watchdog and GetStatus read whole values.
    /// </summary>
    private long _lastInputTimestamp;
    private long _lastProgressTimestamp;
    private long _lastPlaybackPosition;
    /// <summary>
    /// Holds 0 or 1. RequestRecovery sets it with a compare-exchange and the recovery task clears
    /// it when it ends, so at most one recovery is pending.
    /// </summary>
    private int _recoveryRequested;
    private long _recoveryAttempts;
    private long _recoverySuccesses;
    private long _recoveryFailures;
    private DateTime? _lastRecoveryUtc;
    private string? _lastRecoveryError;
    private int _nativeSampleRate;
    /// <summary>
    /// Each level is stored as the raw bits of a double so Interlocked can swap it atomically; -120
    /// dBFS matches the floor that UpdateSignalLevel clamps to.
    /// </summary>
    private long _rmsDbfsBits = BitConverter.DoubleToInt64Bits(-120.0);
    private long _peakDbfsBits = BitConverter.DoubleToInt64Bits(-120.0);
    private readonly ArrayPool<byte> _bytePool = ArrayPool<byte>.Shared;

    public WasapiAudioPlayback(string deviceId, int sampleRate)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device ID cannot be empty", nameof(deviceId));

        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Sample rate must be positive");

        _deviceId = deviceId;
        _sampleRate = sampleRate;

        // If the device cannot be opened, the constructor throws here and no watchdog is started.
        lock (_lock)
        {
            CreatePlaybackLocked();
            StartPlaybackLocked();
        }

        _watchdogTask = Task.Run(WatchForStallsAsync);
    }

    /// <summary>
    /// Callers must hold _lock. The new objects are stored in the fields only after Init succeeds,
    /// so a failed setup leaves the fields as they were.
    /// </summary>
    private void CreatePlaybackLocked()
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDevice(_deviceId);
        WasapiOut? output = null;
        try
        {
            var deviceChannels = device.AudioClient.MixFormat.Channels;

            // BufferLength works out to half a second of audio, for example 48000 * 2 * 4 / 2 =
            // 192000 bytes at 48000 Hz and 2 channels; with DiscardOnBufferOverflow set, any
            // overflow is dropped instead of throwing.
            var bufferedProvider = new BufferedWaveProvider(
                WaveFormat.CreateIeeeFloatWaveFormat(_sampleRate, deviceChannels))
            {
                DiscardOnBufferOverflow = true,
                // Keep enough headroom for render bursts but evict stale audio quickly.
                BufferLength = _sampleRate * deviceChannels * sizeof(float) / 2
            };

            output = new WasapiOut(
                device,
                AudioClientShareMode.Shared,
                useEventSync: true,
                latency: 50);
            output.Init(bufferedProvider);
            // Only this output's stop event leads to recovery, and DestroyPlaybackLocked
            // unsubscribes before it stops the output.
            output.PlaybackStopped += OnPlaybackStopped;

            _device = device;
            _buffer = bufferedProvider;
            _output = output;
            _deviceChannels = deviceChannels;
            // Used only by GetStatus, which reports Resampling when this rate differs from the
            // requested one.
            _nativeSampleRate = device.AudioClient.MixFormat.SampleRate;
        }
        catch
        {
            // The output and the device are disposed only when setup fails; on success ownership
            // passes to _output and _device, and DestroyPlaybackLocked releases them.
            try { output?.Dispose(); } catch { }
            try { device.Dispose(); } catch { }
            throw;
        }
    }

    private void StartPlaybackLocked()
    {
        // Resetting both timestamps gives a fresh output the full stall window before the watchdog
        // can judge it.
        var now = Stopwatch.GetTimestamp();
        _lastPlaybackPosition = 0;
        Interlocked.Exchange(ref _lastInputTimestamp, now);
        Interlocked.Exchange(ref _lastProgressTimestamp, now);
        _output!.Play();
    }

    /// <summary>
    /// The fields are cleared before the old objects are stopped, and the handler is removed before
    /// Stop, so stopping on purpose does not request another recovery.
    /// </summary>
    private void DestroyPlaybackLocked()
    {
        var output = _output;
        var device = _device;

        _output = null;
        _device = null;
        _buffer = null;
        _deviceChannels = 0;

        if (output is not null)
        {
            output.PlaybackStopped -= OnPlaybackStopped;
            try { output.Stop(); } catch { }
            try { output.Dispose(); } catch { }
        }

        try { device?.Dispose(); } catch { }
    }

    public void Play(float[] monoSamples)
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            // Null or empty blocks leave the levels and the input time unchanged, which also keeps
            // UpdateSignalLevel from dividing by a zero length.
            if (monoSamples is null || monoSamples.Length == 0)
                return;

            UpdateSignalLevel(monoSamples);
            // Input time is recorded even while playback is down, so the watchdog keeps checking
            // the device as long as audio arrives.
            Interlocked.Exchange(ref _lastInputTimestamp, Stopwatch.GetTimestamp());

            // The block is dropped, not queued, while the output is missing, being rebuilt or not
            // playing; repeated requests here cost little because RequestRecovery ignores them
            // while one is pending.
            if (_output is null || _buffer is null || Volatile.Read(ref _recoveryRequested) != 0 || _output.PlaybackState != PlaybackState.Playing)
            {
                RequestRecovery();
                return;
            }

            try
            {
                var samples = _deviceChannels > 1
                    ? ConvertMonoToMultiChannel(monoSamples, _deviceChannels)
                    : monoSamples;
                var requiredBytes = samples.Length * sizeof(float);

                // The rented array may be longer than requiredBytes, so only that prefix is copied
                // and queued.
                var tempByteBuffer = _bytePool.Rent(requiredBytes);
                try
                {
                    Buffer.BlockCopy(samples, 0, tempByteBuffer, 0, requiredBytes);
                    _buffer.AddSamples(tempByteBuffer, 0, requiredBytes);
                }
                finally
                {
                    _bytePool.Return(tempByteBuffer);
                }
            }
            catch (Exception)
            {
                // Swallow exceptions to prevent audio thread crash
            }
        }
    }

    /// <summary>
    /// For example, samples 0.5 and -0.5 give an RMS and a peak of 0.5, about -6.02 dBFS each;
    /// silence is clamped to 1e-6, which is -120 dBFS.
    /// </summary>
    private void UpdateSignalLevel(float[] samples)
    {
        double sumSquares = 0d;
        double peak = 0d;
        foreach (var sample in samples)
        {
            var magnitude = Math.Abs(sample);
            peak = Math.Max(peak, magnitude);
            sumSquares += (double)sample * sample;
        }

        var rms = Math.Sqrt(sumSquares / samples.Length);
        Interlocked.Exchange(ref _rmsDbfsBits, BitConverter.DoubleToInt64Bits(20.0 * Math.Log10(Math.Max(rms, 0.000001))));
        Interlocked.Exchange(ref _peakDbfsBits, BitConverter.DoubleToInt64Bits(20.0 * Math.Log10(Math.Max(peak, 0.000001))));
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            // Events from an output that has already been replaced are ignored, so only the
            // current output can start a recovery.
            if (_disposed || !ReferenceEquals(sender, _output))
                return;
        }

        _ = e.Exception;
        RequestRecovery();
    }

    private void RequestRecovery()
    {
        // The compare-exchange lets only the first caller through; later calls return until the
        // running recovery clears the flag.
        if (_disposed || Interlocked.CompareExchange(ref _recoveryRequested, 1, 0) != 0)
            return;

        Interlocked.Increment(ref _recoveryAttempts);
        _recoveryTask = Task.Run(RecoverPlaybackAsync);
    }

    private async Task RecoverPlaybackAsync()
    {
        try
        {
            // Both waits use the lifetime token, so Dispose ends a pending recovery, and the
            // filtered catch below swallows that cancellation.
            await _recoveryLock.WaitAsync(_lifetimeCts.Token).ConfigureAwait(false);
            try
            {
                await Task.Delay(250, _lifetimeCts.Token).ConfigureAwait(false);
                lock (_lock)
                {
                    if (_disposed)
                        return;
                    // If CreatePlaybackLocked throws, the fields stay null from the destroy step
                    // and the general catch records the failure.
                    DestroyPlaybackLocked();
                    CreatePlaybackLocked();
                    StartPlaybackLocked();
                }
                lock (_lock)
                {
                    _lastRecoveryUtc = DateTime.UtcNow;
                    _lastRecoveryError = null;
                }
                Interlocked.Increment(ref _recoverySuccesses);
            }
            finally
            {
                _recoveryLock.Release();
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            Interlocked.Increment(ref _recoveryFailures);
            lock (_lock)
            {
                if (!_disposed)
                {
                    // After a failure no output exists, so the next Play call or watchdog poll
                    // that sees audio arriving requests another attempt.
                    DestroyPlaybackLocked();
                    _lastRecoveryUtc = DateTime.UtcNow;
                    _lastRecoveryError = error.Message;
                }
            }
        }
        finally
        {
            // The flag is cleared last, so a new request can start only after this attempt has
            // fully finished, whether it succeeded, failed or was cancelled.
            Interlocked.Exchange(ref _recoveryRequested, 0);
        }
    }

    public AudioEndpointStatus GetStatus()
    {
        lock (_lock)
        {
            // The checks are ordered so that disposal beats an active recovery, and a recorded
            // recovery error shows Failed even when output exists.
            var health = _disposed ? AudioEndpointHealth.Disposed :
                Volatile.Read(ref _recoveryRequested) != 0 ? AudioEndpointHealth.Recovering :
                _output is null || _lastRecoveryError is not null ? AudioEndpointHealth.Failed :
                _output.PlaybackState == PlaybackState.Playing ? AudioEndpointHealth.Healthy :
                AudioEndpointHealth.Idle;
            var progressTimestamp = Interlocked.Read(ref _lastProgressTimestamp);
            // A zero timestamp means no progress was ever recorded, and the age is reported as
            // null.
            var lastProgressAge = progressTimestamp == 0 ? (TimeSpan?)null : Stopwatch.GetElapsedTime(progressTimestamp);
            return new AudioEndpointStatus(
                Name: "Playback",
                Health: health,
                RecoveryAttempts: Interlocked.Read(ref _recoveryAttempts),
                RecoverySuccesses: Interlocked.Read(ref _recoverySuccesses),
                RecoveryFailures: Interlocked.Read(ref _recoveryFailures),
                LastRecoveryUtc: _lastRecoveryUtc,
                LastError: _lastRecoveryError,
                NativeSampleRate: _nativeSampleRate,
                TargetSampleRate: _sampleRate,
                Channels: _deviceChannels,
                Resampling: _nativeSampleRate != 0 && _nativeSampleRate != _sampleRate,
                TimeSinceActivity: lastProgressAge,
                RmsDbfs: BitConverter.Int64BitsToDouble(Interlocked.Read(ref _rmsDbfsBits)),
                PeakDbfs: BitConverter.Int64BitsToDouble(Interlocked.Read(ref _peakDbfsBits)));
        }
    }

    private async Task WatchForStallsAsync()
    {
        var token = _lifetimeCts.Token;
        try
        {
            while (true)
            {
                await Task.Delay(500, token).ConfigureAwait(false);
                // The loop keeps waiting after disposal; the cancelled delay is what ends it.
                if (_disposed)
                    continue;
                var now = Stopwatch.GetTimestamp();
                // With no input for StallTimeout, the device is not checked at all, so silence
                // from the caller is never taken for a stall.
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastInputTimestamp), now) >= StallTimeout)
                    continue;

                var shouldRecover = false;
                lock (_lock)
                {
                    if (_disposed)
                        continue;
                    if (_output is null || _output.PlaybackState != PlaybackState.Playing)
                    {
                        shouldRecover = true;
                    }
                    else
                    {
                        try
                        {
                            // Each change of position refreshes the progress time; if the position
                            // stays the same across polls for StallTimeout (about six polls at 500
                            // ms), a recovery is requested.
                            var position = _output.GetPosition();
                            if (position != _lastPlaybackPosition)
                            {
                                _lastPlaybackPosition = position;
                                Interlocked.Exchange(ref _lastProgressTimestamp, now);
                            }
                            else if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProgressTimestamp), now) >= StallTimeout)
                            {
                                shouldRecover = true;
                            }
                        }
                        catch (Exception)
                        {
                            shouldRecover = true;
                        }
                    }
                }
                // The request is made after _lock is released.
                if (shouldRecover)
                    RequestRecovery();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Repeats each sample once per channel, so [a, b] with 2 channels becomes [a, a, b, b].
    /// </summary>
    private float[] ConvertMonoToMultiChannel(float[] mono, int channels)
    {
        var multiChannel = new float[mono.Length * channels];
        for (int i = 0; i < mono.Length; i++)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                multiChannel[i * channels + ch] = mono[i];
            }
        }
        return multiChannel;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            // Setting _disposed under the lock stops Play, recovery and the stop handler from
            // acting, and the cancel ends the watchdog's delay and any recovery wait or delay.
            _disposed = true;
            _lifetimeCts.Cancel();
            DestroyPlaybackLocked();
        }
    }
}
