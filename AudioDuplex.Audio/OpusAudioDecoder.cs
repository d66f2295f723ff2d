using AudioDuplex.Common;
using Concentus;

namespace AudioDuplex.Audio;

/// <summary>
/// Opus decoder for 48000 Hz mono audio in 20 ms frames, through Concentus.
/// </summary>
public sealed class OpusAudioDecoder : IAudioDecoder
{
    private const int FrameSize = 960;
    // Room for the longest packet Opus allows, 120 ms.
    private const int MaxFrameSize = 5760;

    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(48000, 1);

    /// <inheritdoc />
    public float[] Decode(byte[] data)
    {
        var pcm = new float[MaxFrameSize];
        int samples = _decoder.Decode(data, pcm, MaxFrameSize);
        return pcm[..samples];
    }

    /// <inheritdoc />
    /// <remarks>Conceals one 20 ms frame.</remarks>
    public float[] DecodePLC()
    {
        var pcm = new float[FrameSize];
        _decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, FrameSize);
        return pcm;
    }

    /// <inheritdoc />
    public void Reset()
    {
        _decoder.ResetState();
    }
}
