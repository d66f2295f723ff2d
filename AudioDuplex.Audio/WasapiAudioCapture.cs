/*
 * Captures audio from one WASAPI endpoint, turns each callback's buffer into mono float samples,
 * resamples them to the requested rate when the device runs at another rate, updates RMS and peak
 * levels and raises SamplesAvailable. Start and Stop toggle recording on a capture object built
 * under _lock, and Dispose tears it down for good. Two failure signals feed RequestRecovery, which
 * runs at most one rebuild at a time: an unexpected RecordingStopped, and a watchdog that sees no
 * callback for three seconds. GetStatus reads the shared counters, timestamps and levels to report
 * health.
 */
using System;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using AudioDuplex.Common;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;

namespace AudioDuplex.Audio;

/// <summary>
/// WASAPI-based audio capture implementation with hardware format support, recovery, and signal level metering.
/// </summary>
public sealed class WasapiAudioCapture : IAudioCapture
{
    private readonly string _deviceId;
    private readonly int _targetSampleRate;

    /// <summary>
    /// Guards the capture, device, resampler and channel fields and the recovery error and time;
    /// callbacks hold it only long enough to copy these, so audio processing runs outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Cancelled only by Dispose; it ends the watchdog loop and aborts a recovery still waiting on
    /// the semaphore or its delay.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Serializes rebuilds so two recovery tasks never destroy and create the capture at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _recoveryLock = new(1, 1);
    private readonly ArrayPool<float> _arrayPool = ArrayPool<float>.Shared;
    /// <summary>
    /// The watchdog polls every 500 ms, so a stall is flagged between 3 and 3.5 seconds after the
    /// last callback.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(3);

    private WasapiCapture? _capture;
    private MMDevice? _device;
    private WdlResampler? _resampler;
    private int _channels;

    private volatile bool _disposed;
    private volatile bool _shouldBeRunning;

    private Task? _watchdogTask;
    private Task? _recoveryTask;

    /// <summary>
    /// Stopwatch ticks of the last callback, Start or recovery; zero means not running, which
    /// disables the stall check and makes GetStatus report no activity time.
    /// </summary>
    private long _lastCallbackTimestamp;
    /// <summary>
    /// 1 while a recovery task is queued or running, 0 otherwise; set by compare-and-exchange in
    /// RequestRecovery and cleared in the recovery task's final block.
    /// </summary>
    private int _recoveryRequested;
    private long _recoveryAttempts;
    private long _recoverySuccesses;
    private long _recoveryFailures;
    private DateTime? _lastRecoveryUtc;
    private string? _lastRecoveryError;
    /// <summary>
    /// DestroyCaptureLocked does not reset this, so status still shows the last device rate after a
    /// teardown.
    /// </summary>
    private int _nativeSampleRate;

    // Signal level in dBFS, stored as BitConverter.DoubleToInt64Bits for atomic updates
    private long _rmsDbfsBits = BitConverter.DoubleToInt64Bits(-120.0);
    private long _peakDbfsBits = BitConverter.DoubleToInt64Bits(-120.0);

    public event Action<float[]>? SamplesAvailable;

    /// <summary>
    /// The capture is built here, so a bad device ID or unsupported format throws from the
    /// constructor; recording does not begin until Start.
    /// </summary>
    public WasapiAudioCapture(string deviceId, int sampleRate)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device ID cannot be empty", nameof(deviceId));

        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Sample rate must be positive");

        _deviceId = deviceId;
        _targetSampleRate = sampleRate;

        lock (_lock)
        {
            CreateCaptureLocked();
        }
    }

    /// <summary>Creates a new WASAPI capture object on the configured device.</summary>
    private void CreateCaptureLocked()
    {
        // Caller must hold _lock. New objects go into the fields only after every step succeeds;
        // on failure they are disposed and the exception is rethrown, leaving the fields as they
        // were.
        using var enumerator = new MMDeviceEnumerator();
        MMDevice? device = enumerator.GetDevice(_deviceId);
        WasapiCapture? capture = null;

        try
        {
            // Event-driven capture with a 20 ms buffer.
            capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 20)
            {
                ShareMode = AudioClientShareMode.Shared
            };

            // AsStandardWaveFormat reduces an extensible format to its plain encoding, so the PCM
            // and IEEE float tests here and in OnDataAvailable can match it.
            WaveFormat nativeFormat = capture.WaveFormat.AsStandardWaveFormat();
            ValidateCaptureFormat(nativeFormat);

            WdlResampler? resampler = null;
            // A resampler exists only when the rates differ, e.g. a 48000 Hz device with a 16000
            // Hz target; at equal rates samples pass through unchanged.
            if (nativeFormat.SampleRate != _targetSampleRate)
            {
                resampler = new WdlResampler();
                resampler.SetMode(
                    true,
                    2,
                    false,
                    64,
                    32);
                resampler.SetFilterParms(0.693f, 0.707f);
                // Feed mode lets each call supply a whole callback's input and take whatever
                // output results, which is how ResampleMono drives it.
                resampler.SetFeedMode(true);
                resampler.SetRates(nativeFormat.SampleRate, _targetSampleRate);
            }

            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;

            _device = device;
            _capture = capture;
            _resampler = resampler;
            _channels = capture.WaveFormat.Channels;
            _nativeSampleRate = nativeFormat.SampleRate;
        }
        catch
        {
            try { capture?.Dispose(); }
            catch { }

            try { device.Dispose(); }
            catch { }

            throw;
        }
    }

    /// <summary>Destroys the current capture object. Caller must hold _lock.</summary>
    private void DestroyCaptureLocked()
    {
        WasapiCapture? capture = _capture;
        MMDevice? device = _device;

        // Fields are cleared first, so a callback waiting on _lock finds a different _capture and
        // drops its data.
        _capture = null;
        _device = null;
        _resampler = null;
        _channels = 0;

        if (capture != null)
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;

            // Handlers were removed just above, so a RecordingStopped raised by this stop cannot
            // request another recovery.
            try { capture.StopRecording(); }
            catch { }
        }

        // Dispose waits for the capture thread, which may itself be waiting for _lock in a
        // callback, so the capture and its device are released on the thread pool, not here.
        Task.Run(() =>
        {
            try { capture?.Dispose(); }
            catch { }

            try { device?.Dispose(); }
            catch { }
        });
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Cheap check without the lock; it is repeated under the lock because Stop, Dispose or
        // recovery may change state in between.
        if (_disposed || !_shouldBeRunning || e.BytesRecorded == 0)
            return;

        WasapiCapture capture;
        WdlResampler? resampler;
        int channels;
        lock (_lock)
        {
            // ReferenceEquals drops late callbacks from a capture that recovery has already
            // replaced.
            if (_disposed || !_shouldBeRunning || !ReferenceEquals(sender, _capture))
                return;

            capture = _capture!;
            resampler = _resampler;
            channels = _channels;
            // Each accepted callback refreshes the timestamp the watchdog measures stalls against.
            Interlocked.Exchange(ref _lastCallbackTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());
        }

        try
        {
            float[] mono;
            WaveFormat format = capture.WaveFormat.AsStandardWaveFormat();

            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                // Interleaved float frames: e.g. 3840 bytes of stereo give 960 samples, which
                // ConvertToMono averages into 480.
                int sampleCount = e.BytesRecorded / sizeof(float);
                // The pooled array may be longer than requested, so only the first sampleCount
                // entries are read.
                float[] sourceBuffer = _arrayPool.Rent(sampleCount);
                try
                {
                    Buffer.BlockCopy(e.Buffer, 0, sourceBuffer, 0, e.BytesRecorded);
                    mono = channels > 1
                        ? ConvertToMono(sourceBuffer, channels, sampleCount)
                        : ExtractMonoSamples(sourceBuffer, sampleCount);
                }
                finally
                {
                    _arrayPool.Return(sourceBuffer);
                }
            }
            else if (format.Encoding == WaveFormatEncoding.Pcm)
            {
                mono = ConvertPcmToMonoFloat(
                    e.Buffer,
                    e.BytesRecorded,
                    format.BitsPerSample,
                    format.Channels);
            }
            else
            {
                return;
            }

            if (resampler != null && mono.Length > 0)
            {
                mono = ResampleMono(
                    resampler,
                    mono,
                    format.SampleRate,
                    _targetSampleRate);
            }

            // Empty results are not reported, which also keeps UpdateSignalLevel from dividing by
            // zero.
            if (mono.Length > 0)
            {
                UpdateSignalLevel(mono);
                SamplesAvailable?.Invoke(mono);
            }
        }
        catch (Exception)
        {
            // Never let exceptions escape NAudio's callback thread.
            // Recovery is handled by the watchdog and RecordingStopped paths.
        }
    }

    /// <summary>
    /// Converts RMS and peak of one block to dBFS as 20·log10(level); e.g. an RMS of 0.5 gives
    /// about -6.02 dBFS. Levels are floored at 0.000001, so silence reads -120 dBFS, the starting
    /// value.
    /// </summary>
    private void UpdateSignalLevel(float[] samples)
    {
        double sumOfSquares = 0;
        double peak = 0;

        foreach (float sample in samples)
        {
            double absolute = Math.Abs(sample);
            peak = Math.Max(peak, absolute);
            sumOfSquares += (double)sample * sample;
        }

        double rms = Math.Sqrt(sumOfSquares / samples.Length);

        Interlocked.Exchange(
            ref _rmsDbfsBits,
            BitConverter.DoubleToInt64Bits(20.0 * Math.Log10(Math.Max(rms, 0.000001))));

        Interlocked.Exchange(
            ref _peakDbfsBits,
            BitConverter.DoubleToInt64Bits(20.0 * Math.Log10(Math.Max(peak, 0.000001))));
    }

    /// <summary>
    /// Accepts only 32-bit IEEE float or 8-, 16-, 24- or 32-bit PCM, the cases OnDataAvailable
    /// converts; anything else makes capture creation fail with NotSupportedException.
    /// </summary>
    private static void ValidateCaptureFormat(WaveFormat format)
    {
        bool isSupported =
            (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32) ||
            (format.Encoding == WaveFormatEncoding.Pcm &&
             format.BitsPerSample is 8 or 16 or 24 or 32);

        if (!isSupported)
        {
            throw new NotSupportedException(
                $"Unsupported capture format: {format.Encoding}, {format.BitsPerSample}-bit, " +
                $"{format.SampleRate} Hz, {format.Channels} channel(s)");
        }
    }

    /// <summary>
    /// Copies one mono block into the resampler's own input buffer and collects whatever output
    /// that block yields.
    /// </summary>
    private static float[] ResampleMono(
        WdlResampler resampler,
        float[] input,
        int inputRate,
        int outputRate)
    {
        int requested = resampler.ResamplePrepare(
            input.Length,
            1,
            out float[] inputBuffer,
            out int inputOffset);

        // Throws when the resampler cannot take the whole block; the catch in OnDataAvailable then
        // drops that block.
        if (requested < input.Length)
        {
            throw new InvalidOperationException(
                $"Resampler requested only {requested} of {input.Length} input samples");
        }

        Array.Copy(input, 0, inputBuffer, inputOffset, input.Length);

        // The output bound is the scaled input length plus 256 spare frames, e.g. 480 frames from
        // 48000 to 16000 Hz gives 160 + 256 = 416.
        int maxOutput = Math.Max(
            1,
            (int)Math.Ceiling(input.Length * (double)outputRate / inputRate) + 256);

        float[] output = new float[maxOutput];

        int produced = resampler.ResampleOut(
            output,
            0,
            input.Length,
            maxOutput,
            1);

        // Trimmed to the frames actually produced, which vary from call to call.
        if (produced == output.Length)
            return output;

        Array.Resize(ref output, produced);
        return output;
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        lock (_lock)
        {
            // Only an unexpected stop of the current capture while running leads to recovery; Stop
            // and Dispose clear _shouldBeRunning first, so their own stops are ignored.
            if (_disposed || !_shouldBeRunning || !ReferenceEquals(sender, _capture))
                return;
        }

        // Exception is available for diagnostics; not fatal by itself.
        _ = e.Exception;

        RequestRecovery();
    }

    /// <summary>Coalesces failure signals into at most one in-flight recovery.</summary>
    private void RequestRecovery()
    {
        if (_disposed || !_shouldBeRunning)
            return;

        // Only the caller that flips the flag from 0 to 1 starts a task; later signals are dropped
        // until the task resets it, so RecoveryAttempts counts started tasks, not signals.
        if (Interlocked.CompareExchange(ref _recoveryRequested, 1, 0) != 0)
            return;

        Interlocked.Increment(ref _recoveryAttempts);
        _recoveryTask = Task.Run(RecoverCaptureAsync);
    }

    private async Task RecoverCaptureAsync()
    {
        try
        {
            await _recoveryLock.WaitAsync(_lifetimeCts.Token).ConfigureAwait(false);
            try
            {
                await Task.Delay(250, _lifetimeCts.Token).ConfigureAwait(false);

                // State is checked again under the lock because Stop or Dispose may have run
                // during the wait.
                lock (_lock)
                {
                    if (_disposed || !_shouldBeRunning)
                        return;

                    DestroyCaptureLocked();
                    CreateCaptureLocked();
                    // Stamped before starting so the new capture gets a full StallTimeout before
                    // the watchdog can flag it.
                    Interlocked.Exchange(
                        ref _lastCallbackTimestamp,
                        System.Diagnostics.Stopwatch.GetTimestamp());
                    _capture!.StartRecording();
                }

                lock (_lock)
                {
                    _lastRecoveryUtc = DateTime.UtcNow;
                    // Clearing the error lets GetStatus report Healthy again.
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
            // Clean cancellation during shutdown.
        }
        catch (Exception ex)
        {
            // If creation failed, _capture stays null after the destroy, so GetStatus reports
            // Failed; the timestamp is not refreshed, so the watchdog requests another recovery
            // once three seconds have passed since the last callback.
            Interlocked.Increment(ref _recoveryFailures);
            lock (_lock)
            {
                if (!_disposed)
                {
                    _lastRecoveryUtc = DateTime.UtcNow;
                    _lastRecoveryError = ex.Message;
                }
            }
        }
        finally
        {
            // Runs after the semaphore is released, so a new request can start only once this
            // attempt has fully finished.
            Interlocked.Exchange(ref _recoveryRequested, 0);
        }
    }

    public AudioEndpointStatus GetStatus()
    {
        lock (_lock)
        {
            // Priority order is Disposed, then Recovering, then Idle. A recovery error makes
            // the endpoint report Failed until a later recovery succeeds and clears it.
            AudioEndpointHealth health =
                _disposed
                    ? AudioEndpointHealth.Disposed
                    : Volatile.Read(ref _recoveryRequested) != 0
                        ? AudioEndpointHealth.Recovering
                        : !_shouldBeRunning
                            ? AudioEndpointHealth.Idle
                            : _capture == null || _lastRecoveryError != null
                                ? AudioEndpointHealth.Failed
                                : AudioEndpointHealth.Healthy;

            long lastCallbackTimestamp = Interlocked.Read(ref _lastCallbackTimestamp);
            // Null after Stop or Dispose zeroed the timestamp; otherwise the time since the last
            // callback, Start or recovery.
            TimeSpan? silence = lastCallbackTimestamp == 0
                ? null
                : System.Diagnostics.Stopwatch.GetElapsedTime(lastCallbackTimestamp);

            return new AudioEndpointStatus(
                Name: "Capture",
                Health: health,
                RecoveryAttempts: Interlocked.Read(ref _recoveryAttempts),
                RecoverySuccesses: Interlocked.Read(ref _recoverySuccesses),
                RecoveryFailures: Interlocked.Read(ref _recoveryFailures),
                LastRecoveryUtc: _lastRecoveryUtc,
                LastError: _lastRecoveryError,
                NativeSampleRate: _nativeSampleRate,
                TargetSampleRate: _targetSampleRate,
                Channels: _channels,
                Resampling: _nativeSampleRate != 0 && _nativeSampleRate != _targetSampleRate,
                TimeSinceActivity: silence,
                RmsDbfs: BitConverter.Int64BitsToDouble(Interlocked.Read(ref _rmsDbfsBits)),
                PeakDbfs: BitConverter.Int64BitsToDouble(Interlocked.Read(ref _peakDbfsBits)));
        }
    }

    /// <summary>
    /// Polls every 500 ms until Dispose cancels the lifetime token; while stopped it keeps looping
    /// but skips the stall check.
    /// </summary>
    private async Task WatchForStallsAsync()
    {
        CancellationToken token = _lifetimeCts.Token;

        try
        {
            while (true)
            {
                await Task.Delay(500, token).ConfigureAwait(false);

                if (!_shouldBeRunning || _disposed)
                    continue;

                long lastTimestamp = Interlocked.Read(ref _lastCallbackTimestamp);
                if (lastTimestamp != 0 &&
                    System.Diagnostics.Stopwatch.GetElapsedTime(lastTimestamp) >= StallTimeout)
                {
                    RequestRecovery();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Clean cancellation during shutdown.
        }
    }

    /// <summary>
    /// Copies only the first count entries, since the source may be a longer pooled array.
    /// </summary>
    private float[] ExtractMonoSamples(float[] source, int count)
    {
        float[] samples = new float[count];
        Array.Copy(source, samples, count);
        return samples;
    }

    /// <summary>
    /// Averages interleaved PCM frames into one float per frame in roughly -1 to 1; totalSamples
    /// counts frames, e.g. 3840 bytes of 16-bit stereo give 960.
    /// </summary>
    private float[] ConvertPcmToMonoFloat(byte[] buffer, int bytes, int bitsPerSample, int channels)
    {
        int bytesPerSample = bitsPerSample / 8;
        int totalSamples = bytes / (bytesPerSample * channels);
        float[] mono = new float[totalSamples];

        for (int i = 0, offset = 0; i < totalSamples; i++)
        {
            float sum = 0f;

            for (int ch = 0; ch < channels; ch++)
            {
                float sample;

                if (bitsPerSample == 16)
                {
                    sample = BitConverter.ToInt16(buffer, offset) / 32768f;
                }
                else if (bitsPerSample == 24)
                {
                    // Places the three little-endian bytes in the top 24 bits so the sign lands in
                    // bit 31, then scales by 2^31; e.g. bytes 00 00 80 give int.MinValue, which is
                    // -1.0.
                    int value = (buffer[offset + 2] << 24)
                              | (buffer[offset + 1] << 16)
                              | (buffer[offset] << 8);
                    sample = value / 2147483648f;
                }
                else if (bitsPerSample == 8)
                {
                    // 8-bit PCM is unsigned with 128 as zero: 0 maps to -1, 128 to 0 and 255 to
                    // about 0.992.
                    sample = (buffer[offset] - 128) / 128f;
                }
                else if (bitsPerSample == 32)
                {
                    sample = BitConverter.ToInt32(buffer, offset) / 2147483648f;
                }
                else
                {
                    return Array.Empty<float>();
                }

                sum += sample;
                offset += bytesPerSample;
            }

            mono[i] = sum / channels;
        }

        return mono;
    }

    /// <summary>
    /// Averages each interleaved frame; integer division ignores a trailing partial frame.
    /// </summary>
    private float[] ConvertToMono(float[] multichannel, int channels, int totalSamples)
    {
        int monoCount = totalSamples / channels;
        float[] mono = new float[monoCount];

        for (int sampleIndex = 0; sampleIndex < monoCount; sampleIndex++)
        {
            float sum = 0.0f;

            for (int channel = 0; channel < channels; channel++)
            {
                sum += multichannel[sampleIndex * channels + channel];
            }

            mono[sampleIndex] = sum / channels;
        }

        return mono;
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WasapiAudioCapture));

            // Calling Start while already running does nothing.
            if (_shouldBeRunning)
                return;

            // Only Dispose and recovery clear _capture, so this rebuilds it when a failed recovery
            // left it null.
            if (_capture == null)
                CreateCaptureLocked();

            _shouldBeRunning = true;
            // Stamped before StartRecording so the watchdog also flags a device that never
            // delivers a callback.
            Interlocked.Exchange(ref _lastCallbackTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());

            try
            {
                _capture!.StartRecording();
            }
            catch
            {
                // Rolled back so a failed start leaves the object stopped.
                _shouldBeRunning = false;
                throw;
            }

            // The watchdog is started once and then runs until Dispose.
            _watchdogTask ??= Task.Run(WatchForStallsAsync);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            // Cleared before StopRecording so the resulting RecordingStopped is not treated as a
            // failure; the zero timestamp pauses the watchdog, and the capture is kept for a later
            // Start.
            _shouldBeRunning = false;
            Interlocked.Exchange(ref _lastCallbackTimestamp, 0);
            try
            {
                _capture?.StopRecording();
            }
            catch (Exception)
            {
                // Ignore stop errors during shutdown
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;

            _disposed = true;
            _shouldBeRunning = false;
            // Cancelling ends the watchdog and any recovery still waiting on the semaphore or
            // delay; a recovery that takes _lock afterwards sees _disposed and returns.
            _lifetimeCts.Cancel();
            Interlocked.Exchange(ref _lastCallbackTimestamp, 0);
            DestroyCaptureLocked();
        }
    }
}
