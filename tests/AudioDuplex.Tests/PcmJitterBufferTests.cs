/*
 * Drives PcmJitterBuffer with four-sample frames on a 10 ms clock: it holds playback until the
 * target depth is reached, plays queued frames in order and silence after, drops arrivals beyond
 * its capacity, and after a run of underruns raises its target and asks for a decoder reset.
 */
using System.Collections.Concurrent;
using AudioDuplex.Infrastructure;

namespace AudioDuplex.Tests;

public class PcmJitterBufferTests
{
    private static float[] Frame(float value) => new[] { value, value, value, value };

    [Fact]
    public void PlaysNothingUntilTargetThenInOrderThenSilence()
    {
        var played = new ConcurrentQueue<float[]>();
        using var buffer = new PcmJitterBuffer(frameMs: 10, maxFrames: 10, frameSize: 4, targetFrames: 3);
        buffer.FrameReady += played.Enqueue;
        buffer.Start();

        buffer.Enqueue(Frame(1));
        buffer.Enqueue(Frame(2));
        Thread.Sleep(150);
        // Two frames are below the target of three, so 150 ms, about fifteen ticks, pass without
        // output.
        Assert.Empty(played);

        buffer.Enqueue(Frame(3));
        Thread.Sleep(150);
        var frames = played.ToArray();
        Assert.Equal(new float[] { 1, 2, 3 }, frames.Take(3).Select(f => f[0]));
        // More frames than the three queued shows the clock keeps firing, filling the gap with
        // zeroed frames of frameSize.
        Assert.True(frames.Length > 4);
        Assert.All(frames.Skip(3), f => Assert.Equal(new float[4], f));
    }

    [Fact]
    public void FullBufferDropsAndRaisesFrameDropped()
    {
        int dropped = 0;
        using var buffer = new PcmJitterBuffer(frameMs: 10, maxFrames: 5, frameSize: 4, targetFrames: 2);
        buffer.FrameDropped += () => dropped++;

        // The buffer is never started, so nothing drains: seven arrivals into a capacity of five
        // give two drops and a full buffer.
        for (int i = 0; i < 7; i++)
            buffer.Enqueue(Frame(i));

        Assert.Equal(2, dropped);
        Assert.Equal(5, buffer.GetStats().CurrentBufferSize);
        Assert.Equal(2, buffer.GetStats().FramesDropped);
    }

    [Fact]
    public void RunOfUnderrunsResetsDecoderAndRaisesTarget()
    {
        int resets = 0;
        using var buffer = new PcmJitterBuffer(frameMs: 10, maxFrames: 12, frameSize: 4, targetFrames: 3)
        {
            ConsecutiveUnderrunsResetThreshold = 4
        };
        buffer.FrameReady += _ => { };
        buffer.ResetDecoder += () => Interlocked.Increment(ref resets);
        buffer.Start();

        // Three frames in a burst, then nothing: playback runs dry. The buffer's clock must have
        // left 0 ms first, or the frames would all count as the first one and show no burst.
        Thread.Sleep(20);
        for (int i = 0; i < 3; i++)
            buffer.Enqueue(Frame(i));
        Thread.Sleep(300);

        Assert.True(Volatile.Read(ref resets) >= 1);
        var stats = buffer.GetStats();
        Assert.True(stats.CurrentTargetFrames > 3, $"target {stats.CurrentTargetFrames}");
        Assert.True(stats.Underruns >= 3);
    }
}
