using System.Diagnostics;

namespace AudioDuplex.Infrastructure;

/// <summary>
/// Periodic timer that calls its callback once every period on a background thread.
/// Deadlines are taken from the Stopwatch clock, so the pace does not drift with the time the
/// callback takes or with how late the thread wakes.
/// </summary>
public sealed class HighPrecisionTimer : IDisposable
{
    private readonly long _periodTicks;
    private readonly Action _callback;
    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _stopped;
    private long _skippedCallbacks;

    /// <summary>
    /// Initializes a new timer.
    /// </summary>
    /// <param name="periodMs">Period between callbacks in milliseconds.</param>
    /// <param name="callback">Action called once every period.</param>
    public HighPrecisionTimer(int periodMs, Action callback)
    {
        if (periodMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(periodMs), "Period must be positive");

        _periodTicks = periodMs * Stopwatch.Frequency / 1000;
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    /// <summary>
    /// Number of timer callbacks skipped because the previous callback was still executing.
    /// </summary>
    public long SkippedCallbacks => Interlocked.Read(ref _skippedCallbacks);

    /// <summary>
    /// Starts ticking on a background thread; the first callback comes one period from now.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_thread != null || _stopped)
                return;

            _thread = new Thread(Run) { IsBackground = true, Name = nameof(HighPrecisionTimer) };
            _thread.Start();
        }
    }

    /// <summary>
    /// Stops ticking. Does not wait for a callback that is running, so it may be called while
    /// holding a lock that the callback takes.
    /// </summary>
    public void Stop()
    {
        lock (_gate)
        {
            _stopped = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Stops the timer.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    private void Run()
    {
        long next = Stopwatch.GetTimestamp() + _periodTicks;
        while (!_stopped)
        {
            long remaining = next - Stopwatch.GetTimestamp();
            if (remaining > 0)
            {
                // Sleep until about a millisecond before the deadline, then yield until it comes,
                // since a sleep alone can overshoot by a scheduler quantum.
                int sleepMs = (int)(remaining * 1000 / Stopwatch.Frequency) - 1;
                if (sleepMs > 0)
                {
                    lock (_gate)
                    {
                        if (!_stopped)
                            Monitor.Wait(_gate, sleepMs);
                    }
                }
                else
                {
                    Thread.Yield();
                }
                continue;
            }

            _callback();

            // Deadlines that passed while the callback was running are skipped and counted, and
            // the next deadline is the first one still ahead, so no burst of catch-up calls
            // follows a slow callback.
            long missed = (Stopwatch.GetTimestamp() - next) / _periodTicks;
            if (missed > 0)
                Interlocked.Add(ref _skippedCallbacks, missed);
            next += (missed + 1) * _periodTicks;
        }
    }
}
