using AudioDuplex.Common;
using Concentus;
using Concentus.Enums;

namespace AudioDuplex.Audio;

/// <summary>
/// Opus encoder for 48000 Hz mono audio, through Concentus.
/// </summary>
public sealed class OpusAudioEncoder : IAudioEncoder
{
    // The largest packet Opus produces for one frame.
    private const int MaxPacketBytes = 1275;

    private readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);

    /// <inheritdoc />
    public byte[] Encode(float[] pcm)
    {
        return Encode(pcm, pcm.Length);
    }

    /// <inheritdoc />
    /// <remarks>The length must be an Opus frame size, such as 960 samples for 20 ms.</remarks>
    public byte[] Encode(float[] pcm, int length)
    {
        var packet = new byte[MaxPacketBytes];
        int size = _encoder.Encode(pcm.AsSpan(0, length), length, packet, packet.Length);
        return packet[..size];
    }
}
