using System.Runtime.InteropServices;
using AudioDuplex.Audio;
using AudioDuplex.Common;
using AudioDuplex.Infrastructure;
using AudioDuplex.Transport;

namespace AudioDuplex.App;

/// <summary>
/// The console program: lists the audio devices, or runs one peer of a call until Ctrl+C or
/// SIGTERM.
/// </summary>
public static class Program
{
    private const int SampleRate = 48000;

    private const string Usage = """
        Usage:
          AudioDuplex.App devices
          AudioDuplex.App server <port> <inputDeviceId> <outputDeviceId>
          AudioDuplex.App client <host> <port> <inputDeviceId> <outputDeviceId>
        """;

    /// <summary>
    /// The parts of one peer, joined into a session.
    /// </summary>
    public sealed record Peer(AudioSession Session, WasapiAudioCapture Capture, WasapiAudioPlayback Playback, PcmJitterBuffer JitterBuffer);

    /// <summary>
    /// Runs the command that the arguments name; returns the exit code.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            switch (args)
            {
                case ["devices"]:
                    var provider = new WasapiAudioDeviceProvider();
                    PrintDevices("Input devices:", provider.GetInputDevices());
                    PrintDevices("Output devices:", provider.GetOutputDevices());
                    return 0;
                case ["server", var port, var input, var output] when int.TryParse(port, out int serverPort):
                    return Run(AppRole.Server, new TcpServerTransport(serverPort), input, output);
                case ["client", var host, var port, var input, var output] when int.TryParse(port, out int clientPort):
                    return Run(AppRole.Client, new TcpClientTransport(host, clientPort, autoReconnect: true), input, output);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception ex)
        {
            // A bad port or device ID: the constructor's message says what is wrong.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Joins one peer: capture and playback at 48000 Hz on the given devices, the jitter buffer
    /// and the Opus codec, over the given transport.
    /// </summary>
    public static Peer CreatePeer(AppRole role, IAudioTransport transport, string inputDeviceId, string outputDeviceId)
    {
        var capture = new WasapiAudioCapture(inputDeviceId, SampleRate);
        var playback = new WasapiAudioPlayback(outputDeviceId, SampleRate);
        var jitterBuffer = new PcmJitterBuffer(20, 18, 960);
        var session = new AudioSession(role, capture, playback, transport, new OpusAudioEncoder(), new OpusAudioDecoder(), jitterBuffer);
        return new Peer(session, capture, playback, jitterBuffer);
    }

    private static void PrintDevices(string title, IReadOnlyList<AudioDeviceInfo> devices)
    {
        Console.WriteLine(title);
        foreach (var device in devices)
            Console.WriteLine($"  {device.Id}  {device.Name}");
    }

    private static int Run(AppRole role, TcpAudioTransportBase transport, string inputDeviceId, string outputDeviceId)
    {
        var peer = CreatePeer(role, transport, inputDeviceId, outputDeviceId);
        using var session = peer.Session;
        using var stop = new CancellationTokenSource();
        // Cancelling the signal keeps the process alive until the session has stopped.
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
        }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        transport.ConnectionStateChanged += state => Console.WriteLine($"Connection: {state}");
        transport.ErrorOccurred += error => Console.WriteLine($"Error: {error.Message}");
        try
        {
            session.StartAsync(stop.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (role == AppRole.Client)
        {
            Console.WriteLine($"First connect failed ({ex.Message}); retrying while running");
        }

        while (!stop.Token.WaitHandle.WaitOne(1000))
        {
            var state = transport.State;
            var metrics = state == ConnectionState.Connected ? transport.GetMetrics()?.ToString() : null;
            Console.WriteLine($"[{state}] {metrics} | Jitter {peer.JitterBuffer.GetStats()} | " +
                $"{Health(peer.Capture.GetStatus())} | {Health(peer.Playback.GetStatus())}");
        }

        session.StopAsync().GetAwaiter().GetResult();
        return 0;
    }

    private static string Health(AudioEndpointStatus status)
    {
        return $"{status.Name} {status.Health} {status.RmsDbfs:F1} dBFS";
    }
}
