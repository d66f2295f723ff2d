/*
 * Runs HighPrecisionTimer in real time: a 20 ms period for one second should give about 50 ticks
 * and none after Stop, and a callback slower than the period should lose ticks instead of queueing
 * them.
 */
using AudioDuplex.Infrastructure;

namespace AudioDuplex.Tests;

public class HighPrecisionTimerTests
{
    [Fact]
    public void TicksAtItsPeriodAndNotAfterStop()
    {
        int ticks = 0;
        using var timer = new HighPrecisionTimer(20, () => Interlocked.Increment(ref ticks));
        timer.Start();
        Thread.Sleep(1000);
        timer.Stop();
        int atStop = Volatile.Read(ref ticks);
        Assert.InRange(atStop, 40, 51);

        Thread.Sleep(200);
        Assert.Equal(atStop, Volatile.Read(ref ticks));
    }

    [Fact]
    public void SlowCallbackSkipsTicksWithoutCatchingUp()
    {
        int calls = 0;
        using var timer = new HighPrecisionTimer(10, () =>
        {
            Interlocked.Increment(ref calls);
            Thread.Sleep(35);
        });
        timer.Start();
        Thread.Sleep(1000);
        timer.Stop();

        // About one call every 40 ms, not one every 10 ms.
        Assert.InRange(Volatile.Read(ref calls), 15, 30);
        // Each 35 ms call spans about four 10 ms periods, so roughly three ticks are skipped per
        // call; at least two are required.
        Assert.True(timer.SkippedCallbacks >= 2 * Volatile.Read(ref calls), $"skipped {timer.SkippedCallbacks}");
    }
}
