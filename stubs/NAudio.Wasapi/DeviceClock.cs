// Stand-in for WASAPI devices, for builds off Windows: devices are files (see MMDeviceEnumerator).
using System.Diagnostics;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Runs a stand-in device's buffer period in real time on a background thread.
/// </summary>
internal static class DeviceClock
{
    /// <summary>
    /// Calls <paramref name="onTick"/> once every period, on Stopwatch deadlines, with the number of
    /// sample frames due since the last tick, until the token is cancelled, the device file
    /// disappears or the tick throws; then calls <paramref name="onStopped"/> with the error, if any.
    /// </summary>
    public static void Start(CancellationToken token, string devicePath, int periodMs, int sampleRate,
        Action<int> onTick, Action<Exception?> onStopped)
    {
        var thread = new Thread(() =>
        {
            Exception? error = null;
            long start = Stopwatch.GetTimestamp();
            long framesDone = 0;
            for (long tick = 1; ; tick++)
            {
                var wait = TimeSpan.FromMilliseconds(tick * periodMs) - Stopwatch.GetElapsedTime(start);
                if (token.WaitHandle.WaitOne(wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
                    break;

                if (!File.Exists(devicePath))
                {
                    error = new IOException($"Audio device '{devicePath}' was removed");
                    break;
                }

                // Frames are counted from the start, so periods that do not hold a whole number of
                // frames (20 ms at 11025 Hz is 220.5) add up without drift.
                long framesDue = tick * periodMs * sampleRate / 1000;
                try
                {
                    onTick((int)(framesDue - framesDone));
                }
                catch (Exception ex)
                {
                    error = ex;
                    break;
                }
                framesDone = framesDue;
            }
            onStopped(error);
        })
        {
            IsBackground = true,
            Name = "Stand-in audio device"
        };
        thread.Start();
    }
}
