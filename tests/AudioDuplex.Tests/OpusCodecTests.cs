/*
 * Round-trips audio through the Opus encoder and decoder in 960-sample frames, 20 ms at 48 kHz,
 * checking pitch, level, partial input, concealment and Reset.
 */
using AudioDuplex.Audio;

namespace AudioDuplex.Tests;

public class OpusCodecTests
{
    /// <summary>
    /// Offsets each frame by frame * 960 samples so consecutive frames continue one unbroken 440 Hz
    /// wave.
    /// </summary>
    private static float[] Tone(int frame) =>
        Enumerable.Range(frame * 960, 960).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / 48000)).ToArray();

    [Fact]
    public void ToneComesBackAtItsFrequency()
    {
        var encoder = new OpusAudioEncoder();
        var decoder = new OpusAudioDecoder();

        var decoded = Enumerable.Range(0, 25).SelectMany(frame => decoder.Decode(encoder.Encode(Tone(frame)))).ToArray();

        Assert.Equal(25 * 960, decoded.Length);
        // Skips the first 4800 samples, 100 ms, before measuring; a sine of amplitude 0.5 has RMS
        // 0.354, inside the allowed 0.3 to 0.42.
        var steady = decoded[4800..];
        Assert.InRange(DeviceFolder.Frequency(steady, 48000), 430, 450);
        Assert.InRange(DeviceFolder.Rms(steady), 0.3, 0.42);
    }

    [Fact]
    public void EncodeWithLengthTakesOnlyThatManySamples()
    {
        var pcm = Tone(0).Concat(new float[100]).ToArray();
        var decoder = new OpusAudioDecoder();
        Assert.Equal(960, decoder.Decode(new OpusAudioEncoder().Encode(pcm, 960)).Length);
    }

    [Fact]
    public void ConcealmentGivesAFullFrameAndResetLeavesTheDecoderUsable()
    {
        var encoder = new OpusAudioEncoder();
        var decoder = new OpusAudioDecoder();
        decoder.Decode(encoder.Encode(Tone(0)));

        Assert.Equal(960, decoder.DecodePLC().Length);
        decoder.Reset();
        Assert.Equal(960, decoder.Decode(encoder.Encode(Tone(1))).Length);
    }
}
