/*
 * Checks ConnectionMetrics: send rates measured over the time since the previous update, error
 * counts per direction within the last minute, latency statistics over a sliding set of recent
 * samples, and a Reset that zeroes counters, latency and receive timing.
 */
using System.Diagnostics;
using AudioDuplex.Common;

namespace AudioDuplex.Tests;

public class ConnectionMetricsTests
{
    [Fact]
    public void RatesCoverTheWindowSinceTheLastUpdate()
    {
        // Started before the metrics, so its elapsed time is at least the metrics' window and
        // gives the lowest rate the metrics can report.
        var window = Stopwatch.StartNew();
        var metrics = new ConnectionMetrics();
        metrics.RecordBytesSent(1000);
        metrics.RecordFrameSent();
        metrics.RecordFrameSent();
        // Under a quarter second: no window yet.
        Assert.Equal(0, metrics.CurrentSendBitrate);

        Thread.Sleep(400);
        double bitrate = metrics.CurrentSendBitrate;
        double seconds = window.Elapsed.TotalSeconds;
        // 1000 bytes are 8000 bits, and the window lies between 0.4 s and the stopwatch time, so
        // the rate lies between 8000 / elapsed and 8000 / 0.4 = 20000 bit/s.
        Assert.InRange(bitrate, 8000 / seconds, 8000 / 0.4);
        Assert.InRange(metrics.CurrentSendFrameRate, 2 / seconds, 2 / 0.4);
        Assert.Equal(0, metrics.CurrentReceiveBitrate);
    }

    [Fact]
    public void ErrorsAreCountedInTheLastMinute()
    {
        var metrics = new ConnectionMetrics();
        metrics.RecordSendError();
        metrics.RecordSendError();
        metrics.RecordReceiveError();

        Assert.Equal(3, metrics.ErrorsInLastMinute);
        Assert.Equal(2, metrics.SendErrorsInLastMinute);
        Assert.Equal(1, metrics.ReceiveErrorsInLastMinute);
    }

    [Fact]
    public void LatencyKeepsAverageMinAndMaxOfTheLastHundredSamples()
    {
        var metrics = new ConnectionMetrics();
        Assert.Null(metrics.MinLatency);
        metrics.RecordLatency(10);
        metrics.RecordLatency(11);
        metrics.RecordLatency(11);
        // (10 + 11 + 11) / 3 is 10.67 but is expected as 10 ms, so the average is held in whole
        // milliseconds, rounded down.
        Assert.Equal(TimeSpan.FromMilliseconds(10), metrics.AverageLatency);
        Assert.Equal(TimeSpan.FromMilliseconds(10), metrics.MinLatency);
        Assert.Equal(TimeSpan.FromMilliseconds(11), metrics.MaxLatency);

        metrics.RecordLatency(500);
        // A hundred later samples push the 500 ms one out of the kept set, so neither the maximum
        // nor the average still sees it.
        for (int i = 0; i < 100; i++)
            metrics.RecordLatency(20);
        Assert.Equal(TimeSpan.FromMilliseconds(20), metrics.MaxLatency);
        Assert.Equal(TimeSpan.FromMilliseconds(20), metrics.AverageLatency);
    }

    [Fact]
    public void ResetClearsEverything()
    {
        var metrics = new ConnectionMetrics();
        metrics.RecordBytesReceived(50);
        metrics.RecordFrameReceived();
        metrics.RecordFrameReceived();
        metrics.RecordReceiveError();
        metrics.RecordLatency(30);

        metrics.Reset();

        Assert.Equal(0, metrics.BytesReceived);
        Assert.Equal(0, metrics.FramesReceived);
        Assert.Equal(0, metrics.ReceiveErrors);
        Assert.Equal(0, metrics.ErrorsInLastMinute);
        Assert.Null(metrics.MaxLatency);
        Assert.Equal(0, metrics.MaximumReceiveGapMs);
        Assert.Null(metrics.TimeSinceLastReceive);
    }
}
