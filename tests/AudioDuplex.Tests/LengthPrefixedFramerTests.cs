/*
 * Checks the length-prefixed framing: a four-byte big-endian length before the payload, reads that
 * report Incomplete until the whole frame is present, consecutive frames read one at a time by the
 * consumed count, and a size limit that Frame and TryReadFrame share.
 */
using AudioDuplex.Infrastructure;

namespace AudioDuplex.Tests;

public class LengthPrefixedFramerTests
{
    [Fact]
    public void FrameIsReadBackWhole()
    {
        var framed = LengthPrefixedFramer.Frame(new byte[] { 7, 8, 9 });
        // Length 3 in big-endian order, then the three payload bytes.
        Assert.Equal(new byte[] { 0, 0, 0, 3, 7, 8, 9 }, framed);

        var result = LengthPrefixedFramer.TryReadFrame(ref framed, framed.Length, out var message, out var consumed);
        Assert.Equal(LengthPrefixedFramer.ReadResult.Success, result);
        Assert.Equal(new byte[] { 7, 8, 9 }, message);
        Assert.Equal(7, consumed);
    }

    [Fact]
    public void FrameInTwoPiecesIsIncompleteUntilWhole()
    {
        var framed = LengthPrefixedFramer.Frame(new byte[300]);
        // Three bytes are not yet a whole prefix; 150 bytes hold the prefix but only 146 of the
        // 300 payload bytes.
        Assert.Equal(LengthPrefixedFramer.ReadResult.Incomplete, LengthPrefixedFramer.TryReadFrame(ref framed, 3, out _, out _));
        Assert.Equal(LengthPrefixedFramer.ReadResult.Incomplete, LengthPrefixedFramer.TryReadFrame(ref framed, 150, out var none, out _));
        Assert.Null(none);
        Assert.Equal(LengthPrefixedFramer.ReadResult.Success, LengthPrefixedFramer.TryReadFrame(ref framed, framed.Length, out var message, out _));
        Assert.Equal(300, message!.Length);
    }

    [Fact]
    public void TwoFramesInOneBufferAreReadInTurn()
    {
        var buffer = LengthPrefixedFramer.Frame(new byte[] { 1 }).Concat(LengthPrefixedFramer.Frame(new byte[] { 2, 3 })).ToArray();

        LengthPrefixedFramer.TryReadFrame(ref buffer, buffer.Length, out var first, out var consumed);
        Assert.Equal(new byte[] { 1 }, first);
        // The first frame took 4 + 1 = 5 bytes, so the second starts there.
        var rest = buffer[consumed..];
        Assert.Equal(LengthPrefixedFramer.ReadResult.Success, LengthPrefixedFramer.TryReadFrame(ref rest, rest.Length, out var second, out consumed));
        Assert.Equal(new byte[] { 2, 3 }, second);
        Assert.Equal(rest.Length, consumed);
    }

    [Theory]
    [InlineData(0x00, 0x00, 0x00, 0x00)]
    [InlineData(0x00, 0x10, 0x00, 0x00)] // 1 MiB: with its prefix more than the receiver holds
    [InlineData(0xFF, 0xFF, 0xFF, 0xFF)]
    public void ZeroOrOversizedLengthIsInvalid(byte b0, byte b1, byte b2, byte b3)
    {
        var buffer = new byte[] { b0, b1, b2, b3, 1, 2 };
        Assert.Equal(LengthPrefixedFramer.ReadResult.InvalidLength, LengthPrefixedFramer.TryReadFrame(ref buffer, buffer.Length, out _, out _));
    }

    [Fact]
    public void FrameRefusesWhatTheReaderWouldCallInvalid()
    {
        // Empty payloads are refused, as is any frame over 1 MiB: 1 MiB - 3 bytes plus the 4-byte
        // prefix is one byte too many, while 1 MiB - 4 bytes gives a frame of exactly 1 MiB.
        Assert.Throws<ArgumentException>(() => LengthPrefixedFramer.Frame(Array.Empty<byte>()));
        Assert.Throws<ArgumentException>(() => LengthPrefixedFramer.Frame(new byte[1024 * 1024 - 3]));
        Assert.Equal(1024 * 1024, LengthPrefixedFramer.Frame(new byte[1024 * 1024 - 4]).Length);
    }
}
