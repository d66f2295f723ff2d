/*
 * Lists the connection states the TCP transports report.
 */
namespace AudioDuplex.Transport;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}
