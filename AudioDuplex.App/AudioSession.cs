using System.Buffers.Binary;
using System.Diagnostics;
using AudioDuplex.Common;
using AudioDuplex.Infrastructure;

namespace AudioDuplex.App;

/// <summary>
/// One peer's side of a call: captures, encodes and sends its own audio, and receives, decodes,
/// smooths and plays the other peer's. It also measures the round trip to the peer.
/// </summary>
public sealed class AudioSession : IAudioSession
{
    private const int FrameSize = 960;

    // Control messages for latency: a ping carries a Stopwatch timestamp after its type byte, and
    // the peer's pong returns the timestamp unchanged.
    private const byte LatencyPing = 1;
    private const byte LatencyPong = 2;

    private readonly IAudioCapture _capture;
    private readonly IAudioPlayback _playback;
    private readonly IAudioTransport _transport;
    private readonly IAudioEncoder _encoder;
    private readonly IAudioDecoder _decoder;
    private readonly PcmJitterBuffer _jitterBuffer;
    private readonly AudioStreamId _sendStreamId;
    private readonly AudioStreamId _receiveStreamId;
    private readonly float[] _frame = new float[FrameSize];
    private int _frameCount;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Joins the parts of one peer. The Server sends on ServerToClient and plays ClientToServer;
    /// the Client does the reverse.
    /// </summary>
    public AudioSession(AppRole role, IAudioCapture capture, IAudioPlayback playback, IAudioTransport transport,
        IAudioEncoder encoder, IAudioDecoder decoder, PcmJitterBuffer jitterBuffer)
    {
        _capture = capture;
        _playback = playback;
        _transport = transport;
        _encoder = encoder;
        _decoder = decoder;
        _jitterBuffer = jitterBuffer;
        _sendStreamId = role == AppRole.Server ? AudioStreamId.ServerToClient : AudioStreamId.ClientToServer;
        _receiveStreamId = role == AppRole.Server ? AudioStreamId.ClientToServer : AudioStreamId.ServerToClient;

        _capture.SamplesAvailable += OnSamplesAvailable;
        _transport.DataReceived += OnDataReceived;
        _jitterBuffer.FrameReady += _playback.Play;
        _jitterBuffer.ResetDecoder += ResetDecoder;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _jitterBuffer.Start();
        _capture.Start();
        _ = MeasureLatencyAsync(_cts.Token);
        await _transport.StartAsync(_cts.Token).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        _cts?.Cancel();
        _capture.Stop();
        _jitterBuffer.Stop();
        await _transport.StopAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _cts?.Cancel();
        _capture.Dispose();
        _jitterBuffer.Dispose();
        _playback.Dispose();
        _transport.Dispose();
        _cts?.Dispose();
    }

    private void OnSamplesAvailable(float[] samples)
    {
        // Chunks of any length are gathered into whole frames; what is left over waits for the
        // next chunk.
        for (int offset = 0; offset < samples.Length;)
        {
            int count = Math.Min(FrameSize - _frameCount, samples.Length - offset);
            Array.Copy(samples, offset, _frame, _frameCount, count);
            offset += count;
            _frameCount += count;
            if (_frameCount == FrameSize)
            {
                _frameCount = 0;
                Send(_sendStreamId, _encoder.Encode(_frame, FrameSize));
            }
        }
    }

    private void OnDataReceived(AudioStreamId streamId, byte[] payload)
    {
        if (streamId == _receiveStreamId)
        {
            float[] pcm;
            // The jitter buffer's timer thread may reset the decoder at the same time.
            lock (_decoder)
            {
                try
                {
                    pcm = _decoder.Decode(payload);
                }
                catch (Exception)
                {
                    pcm = _decoder.DecodePLC();
                }
            }
            _jitterBuffer.Enqueue(pcm);
        }
        else if (streamId == AudioStreamId.Control && payload.Length == 9)
        {
            if (payload[0] == LatencyPing)
            {
                var pong = (byte[])payload.Clone();
                pong[0] = LatencyPong;
                Send(AudioStreamId.Control, pong);
            }
            else if (payload[0] == LatencyPong)
            {
                long sent = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(1));
                _transport.GetMetrics()?.RecordLatency((long)Stopwatch.GetElapsedTime(sent).TotalMilliseconds);
            }
        }
    }

    private void ResetDecoder()
    {
        lock (_decoder)
        {
            _decoder.Reset();
        }
    }

    private async Task MeasureLatencyAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);
                // While not connected the transport drops the ping.
                var ping = new byte[9];
                ping[0] = LatencyPing;
                BinaryPrimitives.WriteInt64LittleEndian(ping.AsSpan(1), Stopwatch.GetTimestamp());
                Send(AudioStreamId.Control, ping);
            }
        }
        catch (OperationCanceledException)
        {
            // The session stopped.
        }
    }

    private void Send(AudioStreamId streamId, byte[] payload)
    {
        try
        {
            // Sent in turn on the caller's thread, so frames go out in the order they were made.
            _transport.SendAsync(streamId, payload, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // The transport has recorded and reported the failure; capture goes on.
        }
    }
}
