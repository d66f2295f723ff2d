using AudioDuplex.App;
using AudioDuplex.Common;
using AudioDuplex.Transport;
using NAudio.Wave;
using static AudioDuplex.Tests.TcpTransportTests;

namespace AudioDuplex.Tests;

[Collection(DeviceFolder.Collection)]
public class CallTests
{
    [Fact]
    public async Task EachSideHearsTheOtherSidesToneAndMeasuresLatency()
    {
        using var devices = new DeviceFolder();
        string serverMicrophone = devices.Microphone("server-mic", new WaveFormat(48000, 16, 1), 500, 0.5f);
        // The client microphone is 44100 Hz stereo, unlike the 48000 Hz mono of the server
        // microphone.
        string clientMicrophone = devices.Microphone("client-mic", new WaveFormat(44100, 16, 2), 1500, 0.5f, 0.5f);
        string speakers = devices.Speaker("speakers");
        string headphones = devices.Speaker("headphones");
        int port = FreePort();
        var serverTransport = new TcpServerTransport(port);
        var clientTransport = new TcpClientTransport("127.0.0.1", port, autoReconnect: true);

        using (var server = Program.CreatePeer(AppRole.Server, serverTransport, serverMicrophone, speakers).Session)
        using (var client = Program.CreatePeer(AppRole.Client, clientTransport, clientMicrophone, headphones).Session)
        {
            await server.StartAsync(CancellationToken.None);
            await client.StartAsync(CancellationToken.None);
            WaitFor(() => serverTransport.GetMetrics()?.MinLatency != null && clientTransport.GetMetrics()?.MinLatency != null);
            Thread.Sleep(1000);
            // 50 frames of 960 samples at 48000 Hz are one second of audio.
            Assert.True(serverTransport.GetMetrics()!.FramesReceived > 50);
            await client.StopAsync();
            await server.StopAsync();
        }

        Assert.InRange(HeardFrequency(speakers), 1450, 1550);
        Assert.InRange(HeardFrequency(headphones), 480, 520);
    }

    private static double HeardFrequency(string speaker)
    {
        // The left channel, without the silence that the jitter buffer plays while it has no audio.
        var (samples, _) = DeviceFolder.Played(speaker);
        var heard = samples.Where((s, i) => i % 2 == 0 && s != 0).ToArray();
        Assert.True(heard.Length > 24000, $"only {heard.Length} samples heard");
        // Skipping 4800 samples drops the first 0.1 s at 48000 Hz.
        return DeviceFolder.Frequency(heard[4800..], 48000);
    }
}
