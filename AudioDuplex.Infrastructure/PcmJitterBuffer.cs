using System.Collections.Concurrent;
using System.Diagnostics;

namespace AudioDuplex.Infrastructure
{
    /// <summary>
    /// Jitter buffer optimized for PCM audio frames
    /// Smooths network jitter by buffering decoded PCM samples
    /// Features adaptive buffer management and high-precision playback timing
    /// </summary>
    public sealed class PcmJitterBuffer : IDisposable
    {
        private readonly int _frameMs;
        private readonly int _maxFrames;
        private readonly int _frameSize;
        private readonly int _targetFrames;
        private readonly int _minFramesBeforeStart;
        private int _currentMinFrames;
        private volatile int _effectiveMaxFrames;
        private readonly ConcurrentQueue<float[]> _queue = new();
        private readonly object _lock = new();
        private bool _disposed;
        private HighPrecisionTimer? _timer;

        // Statistics
        private long _framesEnqueued;
        private long _framesDequeued;
        private long _framesDropped;
        private long _underruns;
        private long _consecutiveUnderruns;
        private volatile int _startedInt;
        private int _resetting;

        // Jitter tracking (atomic for thread-safety)
        private readonly Stopwatch _enqueueWatch = new();
        private long _lastEnqueueTime;
        private long _totalEnqueueInterval;
        private long _enqueueCount;
        private long _worstJitterMs;
        private long _worstBurstFrames;
        private long _currentBurstFrames;

        private bool _started
        {
            get => _startedInt == 1;
            set => Interlocked.Exchange(ref _startedInt, value ? 1 : 0);
        }

        /// <summary>
        /// Number of consecutive underruns before triggering a decoder reset.
        /// Default 10.
        /// </summary>
        public int ConsecutiveUnderrunsResetThreshold { get; init; } = 10;

        /// <summary>
        /// Event raised when a frame is dropped due to buffer overflow
        /// </summary>
        public event Action? FrameDropped;

        /// <summary>
        /// Event raised to request decoder reset after consecutive underruns
        /// </summary>
        public event Action? ResetDecoder;

        /// <summary>
        /// Event raised when a frame is ready for playback (from timer callback)
        /// </summary>
        public event Action<float[]>? FrameReady;

        /// <summary>
        /// Initialize a new PCM jitter buffer
        /// </summary>
        /// <param name="frameMs">Frame duration in milliseconds (e.g., 20ms)</param>
        /// <param name="maxFrames">Maximum buffer capacity (e.g., 18 frames = 360ms)</param>
        /// <param name="frameSize">Samples per frame (e.g., 960 samples)</param>
        /// <param name="targetFrames">Target buffer level (defaults to min(maxFrames, max(4, maxFrames*2/5)))</param>
        public PcmJitterBuffer(
            int frameMs = 20,
            int maxFrames = 18,
            int frameSize = 960,
            int? targetFrames = null)
        {
            if (frameMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(frameMs), "Frame duration must be positive");
            if (maxFrames <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxFrames), "Max frames must be positive");

            if (frameSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(frameSize), "Frame size must be positive");

            _frameMs = frameMs;
            _maxFrames = maxFrames;
            _frameSize = frameSize;
            _targetFrames = targetFrames ?? Math.Min(maxFrames, Math.Max(4, (maxFrames * 2) / 5));
            // This also rejects an explicit targetFrames above maxFrames. The default formula
            // gives 7 for 18 frames (36/5) and 4 for 5 frames. It never exceeds maxFrames because
            // of the Min.
            if (_targetFrames < 1 || _targetFrames > maxFrames)
                throw new ArgumentOutOfRangeException(nameof(targetFrames),
                    $"Target frames must be between 1 and maxFrames ({maxFrames})");

            _minFramesBeforeStart = _targetFrames;
            _currentMinFrames = _targetFrames;
            // Until startup fills to _currentMinFrames, capacity is held at that level. Overflow
            // therefore drops newer frames rather than letting the queue grow past the start level
            // before playback begins.
            _effectiveMaxFrames = _currentMinFrames; // prevent overflow until startup is armed
            _enqueueWatch.Start(); // Start the clock for timestamps
        }

        /// <summary>
        /// Start the buffer with background timer for frame pacing
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(PcmJitterBuffer));

                // A second Start is ignored while the timer exists. After Stop clears the timer,
                // Start creates a new one.
                if (_timer != null)
                    return; // Already started

                // Create HighPrecisionTimer for smooth playback
                _timer = new HighPrecisionTimer(_frameMs, Dequeue);
                _timer.Start();
            }
        }

        /// <summary>
        /// Stop the buffer and release timer resources
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                _timer?.Stop();
                _timer?.Dispose();
                _timer = null;

                _started = false;
                // Buffered frames are kept, but the next start must refill to _currentMinFrames
                // before the capacity widens again.
                _effectiveMaxFrames = _currentMinFrames; // re-arm guard for next startup
            }
        }

        /// <summary>
        /// Enqueue a PCM frame
        /// </summary>
        /// <param name="frame">PCM float32 frame (ownership transferred - do not modify after call)</param>
        public void Enqueue(float[] frame)
        {
            // Once disposed, frames are silently ignored rather than throwing. A null frame still
            // throws only while not disposed.
            if (_disposed)
                return;

            if (frame == null)
                throw new ArgumentNullException(nameof(frame));

            if (frame.Length == 0)
                return;

            // Update jitter statistics
            long now = _enqueueWatch.ElapsedMilliseconds;
            // A stored time of 0 means no frame has arrived yet, so the first frame only records a
            // timestamp. A second frame landing within 0 ms of the stopwatch start would also look
            // like a first frame.
            if (_lastEnqueueTime > 0)
            {
                long interval = now - _lastEnqueueTime;
                _totalEnqueueInterval += interval;
                _enqueueCount++;

                // Track worst-case jitter (atomic update) — must come BEFORE burst tracking
                // so _currentBurstFrames reflects classification of the CURRENT interval
                long oldWorst;
                // This is a lock-free maximum. It retries only while this interval is still larger
                // than the stored worst and another writer changed the value in between.
                do { oldWorst = _worstJitterMs; }
                while (interval > oldWorst && Interlocked.CompareExchange(ref _worstJitterMs, interval, oldWorst) != oldWorst);

                // Track burst: frames arriving with a gap of at most 1ms
                if (interval <= 1) // At most 1ms = burst
                {
                    _currentBurstFrames++;
                    // Update worst burst
                    long oldBurst;
                    do { oldBurst = _worstBurstFrames; }
                    while (_currentBurstFrames > oldBurst && Interlocked.CompareExchange(ref _worstBurstFrames, _currentBurstFrames, oldBurst) != oldBurst);
                }
                else
                {
                    _currentBurstFrames = 1; // Reset burst counter correctly
                }

                // Log significant jitter
                if (interval > _frameMs * 1.5 && _enqueueCount % 50 == 0)
                {
                    double avgInterval = (double)_totalEnqueueInterval / _enqueueCount;
                    Debug.WriteLine($"[JitterBuffer] Jitter detected: {interval}ms (avg: {avgInterval:F1}ms, burst: {_currentBurstFrames} frames)");
                }
            }
            else
            {
                _currentBurstFrames = 1; // First frame
            }
            _lastEnqueueTime = now;

            // Start if enough frames buffered (CAS guards against Enqueue and the
            // timer callback arming the start simultaneously)
            if (_startedInt == 0 && _queue.Count >= _currentMinFrames)
            {
                // Enqueue and the timer callback can both see the threshold reached. Only the
                // thread that flips 0 to 1 widens the capacity to _maxFrames.
                if (Interlocked.CompareExchange(ref _startedInt, 1, 0) == 0)
                    _effectiveMaxFrames = _maxFrames;
            }

            // Check if buffer is full
            // Stop() / Clear() reset _effectiveMaxFrames = _currentMinFrames so this
            // guard is re-armed until buffering starts again.
            if (_queue.Count >= _effectiveMaxFrames)
            {
                Interlocked.Increment(ref _framesDropped);

                Debug.WriteLine($"[JitterBuffer] Dropping frame due to overflow (buffer full: {_queue.Count}/{_maxFrames})");
                if (_effectiveMaxFrames > 0)
                {
                    try { FrameDropped?.Invoke(); }
                    catch (Exception ex) { Debug.WriteLine($"[JitterBuffer] FrameDropped handler error: {ex}"); }
                }
                return;
            }

            _queue.Enqueue(frame);
            Interlocked.Increment(ref _framesEnqueued);
        }

        /// <summary>
        /// Dequeue next frame (called by timer callback)
        /// </summary>
        private void Dequeue()
        {
            if (_disposed)
                return;

            // Wait until we have minimum frames OR bump to _maxFrames is signalled from Enqueue
            if (!_started)
            {
                // The timer path can also arm the start, so playback still begins if frames
                // stopped arriving right after the level was reached.
                if (_queue.Count >= _currentMinFrames)
                {
                    // Timer path won the race — CAS ensures only one thread arms the guard
                    if (Interlocked.CompareExchange(ref _startedInt, 1, 0) == 0)
                        _effectiveMaxFrames = _maxFrames;
                }
                else
                {
                    return; // Still buffering
                }
            }

            // Safe to dequeue: _effectiveMaxFrames stays at _currentMinFrames until
            // _started flips true, so Enqueue cannot overflow before buffer is ready

            var handler = FrameReady;
            // Without a subscriber the tick returns before dequeuing, so the queue is not drained
            // and underruns are not counted.
            if (handler == null)
                return;

            if (_queue.TryDequeue(out var frame))
            {
                Interlocked.Increment(ref _framesDequeued);
                // Any real frame ends a run of underruns, so the reset threshold counts only
                // back-to-back empty ticks.
                Interlocked.Exchange(ref _consecutiveUnderruns, 0); // Reset on success
                try { handler(frame); }
                catch (Exception ex) { Debug.WriteLine($"[JitterBuffer] FrameReady handler error: {ex}"); }

                if (_queue.Count <= 1)
                {
                    if (_framesDequeued % 50 == 0)
                        Debug.WriteLine($"[JitterBuffer] Frame dequeued, remaining: {_queue.Count}, total: {_framesDequeued}");
                }
            }
            else
            {
                // Underrun: no frame available — play silence
                long consecutive = Interlocked.Increment(ref _consecutiveUnderruns);
                Interlocked.Increment(ref _underruns);

                // Consecutive underrun handling — once the threshold is reached,
                // drain the queue and request a decoder reset.
                if (consecutive == 1)
                    Debug.WriteLine("[JitterBuffer] Underrun — buffer empty, inserting silence");

                // The first underrun in a run is never a reset trigger, even when the threshold is
                // 1 or less. At least two silent ticks in a row are needed.
                if (consecutive != 1 && consecutive >= ConsecutiveUnderrunsResetThreshold)
                {
                    // Only one thread performs the reset-and-drop
                    if (Interlocked.CompareExchange(ref _resetting, 1, 0) == 0)
                    {
                        try { ResetDecoder?.Invoke(); }
                        catch (Exception ex) { Debug.WriteLine($"[JitterBuffer] ResetDecoder handler error: {ex}"); }

                        lock (_lock)
                        {
                            // Push _currentMinFrames higher to absorb the observed burst
                            long worstJitter = Interlocked.Read(ref _worstJitterMs);
                            long worstBurst = Interlocked.Read(ref _worstBurstFrames);

                            // Convert the worst arrival gap into whole frames, rounding up. With
                            // 20 ms frames, a 70 ms gap needs 4 frames and a 40 ms gap needs 2.
                            // The larger of this and the worst burst length becomes the extra
                            // depth to add.
                            int framesFromJitter = (int)Math.Ceiling(worstJitter / (double)_frameMs);
                            int request = (int)Math.Max(framesFromJitter, worstBurst);
                            // The raised start level is capped at two frames below capacity, so at
                            // least two slots stay free after a restart. Example: with maxFrames
                            // 18 and a base of 7, the cap is 16, and a request of 12 gives 16
                            // rather than 19. The outer Max keeps the cap from falling below the
                            // base when maxFrames is small.
                            int maxMinFrames = Math.Max(_minFramesBeforeStart, _maxFrames - 2);
                            int derivedMin = Math.Clamp(_minFramesBeforeStart + request,
                                _minFramesBeforeStart, maxMinFrames);

                            _currentMinFrames = derivedMin;
                            Debug.WriteLine($"[JitterBuffer] Synth burst detected: worst={worstJitter}ms, burst={worstBurst} — " +
                                $"raising _currentMinFrames to {_currentMinFrames}");

                            // Drain the queue — old decoder state is bad after the burst.
                            // Suppress overflow-drop notifications during the drain phase.
                            _effectiveMaxFrames = 0;
                            while (_queue.TryDequeue(out _)) { }

                            Interlocked.Exchange(ref _consecutiveUnderruns, 0);
                            _started = false;
                            // This is restored only after _started is cleared, so the next startup
                            // again buffers up to the new _currentMinFrames before the full
                            // capacity opens.
                            _effectiveMaxFrames = _currentMinFrames;
                        }
                        // The flag is released after the lock, so a new reset can only begin once
                        // the drain and re-arm have finished. The return skips the silence frame
                        // for the tick that did the reset.
                        Interlocked.Exchange(ref _resetting, 0);
                        return;
                    }
                    // Other threads yield silence while one thread handles the reset
                }

                // Return silence to keep playback aligned
                frame = new float[_frameSize]; // Silence
                try { handler(frame); }
                catch (Exception ex) { Debug.WriteLine($"[JitterBuffer] FrameReady handler error: {ex}"); }
            }
        }

        /// <summary>
        /// Clear the buffer
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                ClearUnlocked();
            }
        }

        /// <summary>
        /// Internal clear without lock — caller must hold _lock or ensure exclusion.
        /// </summary>
        private void ClearUnlocked()
        {
            while (_queue.TryDequeue(out _))
            {
            }
            _started = false;
            // Clear also drops any depth raised after a reset, going back to the constructor's
            // target level.
            _currentMinFrames = _minFramesBeforeStart;
            _effectiveMaxFrames = _currentMinFrames;
            Interlocked.Exchange(ref _consecutiveUnderruns, 0);
        }

        /// <summary>
        /// Get buffer statistics
        /// </summary>
        public JitterBufferStats GetStats()
        {
            return new JitterBufferStats
            {
                CurrentBufferSize = _queue.Count,
                MaxBufferSize = _maxFrames,
                FramesEnqueued = Interlocked.Read(ref _framesEnqueued),
                FramesDequeued = Interlocked.Read(ref _framesDequeued),
                FramesDropped = Interlocked.Read(ref _framesDropped),
                Underruns = Interlocked.Read(ref _underruns),
                IsStarted = _started,
                CurrentTargetFrames = _currentMinFrames,
                ConsecutiveUnderruns = Interlocked.Read(ref _consecutiveUnderruns),
                TimerSkippedCallbacks = _timer?.SkippedCallbacks ?? 0
            };
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                _disposed = true;
                _timer?.Stop();
                _timer?.Dispose();
                _timer = null;
                // Clearing runs after the timer is stopped, so no tick can dequeue while the queue
                // is emptied.
                ClearUnlocked();

                // Log jitter statistics before disposal
                if (_framesEnqueued > 0)
                {
                    double avgInterval = _enqueueCount > 0 ? (double)_totalEnqueueInterval / _enqueueCount : 0;
                    Debug.WriteLine($"[JitterBuffer] Disposed: Enqueued={_framesEnqueued}, Dequeued={_framesDequeued}, " +
                               $"Dropped={_framesDropped}, Underruns={_underruns}, AvgInterval={avgInterval:F1}ms");
                }
            }
        }
    }

    /// <summary>
    /// Jitter buffer statistics
    /// </summary>
    public struct JitterBufferStats
    {
        /// <summary>
        /// Current number of frames in the buffer
        /// </summary>
        public int CurrentBufferSize { get; init; }

        /// <summary>
        /// Maximum buffer capacity
        /// </summary>
        public int MaxBufferSize { get; init; }

        /// <summary>
        /// Total frames enqueued
        /// </summary>
        public long FramesEnqueued { get; init; }

        /// <summary>
        /// Total frames dequeued for playback
        /// </summary>
        public long FramesDequeued { get; init; }

        /// <summary>
        /// Total frames dropped due to buffer overflow
        /// </summary>
        public long FramesDropped { get; init; }

        /// <summary>
        /// Total underrun events (buffer empty during playback)
        /// </summary>
        public long Underruns { get; init; }

        /// <summary>
        /// Whether buffering has started
        /// </summary>
        public bool IsStarted { get; init; }

        /// <summary>
        /// Current adaptive target frames level
        /// </summary>
        public int CurrentTargetFrames { get; init; }

        /// <summary>
        /// Current consecutive underrun count (resets on successful dequeue)
        /// </summary>
        public long ConsecutiveUnderruns { get; init; }

        /// <summary>
        /// Number of timer callbacks skipped because previous callback was still executing
        /// </summary>
        public long TimerSkippedCallbacks { get; init; }

        /// <summary>
        /// Calculate drop rate as a fraction
        /// </summary>
        public double DropRate => FramesEnqueued > 0
            ? (double)FramesDropped / FramesEnqueued
            : 0.0;

        /// <summary>
        /// Calculate underrun rate as a fraction
        /// </summary>
        public double UnderrunRate => FramesDequeued > 0
            ? (double)Underruns / FramesDequeued
            : 0.0;

        public override string ToString()
        {
            return $"Buffer: {CurrentBufferSize}/{MaxBufferSize}, " +
                   $"Enq: {FramesEnqueued}, Deq: {FramesDequeued}, " +
                   $"Dropped: {FramesDropped} ({DropRate:P1}), " +
                   $"Underruns: {Underruns} ({UnderrunRate:P1})";
        }
    }
}
