using System.Net.Sockets;
using AudioDuplex.Common;
using AudioDuplex.Infrastructure;

namespace AudioDuplex.Transport;

/// <summary>
/// Abstract base class for TCP-based audio transports with length-prefixed framing.
/// Implements common networking logic for both server and client scenarios.
/// </summary>
public abstract class TcpAudioTransportBase : IAudioTransport
{
    // Protected fields for subclass access
    protected TcpClient? _client;
    protected NetworkStream? _stream;
    private const int MaxReceiveBufferSize = 1024 * 1024; // 1 MB
    private const int InitialBufferSize = 131072; // 128 KB
    // Thread synchronization
    protected readonly object _stateLock = new();
    private readonly byte[] _rxBuffer = new byte[65536];
    private byte[] _accum = new byte[InitialBufferSize];
    private int _accumCount = 0;

    // Thread-safe send operations
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // Connection lifecycle management
    private CancellationTokenSource? _cts;
    private Task? _rxTask;
    private ConnectionState _state = ConnectionState.Disconnected;
    private bool _disposed;
    private DateTime _lastStateChangeUtc = DateTime.UtcNow;

    // Connection health tracking
    private long _disconnectCount = 0;
    private long _connectionAttempts = 0;
    private long _successfulConnections = 0;
    private string? _lastConnectionError;

    // Frame abuse protection
    private int _consecutiveOversizedFrames = 0;
    private const int MaxConsecutiveOversizedFrames = 5;

    // Metrics and telemetry
    private ConnectionMetrics? _metrics;

    /// <summary>
    /// Abstract method for establishing connection (server accepts, client connects).
    /// </summary>
    protected abstract Task<TcpClient?> ConnectAsync(CancellationToken ct);

    /// <inheritdoc />
    public event Action<AudioStreamId, byte[]>? DataReceived;

    /// <inheritdoc />
    public event Action<ConnectionState>? ConnectionStateChanged;

    /// <inheritdoc />
    public event Action<Exception>? ErrorOccurred;

    /// <inheritdoc />
    public ConnectionState State
    {
        get
        {
            lock (_stateLock)
            {
                return _state;
            }
        }
        private set
        {
            bool isChanging = false;
            // Reset metrics on new connection
            var newMetrics = value == ConnectionState.Connected ? new ConnectionMetrics() : null;

            lock (_stateLock)
            {
                // Only a real transition counts or raises an event. Setting the current state
                // again changes no counter and fires nothing.
                if (_state != value)
                {
                    // Track health metrics
                    if (_state == ConnectionState.Connected && value != ConnectionState.Connected)
                    {
                        // Leaving Connected for any other state, Failed or Connecting included,
                        // counts as one disconnect.
                        _disconnectCount++;
                    }
                    if (value == ConnectionState.Connecting)
                    {
                        _connectionAttempts++;
                    }
                    if (value == ConnectionState.Connected)
                    {
                        _successfulConnections++;
                    }

                    _state = value;
                    _lastStateChangeUtc = DateTime.UtcNow;
                    isChanging = true;

                    // Create metrics instances atomically with state change (inside lock)
                    if (value == ConnectionState.Connected)
                    {
                        // Metrics are swapped in the same lock as the state, so GetMetrics never
                        // pairs a fresh connection with the previous connection's counters.
                        _metrics = newMetrics;
                    }
                    else if (value == ConnectionState.Disconnected)
                    {
                        // Failed keeps the last connection's metrics readable. Only Disconnected
                        // clears them.
                        _metrics = null;
                    }
                }
            }

            if (isChanging)
            {
                // Copying the delegate to a local means an unsubscribe between the null check and
                // the call cannot leave a null to invoke.
                var evt = ConnectionStateChanged;
                if (evt != null)
                {
                    try
                    {
                        evt(value);
                    }
                    catch (Exception ex)
                    {
                        // A throwing ErrorOccurred handler is swallowed here so a state change can
                        // never throw out of the setter.
                        try { ErrorOccurred?.Invoke(new Exception("Error in ConnectionStateChanged handler", ex)); } catch { /* Logging failure */ }
                    }
                }
            }
        }
    }

    /// <inheritdoc />
    public long DisconnectCount
    {
        get
        {
            lock (_stateLock) return _disconnectCount;
        }
    }

    /// <inheritdoc />
    public long ConnectionAttempts
    {
        get
        {
            lock (_stateLock) return _connectionAttempts;
        }
    }

    /// <inheritdoc />
    public long SuccessfulConnections
    {
        get
        {
            lock (_stateLock) return _successfulConnections;
        }
    }

    /// <inheritdoc />
    public DateTime LastStateChangeUtc
    {
        get
        {
            lock (_stateLock) return _lastStateChangeUtc;
        }
    }

    /// <inheritdoc />
    public string? LastConnectionError
    {
        get
        {
            lock (_stateLock) return _lastConnectionError;
        }
    }

    /// <inheritdoc />
    public ConnectionMetrics? GetMetrics()
    {
        lock (_stateLock)
        {
            return _metrics;
        }
    }

    /// <inheritdoc />
    public virtual async Task StartAsync(CancellationToken ct)
    {
        ThrowIfDisposed();

        // Start is allowed only from Disconnected. After Failed, StopAsync must run first, because
        // it ends in Disconnected.
        if (State != ConnectionState.Disconnected)
            throw new InvalidOperationException($"Cannot start in state {State}");

        // Entering Connecting is what increments ConnectionAttempts, once per StartAsync call.
        State = ConnectionState.Connecting;
        // A start after a peer's disconnect or a null connect result has had no StopAsync to
        // dispose the previous source.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // A null client means no peer was obtained. That path returns to Disconnected without
            // recording an error.
            var tcp = await ConnectAsync(_cts.Token).ConfigureAwait(false);
            if (tcp != null)
            {
                OnClientAccepted(tcp, _cts.Token);
                // State transitions to Connected inside OnClientAccepted
            }
            else
            {
                State = ConnectionState.Disconnected;
            }
        }
        catch (Exception ex)
        {
            // Connection setup failed - properly attribute the error
            lock (_stateLock)
            {
                _lastConnectionError = ex.Message;
            }
            State = ConnectionState.Failed;
            ErrorOccurred?.Invoke(ex);
            // The exception is rethrown after the state and error are recorded, so the caller
            // still sees the failure.
            throw;
        }
    }

    /// <inheritdoc />
    public async Task SendAsync(AudioStreamId streamId, byte[] payload, CancellationToken ct)
    {
        ThrowIfDisposed();

        // An empty or null payload sends no frame at all, so the peer never receives a frame that
        // carries only the stream id.
        if (payload == null || payload.Length == 0)
            return;

        // Sends made while not Connected are dropped silently rather than queued.
        if (State != ConnectionState.Connected)
            return;

        // The semaphore keeps whole frames from different callers from interleaving on the stream.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stream = _stream;
            if (stream == null || !stream.CanWrite)
                return;

            // Wire format: [streamId (1 byte)] + [payload]
            var message = new byte[1 + payload.Length];
            // The stream id travels as a single byte, ahead of the payload and inside the
            // length-prefixed frame.
            message[0] = (byte)streamId;
            Buffer.BlockCopy(payload, 0, message, 1, payload.Length);

            // Frame with length prefix for message boundary detection
            var framed = LengthPrefixedFramer.Frame(message);

            // Single write operation for entire frame to prevent partial frame issues
            await stream.WriteAsync(framed, 0, framed.Length, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            
            // Record bytes sent
            _metrics?.RecordBytesSent(framed.Length);
            _metrics?.RecordFrameSent();
        }
        catch (ObjectDisposedException)
        {
            // Stream was closed during shutdown (expected)
            _metrics?.RecordSendError();
            // A disposed stream is treated as a disconnect and is not rethrown. IO and socket
            // errors below are rethrown to the caller.
            HandleDisconnect("Stream was disposed");
        }
        catch (IOException ex)
        {
            // Network IO error - likely peer disconnection or network failure
            _metrics?.RecordSendError();
            HandleConnectionError(ex);
            throw;
        }
        catch (SocketException ex)
        {
            // Socket-level error (connection reset, peer close, etc.)
            _metrics?.RecordSendError();
            HandleConnectionError(ex);
            throw;
        }
        catch (Exception ex)
        {
            // Catch-all for unexpected errors
            _metrics?.RecordSendError();
            HandleConnectionError(ex);
            throw;
        }
        finally
        {
            // The semaphore is released on every path, including the early return when the stream
            // is gone.
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Background receive loop: reads data from TCP stream and parses framed messages.
    /// </summary>
    private async Task ReceiveLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var stream = _stream;
                if (stream == null || !stream.CanRead)
                    break;

                // Each read brings in at most 64 KB. Frame boundaries are found only by the
                // accumulation buffer below.
                int bytesRead = await stream.ReadAsync(_rxBuffer, 0, _rxBuffer.Length, ct)
                    .ConfigureAwait(false);

                // Zero bytes means graceful closure by remote peer
                if (bytesRead <= 0)
                {
                    // A read of zero bytes means the peer shut down its side, so this counts as
                    // Disconnected, not Failed.
                    HandleDisconnect("Remote peer closed connection");
                    return;
                }

                // Record bytes received
                _metrics?.RecordBytesReceived(bytesRead);

                // Accumulate received data into accumulation buffer
                if (!TryEnsureCapacity(_accumCount + bytesRead))
                {
                    // Everything accumulated so far is thrown away along with this chunk. Five
                    // such chunks in a row end the connection.
                    _consecutiveOversizedFrames++;
                    _accumCount = 0;
                    // Give up after too many consecutive oversized frames (possible attack or misconfigured peer)
                    if (_consecutiveOversizedFrames >= MaxConsecutiveOversizedFrames)
                    {
                        ErrorOccurred?.Invoke(new InvalidDataException(
                            $"Repeated oversized frames ({_consecutiveOversizedFrames} consecutive). " +
                            $"Possible protocol error or attack. Disconnecting."));
                        HandleDisconnect("Repeated oversized frames");
                        return;
                    }
                    continue;  // Skip this chunk, will resync on next complete frame
                }
                // Any chunk that fits resets the run of oversized chunks, so only consecutive
                // overflows count toward the limit.
                _consecutiveOversizedFrames = 0;  // Reset counter on successful receive
                Buffer.BlockCopy(_rxBuffer, 0, _accum, _accumCount, bytesRead);
                _accumCount += bytesRead;

                // Parse as many complete frames as available in accumulation buffer
                while (TryParseNextFrame()) { /* continue parsing */ }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation
        }
        catch (ObjectDisposedException)
        {
            // Stream/client was closed during shutdown (expected)
        }
        catch (IOException ex) when (ex.InnerException is SocketException)
        {
            // Network error during read
            HandleConnectionError(ex);
        }
        catch (SocketException ex)
        {
            // Socket-level error (connection reset, etc.)
            HandleConnectionError(ex);
        }
        catch (Exception ex)
        {
            // Catch-all for unexpected errors during receive
            HandleConnectionError(ex);
        }
    }

    /// <summary>
    /// Attempts to parse one complete frame from the accumulation buffer.
    /// Returns true if a complete frame was extracted and can be parsed further.
    /// </summary>
    private bool TryParseNextFrame()
    {
        // _accum is passed by ref, so the framer may hand back a different array. Only _accumCount
        // bytes of it are valid.
        var result = LengthPrefixedFramer.TryReadFrame(ref _accum, _accumCount, out byte[]? message, out int consumedCount);
        
        // Handle different result types
        switch (result)
        {
            case LengthPrefixedFramer.ReadResult.Incomplete:
                // Need more data - return to caller to read and continue
                return false;
                
            case LengthPrefixedFramer.ReadResult.InvalidLength:
                // Invalid frame - reset buffer and resync from network stream
                _metrics?.RecordReceiveError();
                try 
                { 
                    ErrorOccurred?.Invoke(new InvalidDataException("Invalid frame length prefix — buffer reset"));
                } 
                catch { /* Handler failure */ }
                
                // Discarding the whole buffer also drops any later frames that were already
                // received, so parsing restarts at the next read.
                _accumCount = 0;
                return false;

            case LengthPrefixedFramer.ReadResult.Success:
                // Frame successfully extracted - handle it
                if (message != null && message.Length >= 1)  // Ensure at least streamId byte
                {
                    try
                    {
                        var streamId = (AudioStreamId)message[0];
                        // A message holding only the stream id yields an empty payload, which is
                        // still delivered.
                        var payload = new byte[message.Length - 1];
                        Buffer.BlockCopy(message, 1, payload, 0, payload.Length);

                        // Record frame received
                        _metrics?.RecordFrameReceived();

                        // Invoke DataReceived event with error isolation
                        var evt = DataReceived;
                        if (evt != null)
                        {
                            try
                            {
                                // Handlers run on the receive loop task, so a slow handler delays
                                // all further reads.
                                evt(streamId, payload);
                            }
                            catch (Exception handlerEx)
                            {
                                // Handler raised an exception - isolate and report it
                                // Record handler error
                                _metrics?.RecordReceiveError();
                                try { ErrorOccurred?.Invoke(new Exception("Error in DataReceived handler", handlerEx)); } catch { /* Logging failure */ }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Malformed frame processing - report but don't disconnect
                        // Record processing error
                        _metrics?.RecordReceiveError();
                        try { ErrorOccurred?.Invoke(new Exception("Error processing received data", ex)); } catch { /* Logging failure */ }
                    }
                }
                
                // Shift buffer to reuse space from consumed frame
                ShiftLeft(consumedCount);
                
                // Return true if there might be more data to process
                // Otherwise caller will read more from socket
                return true;

            default:
                // Unknown result (should not happen)
                _accumCount = 0;
                return false;
        }
    }

    /// <summary>
    /// Called by derived classes when a client connection is ready.
    /// Sets up the stream and begins receive loop.
    /// </summary>
    protected void OnClientAccepted(TcpClient client, CancellationToken ct)
    {
        // Once Dispose has begun, a late connection is closed here and never becomes _client.
        if (_disposed)
        {
            // Transport shutting down — discard the new connection instead of
            // corrupting shared state and leaking resources.
            client.Dispose();
            return;
        }
        
        // Wait for the previous receive loop task to complete before clearing _accumCount.
        // This prevents a race condition where the old loop is still reading data while
        // we're resetting the buffer for the new connection.
        if (_rxTask != null && !_rxTask.IsCompleted)
        {
            // The wait is capped at 500 ms. If the old loop is still running after that, the reset
            // below goes ahead anyway.
            _rxTask.Wait(TimeSpan.FromMilliseconds(500));
        }

        lock (_stateLock)
        {
            _accumCount = 0;  // Safe now — receive loop for old client is stopped
            // A peer's disconnect leaves the previous client and stream in place; they are
            // released before the new ones take over.
            try { _stream?.Dispose(); } catch { }
            try { _client?.Dispose(); } catch { }
            _client = client;
            _stream = client.GetStream();
            // The setter locks _stateLock again, which Monitor allows on the same thread, so
            // ConnectionStateChanged handlers run here while this thread still holds _stateLock.
            State = ConnectionState.Connected;
        }

        // Start background receive loop
        StartReceiveLoop(ct);
    }

    /// <summary>
    /// Starts the background task that receives data from the TCP stream.
    /// </summary>
    private void StartReceiveLoop(CancellationToken ct)
    {
        // Passing ct to Task.Run means the loop never starts if the token is already cancelled.
        _rxTask = Task.Run(() => ReceiveLoop(ct), ct);
    }

    /// <summary>
    /// Ensures the accumulation buffer has at least the specified capacity.
    /// Resizes if necessary (capped at MaxReceiveBufferSize).
    /// Returns false if allocation failed, true otherwise.
    /// </summary>
    private bool TryEnsureCapacity(int needed)
    {
        // Worked example: starting from 131072 bytes, growth goes 262144, then 524288, then
        // 1048576. A need of 200000 grows the buffer to 262144.
        if (_accum.Length >= needed)
            return true;
        
        // Anything above 1 MB is refused outright. With 64 KB reads, this trips once roughly 1 MB
        // has accumulated without a complete frame.
        if (needed > MaxReceiveBufferSize)
        {
            // Frame length exceeds our hard limit
            return false;
        }
        
        // Resize to double the current size or needed size, whichever is larger
        int newSize = Math.Max(_accum.Length * 2, needed);
        if (newSize > MaxReceiveBufferSize)
            newSize = MaxReceiveBufferSize;
        
        if (newSize < needed)
        {
            // Can't fit this frame - shouldn't happen due to check above
            return false;
        }
        
        try
        {
            Array.Resize(ref _accum, newSize);
            return true;
        }
        catch (OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shifts the contents of the accumulation buffer left by 'count' bytes.
    /// Used after successfully parsing a complete frame.
    /// </summary>
    private void ShiftLeft(int count)
    {
        // A count of zero, a negative count, or one larger than the held data leaves the buffer
        // untouched.
        if (count > 0 && count <= _accumCount)
        {
            // BlockCopy copes with the overlapping source and destination in the same array. For
            // example, with 100 bytes held and 30 consumed, bytes 30..99 move to 0..69.
            Buffer.BlockCopy(_accum, count, _accum, 0, _accumCount - count);
            _accumCount -= count;
        }
    }

    /// <summary>
    /// Handles clean disconnection (e.g., remote peer closed).
    /// </summary>
    private void HandleDisconnect(string reason)
    {
        // Guard against reacting to disconnects after we've already begun shutdown.
        if (State == ConnectionState.Disconnected)
            return;
        
        // The reason is stored before the state change, so ConnectionStateChanged handlers can
        // already read it from LastConnectionError.
        lock (_stateLock)
        {
            _lastConnectionError = reason;
        }
        State = ConnectionState.Disconnected;
        try 
        { 
            ErrorOccurred?.Invoke(new Exception("Connection lost: " + reason));
        } 
        catch { /* Ignore handler errors */ }
    }

    /// <summary>
    /// Handles unexpected connection errors (I/O exceptions, socket errors).
    /// </summary>
    private void HandleConnectionError(Exception ex)
    {
        // An error that follows a disconnect or an earlier failure is ignored, so the first cause
        // stays in LastConnectionError.
        if (State == ConnectionState.Failed || State == ConnectionState.Disconnected)
            return; // Already handling
        
        lock (_stateLock)
        {
            _lastConnectionError = ex.Message;
        }
        State = ConnectionState.Failed;
        OnError(ex);
    }

    /// <summary>
    /// Called by derived classes or internally when an error occurs.
    /// </summary>
    protected void OnError(Exception ex)
    {
        try
        {
            ErrorOccurred?.Invoke(ex);
        }
        catch (Exception)
        {
            // Failsafe: ignore handler errors
        }
    }

    /// <inheritdoc />
    public virtual async Task StopAsync()
    {
        // After Dispose, StopAsync does nothing and leaves the state as it was.
        if (_disposed) return;

        // Cancel the linked token first to stop ConnectAsync and accepting new connections.
        try { _cts?.Cancel(); } catch { /* ignore */ }

        // Close stream/client to unblock the receive loop immediately.
        lock (_stateLock) { try { _stream?.Close(); } catch { } }

        // Now wait for the receive loop to finish (it will get an exception and exit).
        if (_rxTask != null)
        {
            try
            {
                // Give the loop 2 seconds to exit gracefully, then move on.
                await Task.WhenAny(_rxTask, Task.Delay(2000)).ConfigureAwait(false);
            }
            catch { /* ignore */ }
        }

        lock (_stateLock)
        {
            try { _stream?.Dispose(); } catch { }
            _stream = null;

            try { _client?.Close(); } catch { }
            try { _client?.Dispose(); } catch { }
            _client = null;
        }

        try { _cts?.Dispose(); } catch { }
        _cts = null;

        // Disconnected is set last, so handlers see it only after the stream and client are
        // released, and StartAsync may then run again.
        State = ConnectionState.Disconnected;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Virtual Dispose pattern for subclasses
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        // The flag is set before any teardown so that OnClientAccepted, SendAsync and StartAsync
        // all refuse work from this point on.
        _disposed = true;

        if (disposing)
        {
            try { _cts?.Cancel(); } catch { }
            // Close stream first to unblock receive loop.
            lock (_stateLock) { try { _stream?.Close(); } catch { } }
            // Wait for receive loop to exit so no buffer access races the resets below.
            if (_rxTask != null && !_rxTask.IsCompleted)
            {
                // Wait may throw an AggregateException carrying the loop's fault. It is ignored,
                // as is a timeout after one second.
                try { _rxTask.Wait(TimeSpan.FromSeconds(1)); } catch { /* ignore */ }
            }
            lock (_stateLock)
            {
                try { _stream?.Dispose(); } catch { }
                try { _client?.Dispose(); } catch { }
                _stream = null;
                _client = null;
            }
            // Once the semaphore is disposed, any later SendAsync is stopped by ThrowIfDisposed
            // before it reaches the semaphore.
            try { _cts?.Dispose(); _sendLock.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Throws ObjectDisposedException if this instance has been disposed.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(GetType().Name);
    }
}
