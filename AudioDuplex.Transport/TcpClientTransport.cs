/*
 * Opens an outbound TCP connection to a fixed host and port, with an optional background
 * reconnect. ConnectAsync limits each attempt with a timeout. With auto-reconnect on, a
 * Disconnected or Failed state starts ReconnectLoopAsync. A one-slot semaphore keeps at most one
 * loop alive, and the loop repeats a stop-then-start cycle after each delay until connected.
 * StopAsync sets a manual-stop flag that the handler and the loop both check, cancels the loop and
 * waits briefly for it, so a deliberate stop is not undone.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace AudioDuplex.Transport;

public sealed class TcpClientTransport : TcpAudioTransportBase
{
    private readonly string _host;
    private readonly int _port;
    private readonly int _connectionTimeoutMs;
    private readonly bool _autoReconnect;
    private readonly int _reconnectDelayMs;
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Written by StopAsync, Dispose and StartAsync and read from the event handler and the
    /// background loop, hence volatile.
    /// </summary>
    private volatile bool _manualStop;
    private Task? _reconnectTask;
    /// <summary>
    /// Taken without waiting by the handler and released only in the loop's finally, so an event
    /// that arrives while a loop runs is dropped instead of starting a second loop.
    /// </summary>
    private readonly SemaphoreSlim _reconnectGate = new(1, 1);

    public TcpClientTransport(string host, int port, int connectionTimeoutMs = 5000, 
        bool autoReconnect = false, int reconnectDelayMs = 3000)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host cannot be empty", nameof(host));
            
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
            
        if (connectionTimeoutMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(connectionTimeoutMs), "Timeout must be positive");
            
        _host = host;
        _port = port;
        _connectionTimeoutMs = connectionTimeoutMs;
        _autoReconnect = autoReconnect;
        _reconnectDelayMs = reconnectDelayMs;

        if (_autoReconnect)
        {
            ConnectionStateChanged += OnConnectionStateChanged;
        }
    }

    protected override async Task<TcpClient?> ConnectAsync(CancellationToken ct)
    {
        var client = new TcpClient
        {
            NoDelay = true,
            ReceiveBufferSize = 65536,
            SendBufferSize = 65536
        };

        // Either the caller's token or the timeout cancels the connect; with the default 5000 the
        // attempt is cut off after five seconds.
        using var timeoutCts = new CancellationTokenSource(_connectionTimeoutMs);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            await client.ConnectAsync(_host, _port, linkedCts.Token).ConfigureAwait(false);
            return client;
        }
        catch (OperationCanceledException)
        {
            client.Dispose();

            // Only the timeout fired, so the cancellation is reported as a TimeoutException; if
            // the caller cancelled, the OperationCanceledException is rethrown unchanged.
            if (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Connection to {_host}:{_port} timed out after {_connectionTimeoutMs}ms");
            }

            throw;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
    private void OnConnectionStateChanged(ConnectionState state)
    {
        if (_manualStop) return;

        if (_autoReconnect && (state == ConnectionState.Disconnected || state == ConnectionState.Failed))
        {
            // Wait(0) never blocks. While a loop holds the gate, events are ignored, including the
            // Disconnected raised by the loop's own base.StopAsync.
            if (!_reconnectGate.Wait(0))
                return;

            // Checked again after taking the gate, since StopAsync may have run in between; the
            // gate must then be released.
            if (_manualStop)
            {
                _reconnectGate.Release();
                return;
            }

            _reconnectCts?.Cancel();
            _reconnectCts?.Dispose();
            _reconnectCts = new CancellationTokenSource();
            // The loop runs synchronously up to its first await; the gate stays held until the
            // loop ends.
            _reconnectTask = ReconnectLoopAsync(_reconnectCts.Token);
        }
    }

    public override async Task StartAsync(CancellationToken ct)
    {
        _manualStop = false;
        await base.StartAsync(ct).ConfigureAwait(false);
    }

    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_manualStop)
            {
                try
                {
                    // Each try waits first, so a drop is retried after reconnectDelayMs (3000 by
                    // default); cancellation ends the wait at once.
                    await Task.Delay(_reconnectDelayMs, ct).ConfigureAwait(false);

                    if (State == ConnectionState.Connected || _manualStop)
                        return;

                    // A Failed or stale state is stopped first so the base starts fresh; starting
                    // only goes ahead if the state is then Disconnected.
                    if (State == ConnectionState.Failed || State == ConnectionState.Disconnected)
                    {
                        await base.StopAsync().ConfigureAwait(false);
                    }

                    if (State == ConnectionState.Disconnected)
                    {
                        if (_manualStop || ct.IsCancellationRequested)
                            return;

                        await base.StartAsync(ct).ConfigureAwait(false);

                        if (State == ConnectionState.Connected)
                            return;
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    // A failure in the background does not end the reconnect; it is retried after the delay.
                }
            }
        }
        finally
        {
            // Released on every exit path, so a later drop can start a new loop.
            _reconnectGate.Release();
        }
    }

    public override async Task StopAsync()
    {
        _manualStop = true;

        try { _reconnectCts?.Cancel(); } catch { }
        await base.StopAsync().ConfigureAwait(false);

        // Wait for the reconnect loop to end (Cancel also cuts its delay short),
        // so that no background connect is left after StopAsync.
        var rt = _reconnectTask;
        if (rt != null && !rt.IsCompleted)
        {
            // Waits at most two seconds; if the loop still runs after that, its token source and
            // task are kept, not disposed under it.
            try { await Task.WhenAny(rt, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false); }
            catch { }
        }

        if (rt == null || rt.IsCompleted)
        {
            try { _reconnectCts?.Dispose(); } catch { }
            _reconnectCts = null;
            _reconnectTask = null;
        }
    }
    
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _manualStop = true;

            if (_autoReconnect)
            {
                ConnectionStateChanged -= OnConnectionStateChanged;
            }
            
            try
            {
                // StopAsync runs on the thread pool and the caller blocks at most five seconds;
                // failures and timeouts are swallowed so base disposal still happens.
                Task.Run(async () => await StopAsync().ConfigureAwait(false)).Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
            }

            // _reconnectGate is disposed only once the loop has surely ended,
            // else the loop's pending Release() would throw ObjectDisposedException.
            if (_reconnectTask == null || _reconnectTask.IsCompleted)
                _reconnectGate.Dispose();
        }

        base.Dispose(disposing);
    }
}
