/*
 * Listens on a port on all interfaces and serves one connected peer at a time. ConnectAsync starts
 * the listener and a background accept loop and returns no client; each accepted connection is
 * passed to OnClientAccepted. A connection that arrives while a client is already held is closed
 * at once. When the state becomes Disconnected or Failed, the handler closes and clears the
 * current client and stream, so the loop can take the next caller. StopAsync and Dispose clear the
 * reconnect flag first, then cancel and close the listener under a lock shared with ConnectAsync,
 * and wait briefly for the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AudioDuplex.Transport;

public sealed class TcpServerTransport : TcpAudioTransportBase
{
    private readonly int _port;
    private TcpListener? _listener;
    private CancellationTokenSource? _acceptCts;
    private Task? _acceptTask;
    /// <summary>
    /// _isStopping makes the loop exit quietly on socket errors caused by a stop; _shouldReconnect
    /// gates both the loop and the state handler's teardown.
    /// </summary>
    private bool _isStopping;
    private bool _shouldReconnect = true;
    private readonly object _listenerLock = new();
    
    public TcpServerTransport(int port)
    {
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
            
        _port = port;
        
        ConnectionStateChanged += OnConnectionStateChanged;
    }

    protected override Task<TcpClient?> ConnectAsync(CancellationToken ct)
    {
        lock (_listenerLock)
        {
            try
            {
                // StopAsync leaves these set, so a new start clears them for the new accept loop.
                _isStopping = false;
                _shouldReconnect = true;
                // IPAddress.Any binds every local interface on the given port.
                _listener = new TcpListener(IPAddress.Any, _port);
                
                // ReuseAddress lets the port be bound again soon after a previous stop; with
                // linger off, closing the listener socket does not block.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _listener.Server.LingerState = new LingerOption(false, 0);

                try
                {
                    // Setting this can fail on some platforms; the failure is ignored so the
                    // listener still starts.
                    _listener.Server.ExclusiveAddressUse = false;
                }
                catch
                {
                }

                _listener.Start();
                
                // Linked to the caller's token, so either that token or StopAsync's Cancel ends
                // the loop.
                _acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _acceptTask = Task.Run(() => AcceptConnectionsLoop(_acceptCts.Token), _acceptCts.Token);
                
                // No client exists yet; the connection is delivered later by the loop through
                // OnClientAccepted.
                return Task.FromResult<TcpClient?>(null);
            }
            catch (SocketException ex)
            {
                // The listener that failed to start is closed and dropped.
                _listener?.Stop();
                _listener = null;
                // Only a SocketException is caught here; it is rethrown wrapped, with the port in
                // the message.
                throw new Exception($"Failed to start server on port {_port}: {ex.Message}", ex);
            }
        }
    }
    
    private async Task AcceptConnectionsLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _listener != null && _shouldReconnect)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                    
                    lock (_stateLock)
                    {
                        // A peer is already held, so the newcomer is shut down and closed with a
                        // zero timeout. The finally disposes it on either branch before the loop
                        // continues.
                        if (_client != null)
                        {
                            try
                            {
                                client.Client.Shutdown(SocketShutdown.Both);
                                client.Client.Close(0);
                                continue;
                            }
                            catch
                            {
                                continue;
                            }
                            finally
                            {
                                client.Dispose();
                            }
                        }
                    }
                    
                    // Disables Nagle batching and sets 64 KB send and receive buffers, as the
                    // client side does.
                    client.NoDelay = true;
                    client.ReceiveBufferSize = 65536;
                    client.SendBufferSize = 65536;
                    
                    client.LingerState = new LingerOption(false, 0);
                    
                    OnClientAccepted(client, ct);
                }
                catch (OperationCanceledException) 
                { 
                    return; 
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    // A socket error during a stop ends the loop. Any other is reported through
                    // OnError and retried after one second, so a repeated fault does not spin.
                    if (_isStopping)
                        break;
                        
                    OnError(new Exception("Error accepting connection", ex));
                    
                    try 
                    { 
                        await Task.Delay(1000, ct).ConfigureAwait(false); 
                    } 
                    catch (OperationCanceledException) 
                    { 
                        return; 
                    }
                }
                catch (Exception ex)
                {
                    if (_isStopping)
                        break;
                        
                    OnError(new Exception("Unexpected error accepting connection", ex));
                    
                    try 
                    { 
                        await Task.Delay(1000, ct).ConfigureAwait(false); 
                    } 
                    catch (OperationCanceledException) 
                    { 
                        return; 
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }
    
    private void OnConnectionStateChanged(ConnectionState state)
    {
        // Skipped once StopAsync or Dispose has cleared _shouldReconnect.
        if ((state == ConnectionState.Disconnected || state == ConnectionState.Failed) 
            && _shouldReconnect)
        {
            lock (_stateLock)
            {
                // The accept loop checks _client under the same lock. Clearing it here lets the
                // loop accept the next peer instead of rejecting it.
                if (_client != null)
                {
                    try
                    {
                        // Shutdown is tried only on a connected socket; Close(0) then closes it
                        // with a zero timeout, and each step's errors are ignored so the fields
                        // are still cleared.
                        if (_client.Connected)
                        {
                            _client.Client.Shutdown(SocketShutdown.Both);
                        }
                        _client.Client.Close(0);
                    }
                    catch { }
                    try { _client.Dispose(); } catch { }
                    _client = null;
                }

                if (_stream != null)
                {
                    try { _stream.Close(); } catch { }
                    try { _stream.Dispose(); } catch { }
                    _stream = null;
                }
            }
        }
    }
    
    public override async Task StopAsync()
    {
        // The flags are set before anything is closed, so the socket errors and state events that
        // closing causes are treated as a stop.
        _isStopping = true;
        _shouldReconnect = false;

        // Cancel comes first so a pending AcceptTcpClientAsync sees the token; closing the
        // listener below also unblocks it.
        try { _acceptCts?.Cancel(); } catch { }

        // The listener is touched under the same lock as the accept setup in
        // ConnectAsync, so that closing it does not race with Start().
        lock (_listenerLock)
        {
            if (_listener != null)
            {
                try { _listener.Stop(); } catch (Exception) { }
                try
                {
                    if (_listener.Server != null)
                    {
                        _listener.Server.Close(0);
                        _listener.Server.Dispose();
                    }
                }
                catch (Exception) { }
                _listener = null;
            }
        }

        if (_acceptTask != null)
        {
            try
            {
                // Waits at most two seconds for the loop; the task reference is dropped either
                // way.
                await Task.WhenAny(_acceptTask, Task.Delay(2000)).ConfigureAwait(false);
            }
            catch (Exception) { }
            _acceptTask = null;
        }

        try { _acceptCts?.Dispose(); } catch { }
        _acceptCts = null;

        // The base stop runs last, after the listener is closed and the loop has been waited on.
        await base.StopAsync().ConfigureAwait(false);
    }
    
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _isStopping = true;
            _shouldReconnect = false;

            ConnectionStateChanged -= OnConnectionStateChanged;

            try
            {
                // StopAsync runs on the thread pool and the caller blocks at most five seconds;
                // failures and timeouts are swallowed so base disposal still runs.
                Task.Run(async () => await StopAsync().ConfigureAwait(false)).Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
            }
        }
        
        base.Dispose(disposing);
    }
}
