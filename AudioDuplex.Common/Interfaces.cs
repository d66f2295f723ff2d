using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AudioDuplex.Common;

/// <summary>
/// Specifies the application role in the peer-to-peer audio application.
/// Both Server and Client roles are functionally identical - they both
/// send and receive audio simultaneously for duplex communication.
/// </summary>
public enum AppRole
{
    /// <summary>
    /// Server role - can send and receive audio symmetrically with Client peer.
    /// </summary>
    Server,

    /// <summary>
    /// Client role - can send and receive audio symmetrically with Server peer.
    /// </summary>
    Client
}

/// <summary>
/// Identifies the audio stream type in the two-way communication protocol.
/// Each peer can both send and receive audio frames using these stream IDs.
/// The protocol supports symmetric audio transmission where Server and Client
/// can both send and receive audio simultaneously for true duplex communication.
/// </summary>
public enum AudioStreamId : byte
{
    /// <summary>
    /// Audio stream from Server to Client.
    /// </summary>
    ServerToClient = 0x01,

    /// <summary>
    /// Audio stream from Client to Server.
    /// </summary>
    ClientToServer = 0x02,

    /// <summary>
    /// Control stream for session management and status updates.
    /// </summary>
    Control = 0x10
}

/// <summary>
/// Represents information about an audio input or output device.
/// </summary>
public sealed class AudioDeviceInfo
{
    /// <summary>
    /// Gets the unique identifier for the device.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the display name for the device.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AudioDeviceInfo"/> class.
    /// </summary>
    /// <param name="id">Unique identifier for the device.</param>
    /// <param name="name">Display name for the device.</param>
    public AudioDeviceInfo(string id, string name)
    {
        // Both values are stored as given without validation; ToString returns Name for UI
        // display.
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Returns the display name of the device for UI purposes.
    /// </summary>
    /// <returns>The device name.</returns>
    public override string ToString()
    {
        return Name;
    }
}

/// <summary>
/// Health state for the native/shared audio bridge.
/// </summary>
public enum AudioEndpointHealth
{
    /// <summary>Bridge is stopped or has not been started.</summary>
    Idle,

    /// <summary>Bridge is running and callbacks are flowing normally.</summary>
    Healthy,

    /// <summary>Bridge is attempting to recreate or restart a failed endpoint.</summary>
    Recovering,

    /// <summary>Bridge has exhausted its automatic recovery attempts.</summary>
    Failed,

    /// <summary>Bridge has been disposed.</summary>
    Disposed
}

/// <summary>
/// Immutable runtime status snapshot for the native/shared audio bridge.
/// This is intended for GUI observability and diagnostics.
/// </summary>
public readonly record struct AudioEndpointStatus(
    string Name,
    AudioEndpointHealth Health,
    long RecoveryAttempts,
    long RecoverySuccesses,
    long RecoveryFailures,
    DateTime? LastRecoveryUtc,
    string LastError,
    int NativeSampleRate,
    int TargetSampleRate,
    int Channels,
    bool Resampling,
    TimeSpan? TimeSinceActivity,
    double RmsDbfs,
    double PeakDbfs);

/// <summary>
/// Represents network connection metrics and statistics.
/// Tracks data transfer, frame counts, timing, and error statistics for session monitoring.
/// </summary>
public sealed class ConnectionMetrics
{
    private long _bytesSent;
    private long _bytesReceived;
    private long _framesSent;
    private long _framesReceived;
    private long _sendErrors;
    private long _receiveErrors;

    private DateTime _connectionStartTime;
    private DateTime? _lastDataReceivedTime;
    private DateTime? _lastDataSentTime;

    private long _totalLatencyMs;
    private readonly object _latencyLock = new();
    private readonly Queue<long> _latencySamples = new(100);

    private readonly object _rateLock = new();

    // Timestamp of the last rate calculation = start of the current window
    private long _lastRateTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    private long _lastRateBytesSent;
    private long _lastRateBytesReceived;
    private long _lastRateFramesSent;
    private long _lastRateFramesReceived;

    // Last computed rates (what UI reads)
    private double _currentSendBitrate;
    private double _currentReceiveBitrate;
    private double _currentSendFrameRate;
    private double _currentReceiveFrameRate;

    // Packet arrival statistics.
    // Stopwatch timestamp of the last received audio frame.
    private long _lastFrameReceivedTimestamp;
    private double _averageReceiveIntervalMs;
    private double _maximumReceiveGapMs;
    private readonly object _arrivalLock = new();

    // Sliding error-rate windows. Timestamps are pruned to the observation duration.
    private readonly Queue<DateTime> _sendErrorTimes = new();
    private readonly Queue<DateTime> _receiveErrorTimes = new();
    private readonly TimeSpan _errorWindowDuration = TimeSpan.FromMinutes(1);
    private readonly object _errorWindowLock = new();

    private readonly object _timingLock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionMetrics"/> class.
    /// </summary>
    public ConnectionMetrics()
    {
        // Uptime is measured on UtcNow, so a system clock change can shift it; Reset restarts it.
        _connectionStartTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets the total number of bytes sent.
    /// </summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);

    /// <summary>
    /// Gets the total number of bytes received.
    /// </summary>
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    /// <summary>
    /// Gets the total number of audio frames sent.
    /// </summary>
    public long FramesSent => Interlocked.Read(ref _framesSent);

    /// <summary>
    /// Gets the total number of audio frames received.
    /// </summary>
    public long FramesReceived => Interlocked.Read(ref _framesReceived);

    /// <summary>
    /// Gets the total number of send errors.
    /// </summary>
    public long SendErrors => Interlocked.Read(ref _sendErrors);

    /// <summary>
    /// Gets the total number of receive errors.
    /// </summary>
    public long ReceiveErrors => Interlocked.Read(ref _receiveErrors);

    /// <summary>
    /// Records bytes sent and the time of the last transmission.
    /// </summary>
    /// <param name="bytes">Number of bytes sent.</param>
    public void RecordBytesSent(long bytes)
    {
        // The byte total is atomic without the lock; the lock only guards the nullable timestamp,
        // which cannot be read or written atomically.
        Interlocked.Add(ref _bytesSent, bytes);
        lock (_timingLock)
        {
            _lastDataSentTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Records bytes received and the time of the last reception.
    /// </summary>
    /// <param name="bytes">Number of bytes received.</param>
    public void RecordBytesReceived(long bytes)
    {
        Interlocked.Add(ref _bytesReceived, bytes);
        lock (_timingLock)
        {
            _lastDataReceivedTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Records a frame sent.
    /// </summary>
    public void RecordFrameSent()
    {
        Interlocked.Increment(ref _framesSent);
    }

    /// <summary>
    /// Records a frame received.
    /// Also derives the average inter-arrival interval and maximum receive gap
    /// from successive frame arrival timestamps.
    /// </summary>
    public void RecordFrameReceived()
    {
        Interlocked.Increment(ref _framesReceived);
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_arrivalLock)
        {
            // A zero timestamp marks "no frame yet", so the first frame after construction or
            // Reset only sets the baseline and produces no interval.
            if (_lastFrameReceivedTimestamp != 0)
            {
                // The gap is measured on the monotonic Stopwatch clock, so wall-clock adjustments
                // cannot produce negative or inflated intervals.
                var intervalMs = System.Diagnostics.Stopwatch.GetElapsedTime(_lastFrameReceivedTimestamp, now).TotalMilliseconds;
                // Exponential moving average weighting each new interval at 10%; the first
                // measured interval seeds it directly. Example: average 20 ms and a new 40 ms gap
                // gives 18 + 4 = 22 ms.
                _averageReceiveIntervalMs = _averageReceiveIntervalMs == 0
                    ? intervalMs
                    : (_averageReceiveIntervalMs * 0.9) + (intervalMs * 0.1);
                // Maximum is kept for the whole connection and only cleared by Reset, so a single
                // stall stays visible after arrivals recover.
                _maximumReceiveGapMs = Math.Max(_maximumReceiveGapMs, intervalMs);
            }
            _lastFrameReceivedTimestamp = now;
        }
    }

    /// <summary>
    /// Records a send error and tracks it in the rolling 1-minute window.
    /// </summary>
    public void RecordSendError()
    {
        // The lifetime total and the one-minute window are kept separately; Reset clears both,
        // while the window also drops entries as they age.
        Interlocked.Increment(ref _sendErrors);

        // Add timestamp under lock and prune
        lock (_errorWindowLock)
        {
            _sendErrorTimes.Enqueue(DateTime.UtcNow);
            PruneQueue(_sendErrorTimes);
        }
    }

    /// <summary>
    /// Records a receive error and tracks it in the rolling 1-minute window.
    /// </summary>
    public void RecordReceiveError()
    {
        Interlocked.Increment(ref _receiveErrors);

        lock (_errorWindowLock)
        {
            _receiveErrorTimes.Enqueue(DateTime.UtcNow);
            PruneQueue(_receiveErrorTimes);
        }
    }

    /// <summary>
    /// Removes expired timestamps from a queue, keeping only errors within the
    /// sliding window. Must hold _errorWindowLock when calling.
    /// </summary>
    private void PruneQueue(Queue<DateTime> q)
    {
        // An entry exactly one minute old equals the cutoff and is still counted.
        DateTime cutoff = DateTime.UtcNow - _errorWindowDuration;
        // Timestamps are enqueued in arrival order, so once the head is inside the window every
        // later entry is too and pruning can stop.
        while (q.Count > 0 && q.Peek() < cutoff)
        {
            q.Dequeue();
        }
    }

    /// <summary>
    /// Gets the number of errors (send + receive) in the last minute.
    /// Tracks actual events over a 60-second sliding window, preventing
    /// misleading accumulating counts that eventually max out the scale.
    /// </summary>
    public int ErrorsInLastMinute
    {
        get
        {
            lock (_errorWindowLock)
            {
                // Both queues are pruned at read time, since without new errors nothing else would
                // ever expire old entries.
                PruneQueue(_sendErrorTimes);
                PruneQueue(_receiveErrorTimes);
                return _sendErrorTimes.Count + _receiveErrorTimes.Count;
            }
        }
    }

    /// <summary>
    /// Gets the number of send errors in the last minute.
    /// </summary>
    public int SendErrorsInLastMinute
    {
        get
        {
            lock (_errorWindowLock)
            {
                PruneQueue(_sendErrorTimes);
                return _sendErrorTimes.Count;
            }
        }
    }

    /// <summary>
    /// Gets the number of receive errors in the last minute.
    /// </summary>
    public int ReceiveErrorsInLastMinute
    {
        get
        {
            lock (_errorWindowLock)
            {
                PruneQueue(_receiveErrorTimes);
                return _receiveErrorTimes.Count;
            }
        }
    }

    /// <summary>
    /// Gets the connection uptime duration.
    /// </summary>
    public TimeSpan ConnectionUptime
    {
        get
        {
            lock (_timingLock)
            {
                return DateTime.UtcNow - _connectionStartTime;
            }
        }
    }

    /// <summary>
    /// Gets the timestamp of the last data reception.
    /// </summary>
    public DateTime? LastDataReceivedTime
    {
        get
        {
            lock (_timingLock)
            {
                return _lastDataReceivedTime;
            }
        }
    }

    /// <summary>
    /// Gets the timestamp of the last data transmission.
    /// </summary>
    public DateTime? LastDataSentTime
    {
        get
        {
            lock (_timingLock)
            {
                return _lastDataSentTime;
            }
        }
    }

    /// <summary>
    /// Gets the time elapsed since last data reception.
    /// </summary>
    public TimeSpan? TimeSinceLastReceive
    {
        get
        {
            lock (_timingLock)
            {
                return _lastDataReceivedTime.HasValue ? DateTime.UtcNow - _lastDataReceivedTime.Value : null;
            }
        }
    }

    /// <summary>
    /// Gets the time elapsed since last data transmission.
    /// </summary>
    public TimeSpan? TimeSinceLastSend
    {
        get
        {
            lock (_timingLock)
            {
                return _lastDataSentTime.HasValue ? DateTime.UtcNow - _lastDataSentTime.Value : null;
            }
        }
    }

    /// <summary>
    /// Records a latency measurement.
    /// Automatically maintains rolling averages.
    /// </summary>
    /// <param name="latencyMs">Latency in milliseconds to record.</param>
    public void RecordLatency(long latencyMs)
    {
        lock (_latencyLock)
        {
            _latencySamples.Enqueue(latencyMs);
            // Running sum of sample values, in milliseconds, kept in step with the queue contents.
            _totalLatencyMs += latencyMs;

            // Keep rolling window of samples
            if (_latencySamples.Count > 100)
            {
                var removed = _latencySamples.Dequeue();
                _totalLatencyMs -= removed;
            }
        }
    }

    /// <summary>
    /// Gets the average latency over recent latency samples.
    /// </summary>
    public TimeSpan AverageLatency
    {
        get
        {
            lock (_latencyLock)
            {
                if (_latencySamples.Count == 0)
                    return TimeSpan.Zero;

                // Integer division truncates to whole milliseconds. Example: samples 10, 11 and 11
                // give 32 / 3 = 10 ms.
                return TimeSpan.FromMilliseconds(_totalLatencyMs / _latencySamples.Count);
            }
        }
    }

    /// <summary>
    /// Gets the minimum latency among recent latency samples.
    /// </summary>
    public TimeSpan? MinLatency
    {
        get
        {
            lock (_latencyLock)
            {
                // Min and Max scan the at most 100 queued samples while the latency lock is held.
                return _latencySamples.Count > 0 ? TimeSpan.FromMilliseconds(_latencySamples.Min()) : null;
            }
        }
    }

    /// <summary>
    /// Gets the maximum latency among recent latency samples.
    /// </summary>
    public TimeSpan? MaxLatency
    {
        get
        {
            lock (_latencyLock)
            {
                return _latencySamples.Count > 0 ? TimeSpan.FromMilliseconds(_latencySamples.Max()) : null;
            }
        }
    }

    /// <summary>
    /// Rate getters call this lazily, so rates only refresh when read; reading one property can
    /// shift the window the others report.
    /// </summary>
    private void UpdateCurrentRates()
    {
        lock (_rateLock)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();

            // Rates are computed over the time since the previous successful update, so the window
            // length depends on how often the UI reads the rate properties.
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_lastRateTimestamp, now).TotalSeconds;
            // Reads under 0.25 s apart return the previous rates and leave the baseline untouched,
            // so the next update covers the full accumulated interval.
            if (elapsed < 0.25)
                return; // avoid noisy tiny intervals

            // Counters are snapshotted once so the rate and the new baseline use the same values
            // even while other threads keep incrementing.
            long bytesSent = BytesSent;
            long bytesReceived = BytesReceived;
            long framesSent = FramesSent;
            long framesReceived = FramesReceived;

            // Bytes are converted to bits. Example: 16,000 bytes over 0.5 s gives 16,000 * 8 / 0.5
            // = 256,000 bit/s.
            _currentSendBitrate = ((bytesSent - _lastRateBytesSent) * 8.0) / elapsed;
            _currentReceiveBitrate = ((bytesReceived - _lastRateBytesReceived) * 8.0) / elapsed;
            _currentSendFrameRate = (framesSent - _lastRateFramesSent) / elapsed;
            _currentReceiveFrameRate = (framesReceived - _lastRateFramesReceived) / elapsed;

            _lastRateBytesSent = bytesSent;
            _lastRateBytesReceived = bytesReceived;
            _lastRateFramesSent = framesSent;
            _lastRateFramesReceived = framesReceived;
            // The baseline timestamp moves only after a successful update, keeping each window
            // contiguous with the last.
            _lastRateTimestamp = now;
        }
    }

    /// <summary>
    /// Gets the current send bitrate in bits per second, updated over a sliding window.
    /// </summary>
    public double CurrentSendBitrate
    {
        get
        {
            UpdateCurrentRates();
            return _currentSendBitrate;
        }
    }

    /// <summary>
    /// Gets the current receive bitrate in bits per second, updated over a sliding window.
    /// </summary>
    public double CurrentReceiveBitrate
    {
        get
        {
            UpdateCurrentRates();
            return _currentReceiveBitrate;
        }
    }

    /// <summary>
    /// Gets the current send frame rate in frames per second, updated over a sliding window.
    /// </summary>
    public double CurrentSendFrameRate
    {
        get
        {
            UpdateCurrentRates();
            return _currentSendFrameRate;
        }
    }

    /// <summary>
    /// Gets the current receive frame rate in frames per second, updated over a sliding window.
    /// </summary>
    public double CurrentReceiveFrameRate
    {
        get
        {
            UpdateCurrentRates();
            return _currentReceiveFrameRate;
        }
    }

    /// <summary>
    /// Average interval between consecutive audio frames in milliseconds.
    /// </summary>
    public double AverageReceiveIntervalMs { get { lock (_arrivalLock) return _averageReceiveIntervalMs; } }

    /// <summary>
    /// Maximum interval between consecutive audio frames in milliseconds.
    /// </summary>
    public double MaximumReceiveGapMs { get { lock (_arrivalLock) return _maximumReceiveGapMs; } }

    /// <summary>
    /// Calculates current send bitrate in bits per second (cumulative since connection start).
    /// </summary>
    public double SendBitrate
    {
        get
        {
            var uptime = ConnectionUptime.TotalSeconds;
            // Averaged over the whole uptime since construction or the last Reset, so it reacts
            // slowly compared with CurrentSendBitrate.
            return uptime > 0 ? (BytesSent * 8.0) / uptime : 0.0;
        }
    }

    /// <summary>
    /// Calculates current receive bitrate in bits per second (cumulative since connection start).
    /// </summary>
    public double ReceiveBitrate
    {
        get
        {
            var uptime = ConnectionUptime.TotalSeconds;
            return uptime > 0 ? (BytesReceived * 8.0) / uptime : 0.0;
        }
    }

    /// <summary>
    /// Gets error rate as a fraction of frames sent.
    /// </summary>
    public double SendErrorRate
    {
        get
        {
            var frames = FramesSent;
            // Errors are divided by frames, not by attempts, so the value can exceed 1 when errors
            // outnumber successful frames.
            return frames > 0 ? (double)SendErrors / frames : 0.0;
        }
    }

    /// <summary>
    /// Gets error rate as a fraction of frames received.
    /// </summary>
    public double ReceiveErrorRate
    {
        get
        {
            var frames = FramesReceived;
            return frames > 0 ? (double)ReceiveErrors / frames : 0.0;
        }
    }

    /// <summary>
    /// Resets all metrics to initial state.
    /// </summary>
    public void Reset()
    {
        // Each group is reset under its own lock, so a concurrent reader may briefly see cleared
        // counters next to timing or rate state not yet reset.
        Interlocked.Exchange(ref _bytesSent, 0);
        Interlocked.Exchange(ref _bytesReceived, 0);
        Interlocked.Exchange(ref _framesSent, 0);
        Interlocked.Exchange(ref _framesReceived, 0);
        Interlocked.Exchange(ref _sendErrors, 0);
        Interlocked.Exchange(ref _receiveErrors, 0);

        lock (_timingLock)
        {
            _connectionStartTime = DateTime.UtcNow;
            _lastDataReceivedTime = null;
            _lastDataSentTime = null;
        }

        lock (_latencyLock)
        {
            _latencySamples.Clear();
            _totalLatencyMs = 0;
        }

        lock (_errorWindowLock)
        {
            _sendErrorTimes.Clear();
            _receiveErrorTimes.Clear();
        }

        lock (_rateLock)
        {
            // The rate baseline is moved to zeroed counters here, so the next rate update does not
            // see a negative delta from the cleared totals.
            _lastRateTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            _lastRateBytesSent = 0;
            _lastRateBytesReceived = 0;
            _lastRateFramesSent = 0;
            _lastRateFramesReceived = 0;
            _currentSendBitrate = 0.0;
            _currentReceiveBitrate = 0.0;
            _currentSendFrameRate = 0.0;
            _currentReceiveFrameRate = 0.0;
        }

        lock (_arrivalLock)
        {
            // Zeroing the timestamp restores the "no frame yet" state, so the next frame sets a
            // fresh baseline instead of measuring a gap across the reset.
            _lastFrameReceivedTimestamp = 0;
            _averageReceiveIntervalMs = 0;
            _maximumReceiveGapMs = 0;
        }
    }

    /// <summary>
    /// Returns a string representation of the current metrics.
    /// </summary>
    /// <returns>A formatted string containing key metrics.</returns>
    public override string ToString()
    {
        // Each property is read separately, so the values in the string are not one consistent
        // snapshot.
        return $"Uptime: {ConnectionUptime:hh\\:mm\\:ss}, " +
               $"Sent: {FramesSent} frames ({BytesSent:N0} bytes, {SendBitrate / 1000.0:F1} kbps), " +
               $"Recv: {FramesReceived} frames ({BytesReceived:N0} bytes, {ReceiveBitrate / 1000.0:F1} kbps), " +
               $"Latency: {AverageLatency.TotalMilliseconds:F1}ms, " +
               $"Errors: {SendErrors}/{ReceiveErrors}";
    }
}

/// <summary>
/// Represents audio encoding capability.
/// Implementations should handle PCM to encoded audio conversion.
/// </summary>
public interface IAudioEncoder
{
    /// <summary>
    /// Encodes PCM audio samples to encoded format.
    /// </summary>
    /// <param name="pcm">PCM audio samples as float array.</param>
    /// <returns>Encoded audio data as byte array.</returns>
    byte[] Encode(float[] pcm);

    /// <summary>
    /// Encodes PCM audio samples to encoded format.
    /// </summary>
    /// <param name="pcm">PCM audio samples as float array.</param>
    /// <param name="length">The maximum number of samples from the buffer to encode.</param>
    byte[] Encode(float[] pcm, int length);
}

/// <summary>
/// Represents audio decoding capability.
/// Implementations should handle encoded audio to PCM conversion.
/// </summary>
public interface IAudioDecoder
{
    /// <summary>
    /// Decodes encoded audio data to PCM samples.
    /// </summary>
    /// <param name="data">Encoded audio data as byte array.</param>
    /// <returns>PCM audio samples as float array.</returns>
    float[] Decode(byte[] data);

    /// <summary>
    /// Performs packet loss concealment to reconstruct audio for a lost packet.
    /// </summary>
    /// <returns>PCM audio samples reconstructed by error concealment.</returns>
    float[] DecodePLC();

    /// <summary>
    /// Resets decoder state.
    /// </summary>
    void Reset();
}

/// <summary>
/// Represents audio playback capability.
/// Implementations should handle immediate audio output.
/// </summary>
public interface IAudioPlayback : IDisposable
{
    /// <summary>
    /// Plays PCM audio samples immediately.
    /// </summary>
    /// <param name="samples">PCM audio samples as float array.</param>
    void Play(float[] samples);
}

/// <summary>
/// Represents audio capture capability.
/// Implementations should handle microphone input and provide PCM samples.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>
    /// Event raised when PCM samples are available for processing.
    /// </summary>
    event Action<float[]> SamplesAvailable;

    /// <summary>
    /// Starts audio capture from the microphone.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops audio capture and releases microphone resources.
    /// </summary>
    void Stop();
}

/// <summary>
/// Represents audio transport capability.
/// Implementations should handle network data exchange with streaming IDs.
/// </summary>
public interface IAudioTransport : IDisposable
{
    /// <summary>
    /// Event raised when data is received from the network.
    /// Provides the stream ID and received byte data.
    /// </summary>
    event Action<AudioStreamId, byte[]> DataReceived;

    /// <summary>
    /// Starts the transport operation.
    /// </summary>
    /// <param name="ct">Cancellation token to stop the operation.</param>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Sends data to the network with the specified stream ID.
    /// </summary>
    /// <param name="streamId">The stream ID for the data.</param>
    /// <param name="payload">The byte data to send.</param>
    /// <param name="ct">Cancellation token for the send operation.</param>
    Task SendAsync(AudioStreamId streamId, byte[] payload, CancellationToken ct);

    /// <summary>
    /// Stops the transport operation and releases resources.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Gets the connection metrics for monitoring and statistics.
    /// </summary>
    /// <returns>Current connection metrics.</returns>
    ConnectionMetrics GetMetrics();
}

/// <summary>
/// Represents audio device management capability.
/// Implementations should provide device enumeration.
/// </summary>
public interface IAudioDeviceProvider
{
    /// <summary>
    /// Gets a list of available input (microphone) devices.
    /// </summary>
    /// <returns>Collection of input device information.</returns>
    IReadOnlyList<AudioDeviceInfo> GetInputDevices();

    /// <summary>
    /// Gets a list of available output (speaker) devices.
    /// </summary>
    /// <returns>Collection of output device information.</returns>
    IReadOnlyList<AudioDeviceInfo> GetOutputDevices();
}

/// <summary>
/// Represents session management capability.
/// Implementations should coordinate capture, encoding, network transmission, decoding, and playback.
/// Enables symmetric duplex communication where both peers can simultaneously
/// send and receive audio streams for true two-way communication.
/// </summary>
public interface IAudioSession : IDisposable
{
    /// <summary>
    /// Starts the two-way audio session, enabling bidirectional communication.
    /// Both peers can simultaneously send and receive audio streams symmetrically.
    /// </summary>
    /// <param name="ct">Cancellation token to stop the session.</param>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Stops the audio session and releases all resources.
    /// </summary>
    Task StopAsync();
}
