/*
 * Integration tests run the TCP client and server transports against each other over loopback.
 * They check payloads with stream ids crossing both ways, the byte and frame counters, a server
 * that serves one client at a time, restart on the same port, connect timeout, auto-reconnect, and
 * recovery from a bad length prefix. The helpers pick a port, poll a condition until a deadline,
 * and connect a client and then wait until the server also reports Connected. Received data and
 * errors are collected in concurrent queues that the tests poll.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using AudioDuplex.Common;
using AudioDuplex.Infrastructure;
using AudioDuplex.Transport;

namespace AudioDuplex.Tests;

public class TcpTransportTests
{
    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port. The listener is stopped
    /// before returning so the transport under test can bind that same port.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The condition is checked before the deadline, so a condition that is already true returns at
    /// once. Otherwise it polls every 20 ms and fails the test through Assert.True after about 5 s
    /// instead of hanging.
    /// </summary>
    internal static void WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// The client's StartAsync returning does not prove the server has accepted, so this also waits
    /// on the server's state before a test sends anything.
    /// </summary>
    private static async Task<TcpClientTransport> ConnectClient(int port, TcpServerTransport server)
    {
        var client = new TcpClientTransport("127.0.0.1", port);
        await client.StartAsync(CancellationToken.None);
        WaitFor(() => server.State == ConnectionState.Connected);
        return client;
    }

    [Fact]
    public async Task PayloadsCrossBothWaysWithStreamIdAndAreCounted()
    {
        int port = FreePort();
        using var server = new TcpServerTransport(port);
        var atServer = new ConcurrentQueue<(AudioStreamId, byte[])>();
        var atClient = new ConcurrentQueue<(AudioStreamId, byte[])>();
        server.DataReceived += (id, data) => atServer.Enqueue((id, data));
        await server.StartAsync(CancellationToken.None);
        using var client = await ConnectClient(port, server);
        client.DataReceived += (id, data) => atClient.Enqueue((id, data));

        // Each side sends once and the wait needs exactly one item per queue, so a duplicated
        // delivery would leave the count above 1 and time out.
        await client.SendAsync(AudioStreamId.ClientToServer, new byte[] { 1, 2, 3 }, CancellationToken.None);
        await server.SendAsync(AudioStreamId.ServerToClient, new byte[] { 4, 5 }, CancellationToken.None);
        WaitFor(() => atServer.Count == 1 && atClient.Count == 1);

        Assert.True(atServer.TryPeek(out var fromClient));
        Assert.Equal(AudioStreamId.ClientToServer, fromClient.Item1);
        Assert.Equal(new byte[] { 1, 2, 3 }, fromClient.Item2);
        Assert.True(atClient.TryPeek(out var fromServer));
        Assert.Equal(AudioStreamId.ServerToClient, fromServer.Item1);
        Assert.Equal(new byte[] { 4, 5 }, fromServer.Item2);

        // 4 prefix bytes, 1 stream id byte, then the payload.
        var clientMetrics = client.GetMetrics()!;
        var serverMetrics = server.GetMetrics()!;
        // Client: it sends 3 payload bytes, giving 4 + 1 + 3 = 8 bytes, and receives 2 payload
        // bytes, giving 4 + 1 + 2 = 7 bytes. The server's figures are the mirror image.
        Assert.Equal((8, 1, 7, 1), (clientMetrics.BytesSent, clientMetrics.FramesSent, clientMetrics.BytesReceived, clientMetrics.FramesReceived));
        Assert.Equal((7, 1, 8, 1), (serverMetrics.BytesSent, serverMetrics.FramesSent, serverMetrics.BytesReceived, serverMetrics.FramesReceived));
    }

    [Fact]
    public async Task ServerServesOneClientAtATimeThenTakesTheNext()
    {
        int port = FreePort();
        using var server = new TcpServerTransport(port);
        var atServer = new ConcurrentQueue<byte>();
        server.DataReceived += (_, data) => atServer.Enqueue(data[0]);
        await server.StartAsync(CancellationToken.None);
        var first = await ConnectClient(port, server);

        // While the first client holds the server, this one is expected to end Disconnected or
        // Failed. Its StartAsync may throw instead of returning, so any exception is swallowed and
        // only the final state is checked.
        using var second = new TcpClientTransport("127.0.0.1", port);
        try { await second.StartAsync(CancellationToken.None); } catch (Exception) { }
        WaitFor(() => second.State is ConnectionState.Disconnected or ConnectionState.Failed);

        await first.SendAsync(AudioStreamId.ClientToServer, new byte[] { 1 }, CancellationToken.None);
        WaitFor(() => atServer.Contains((byte)1));

        // Closing the first client should return the server to Disconnected. The third client then
        // proves the server accepts a new connection after that.
        await first.StopAsync();
        first.Dispose();
        WaitFor(() => server.State == ConnectionState.Disconnected);

        using var third = await ConnectClient(port, server);
        await third.SendAsync(AudioStreamId.ClientToServer, new byte[] { 3 }, CancellationToken.None);
        WaitFor(() => atServer.Contains((byte)3));
    }

    [Fact]
    public async Task ServerStoppedAndStartedAgainAcceptsAClient()
    {
        int port = FreePort();
        using var server = new TcpServerTransport(port);
        await server.StartAsync(CancellationToken.None);
        // Stopping and starting again must bind the same port a second time, which the client
        // connection below confirms.
        await server.StopAsync();
        await server.StartAsync(CancellationToken.None);

        using var client = await ConnectClient(port, server);
    }

    [Fact]
    public async Task ClientStartedAgainAfterThePeerClosedReleasesTheOldConnection()
    {
        // A bare TcpListener plays the peer so the test controls the server end of each socket
        // directly.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClientTransport("127.0.0.1", port);
        await client.StartAsync(CancellationToken.None);
        using var first = await listener.AcceptTcpClientAsync();
        // Shutting down the send side makes the client read the end of the stream, which should
        // move it to Disconnected.
        first.Client.Shutdown(SocketShutdown.Send);
        WaitFor(() => client.State == ConnectionState.Disconnected);

        // Starting again opens a second connection. The check below requires the first socket to
        // be closed as part of this.
        await client.StartAsync(CancellationToken.None);
        using var second = await listener.AcceptTcpClientAsync();
        listener.Stop();

        // The old connection is closed, so its far end reads the end of the stream.
        Assert.Equal(0, await first.Client.ReceiveAsync(new byte[1]).WaitAsync(TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task ClientFailsWithTimeoutWhenServerDoesNotAnswer()
    {
        // A listener whose backlog is already full leaves the next connect unanswered.
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(0);
        int port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        using var filler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // This connection is never accepted, so it occupies the listener's queue.
        filler.Connect(IPAddress.Loopback, port);

        using var client = new TcpClientTransport("127.0.0.1", port, connectionTimeoutMs: 300);
        Exception? reported = null;
        client.ErrorOccurred += ex => reported = ex;

        // The timeout shows up three ways: as the thrown exception, as the Failed state, and
        // through ErrorOccurred.
        await Assert.ThrowsAsync<TimeoutException>(() => client.StartAsync(CancellationToken.None));
        Assert.Equal(ConnectionState.Failed, client.State);
        Assert.IsType<TimeoutException>(reported);
    }

    [Fact]
    public async Task AutoReconnectingClientConnectsOnceServerComesUp()
    {
        int port = FreePort();
        using var client = new TcpClientTransport("127.0.0.1", port, connectionTimeoutMs: 500, autoReconnect: true, reconnectDelayMs: 100);
        // Nothing listens on the port yet, so the first attempt throws SocketException. With
        // autoReconnect the client keeps trying every 100 ms until the server below comes up.
        await Assert.ThrowsAnyAsync<SocketException>(() => client.StartAsync(CancellationToken.None));

        using var server = new TcpServerTransport(port);
        await server.StartAsync(CancellationToken.None);
        WaitFor(() => client.State == ConnectionState.Connected && server.State == ConnectionState.Connected);
        await client.StopAsync();
    }

    [Fact]
    public async Task BadLengthPrefixIsReportedAndLaterFramesStillArrive()
    {
        int port = FreePort();
        using var server = new TcpServerTransport(port);
        var errors = new ConcurrentQueue<Exception>();
        var received = new ConcurrentQueue<byte[]>();
        server.ErrorOccurred += errors.Enqueue;
        server.DataReceived += (_, data) => received.Enqueue(data);
        await server.StartAsync(CancellationToken.None);

        using var raw = new TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, port);
        var stream = raw.GetStream();
        // A four-byte zero length prefix followed by a stray byte. The server reports it as
        // InvalidDataException rather than dropping the connection.
        await stream.WriteAsync(new byte[] { 0, 0, 0, 0, 9 });
        WaitFor(() => errors.Any(e => e is InvalidDataException));

        // The frame carries the stream id byte and then 42. The handler receives only the payload
        // after the stream id, which is why the check expects just 42.
        await stream.WriteAsync(LengthPrefixedFramer.Frame(new byte[] { (byte)AudioStreamId.Control, 42 }));
        WaitFor(() => received.Count == 1);
        Assert.True(received.TryPeek(out var payload));
        Assert.Equal(new byte[] { 42 }, payload);
        // The connection survives the bad prefix, and it is counted exactly once in ReceiveErrors.
        Assert.Equal(ConnectionState.Connected, server.State);
        Assert.Equal(1, server.GetMetrics()!.ReceiveErrors);
    }
}
