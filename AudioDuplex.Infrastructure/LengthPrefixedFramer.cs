using System.Buffers.Binary;

namespace AudioDuplex.Infrastructure;

/// <summary>
/// Frames messages on a byte stream with a 4-byte big-endian length prefix, and reads them back.
/// </summary>
public static class LengthPrefixedFramer
{
    private const int PrefixSize = 4;

    // Largest message length accepted: a whole frame must fit in the receiver's 1 MiB accumulation
    // buffer, prefix included.
    private const int MaxMessageLength = 1024 * 1024 - PrefixSize;

    /// <summary>
    /// Outcome of reading a frame from a buffer.
    /// </summary>
    public enum ReadResult
    {
        /// <summary>The prefix or the body has not all arrived yet.</summary>
        Incomplete,

        /// <summary>The prefix announces a length of zero, or more than 1 MiB less the prefix.</summary>
        InvalidLength,

        /// <summary>A whole frame was read.</summary>
        Success
    }

    /// <summary>
    /// Returns the message behind its length prefix, in one array.
    /// </summary>
    /// <param name="message">The message to frame, 1 to MaxMessageLength bytes.</param>
    public static byte[] Frame(byte[] message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (message.Length == 0 || message.Length > MaxMessageLength)
            throw new ArgumentException($"Message length must be between 1 and {MaxMessageLength} bytes", nameof(message));

        var framed = new byte[PrefixSize + message.Length];
        BinaryPrimitives.WriteInt32BigEndian(framed, message.Length);
        Buffer.BlockCopy(message, 0, framed, PrefixSize, message.Length);
        return framed;
    }

    /// <summary>
    /// Reads the first frame held in the first <paramref name="count"/> bytes of the buffer.
    /// </summary>
    /// <param name="buffer">Received bytes, starting at a frame boundary.</param>
    /// <param name="count">Number of valid bytes in the buffer.</param>
    /// <param name="message">On success, a copy of the frame's message.</param>
    /// <param name="consumedCount">On success, the bytes the frame took, prefix included.</param>
    public static ReadResult TryReadFrame(ref byte[] buffer, int count, out byte[]? message, out int consumedCount)
    {
        message = null;
        consumedCount = 0;
        if (count < PrefixSize)
            return ReadResult.Incomplete;

        // Read unsigned, so a prefix with the top bit set is too long rather than negative.
        uint length = BinaryPrimitives.ReadUInt32BigEndian(buffer);
        if (length == 0 || length > MaxMessageLength)
            return ReadResult.InvalidLength;

        if (count - PrefixSize < length)
            return ReadResult.Incomplete;

        message = buffer.AsSpan(PrefixSize, (int)length).ToArray();
        consumedCount = PrefixSize + (int)length;
        return ReadResult.Success;
    }
}
