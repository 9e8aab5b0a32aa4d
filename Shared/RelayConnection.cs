using System.Net.Security;
using System.Net.Sockets;

namespace Shared;

/// <summary>One authenticated connection to the relay for one purpose, after the relay's hello.</summary>
public sealed class RelayConnection : IDisposable
{
    internal RelayConnection(TcpClient tcp, SslStream ssl, HelloMessage hello)
    {
        Tcp = tcp;
        Ssl = ssl;
        Hello = hello;
    }

    /// <summary>The socket: closing it aborts pending reads; its remote end point names the relay.</summary>
    public TcpClient Tcp { get; }
    /// <summary>The TLS stream that carries the frames (and, in a session, the end-to-end stream).</summary>
    public SslStream Ssl { get; }
    /// <summary>The relay's greeting, with this device's id there.</summary>
    public HelloMessage Hello { get; }

    public void Dispose()
    {
        try { Ssl.Dispose(); } catch (IOException) { }
        Tcp.Dispose();
    }
}
