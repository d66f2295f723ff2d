/*
 * Runs the Wasapi capture, playback and device provider against file-based devices in the folder
 * DeviceFolder names: wav files are microphones, and plain files are speakers whose playback lands
 * in a wav beside them. Tests cover listing, capture conversion to 48 kHz mono, playback to both
 * channels, recovery after a device file disappears and returns, and refusal of blank device ids.
 */
using System.Collections.Concurrent;
using AudioDuplex.Audio;
using AudioDuplex.Common;
using NAudio.Wave;
using static AudioDuplex.Tests.TcpTransportTests;

namespace AudioDuplex.Tests;

[Collection(DeviceFolder.Collection)]
public class WasapiStandInTests
{
    [Fact]
    public void ProviderListsMicrophonesAndSpeakersByIdAndName()
    {
        using var devices = new DeviceFolder();
        string microphone = devices.Microphone("mic", new WaveFormat(8000, 16, 1), 400, 0.5f);
        // Files in the capture folder other than wav files are not listed as microphones.
        File.WriteAllText(Path.Combine(devices.Root, "capture", "notes.txt"), "not a microphone");
        string speakers = devices.Speaker("speakers");
        string headphones = devices.Speaker("headphones");
        // A speaker's .wav file is where its playback is written, so it must not appear as another
        // output; headphones is expected before speakers.
        File.WriteAllBytes(speakers + ".wav", new byte[8]);

        var provider = new WasapiAudioDeviceProvider();

        Assert.Equal(new[] { (microphone, "mic") }, provider.GetInputDevices().Select(d => (d.Id, d.Name)));
        Assert.Equal(new[] { (headphones, "headphones"), (speakers, "speakers") }, provider.GetOutputDevices().Select(d => (d.Id, d.Name)));
    }

    /// <summary>
    /// A 44.1 kHz 16-bit stereo microphone needs resampling to 48 kHz; a 48 kHz float one does not.
    /// </summary>
    public static TheoryData<WaveFormat, bool> CaptureFormats => new()
    {
        { new WaveFormat(44100, 16, 2), true },
        { WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), false },
    };

    [Theory]
    [MemberData(nameof(CaptureFormats))]
    public void CaptureBringsMonoAt48kHzAtTheTonesFrequencyAndLevel(WaveFormat format, bool resampling)
    {
        using var devices = new DeviceFolder();
        // The channels are averaged: 0.6 and 0.2 give a mono tone of amplitude 0.4.
        string microphone = devices.Microphone("mic", format, 1000, 0.6f, 0.2f);
        var chunks = new ConcurrentQueue<float[]>();
        using var capture = new WasapiAudioCapture(microphone, 48000);
        capture.SamplesAvailable += chunks.Enqueue;

        capture.Start();
        Thread.Sleep(1000);
        var status = capture.GetStatus();
        capture.Stop();

        var samples = chunks.SelectMany(c => c).ToArray();
        // About one second at 48000 samples per second, with slack either way.
        Assert.InRange(samples.Length, 43000, 53000);
        var steady = samples[(samples.Length / 2)..];
        Assert.InRange(DeviceFolder.Frequency(steady, 48000), 980, 1020);
        // A sine of amplitude 0.4 has RMS 0.4 / sqrt 2 = 0.283; five percent either side is
        // allowed.
        Assert.InRange(DeviceFolder.Rms(steady), 0.4 / Math.Sqrt(2) * 0.95, 0.4 / Math.Sqrt(2) * 1.05);
        Assert.Equal(AudioEndpointHealth.Healthy, status.Health);
        Assert.Equal(resampling, status.Resampling);
        Assert.InRange(status.RmsDbfs, -11.5, -10.5); // 20 log10(0.4 / sqrt 2) = -11 dBFS
    }

    [Fact]
    public void PlaybackPutsMonoOnBothChannelsOfTheSpeaker()
    {
        using var devices = new DeviceFolder();
        string speaker = devices.Speaker("speakers");
        // Disposed before Played opens the speaker's file, so reading happens only after playback
        // has stopped.
        using (var playback = new WasapiAudioPlayback(speaker, 48000))
        {
            for (int i = 0; i < 5; i++)
                playback.Play(Enumerable.Repeat(0.25f, 960).ToArray());
            Thread.Sleep(400);
        }

        var (samples, format) = DeviceFolder.Played(speaker);
        Assert.Equal((48000, 2), (format.SampleRate, format.Channels));
        var frames = samples.Chunk(2).ToArray();
        Assert.All(frames, f => Assert.Equal(f[0], f[1]));
        // Five frames of 960 samples give exactly 4800 stereo frames at 0.25.
        Assert.Equal(4800, frames.Count(f => f[0] == 0.25f));
    }

    [Fact]
    public void CaptureRecoversWhenItsMicrophoneComesBack()
    {
        using var devices = new DeviceFolder();
        string microphone = devices.Microphone("mic", new WaveFormat(48000, 16, 1), 500, 0.5f);
        using var capture = new WasapiAudioCapture(microphone, 48000);
        capture.Start();
        byte[] file = File.ReadAllBytes(microphone);

        // Removing the file makes the microphone fail; the capture must report a failed recovery
        // attempt, then succeed once the same bytes are back.
        File.Delete(microphone);
        WaitFor(() => capture.GetStatus() is { Health: AudioEndpointHealth.Failed, RecoveryAttempts: >= 1, RecoveryFailures: >= 1 });

        File.WriteAllBytes(microphone, file);
        WaitFor(() => capture.GetStatus() is { Health: AudioEndpointHealth.Healthy, RecoverySuccesses: 1, LastError: null }, 10000);
    }

    [Fact]
    public async Task PlaybackRecoversWhenItsSpeakerComesBack()
    {
        using var devices = new DeviceFolder();
        string speaker = devices.Speaker("speakers");
        using var playback = new WasapiAudioPlayback(speaker, 48000);
        using var feeding = new CancellationTokenSource();
        // Keeps calling Play with silence every 100 ms while the speaker is away and back; it is
        // cancelled and awaited before playback is disposed.
        var feeder = Task.Run(async () =>
        {
            while (!feeding.IsCancellationRequested)
            {
                playback.Play(new float[960]);
                await Task.Delay(100);
            }
        });

        File.Delete(speaker);
        WaitFor(() => playback.GetStatus() is { Health: AudioEndpointHealth.Failed, RecoveryAttempts: >= 1, RecoveryFailures: >= 1 });

        devices.Speaker("speakers");
        WaitFor(() => playback.GetStatus() is { Health: AudioEndpointHealth.Healthy, RecoverySuccesses: >= 1, LastError: null });
        feeding.Cancel();
        await feeder;
    }

    [Fact]
    public void EmptyDeviceIdIsRefused()
    {
        Assert.Throws<ArgumentException>(() => new WasapiAudioCapture(" ", 48000));
        Assert.Throws<ArgumentException>(() => new WasapiAudioPlayback("", 48000));
    }
}
