using System.Net;
using System.Net.Sockets;

namespace RemoteClient.Services;

/// <summary>
/// A local port the viewer listens on: each connection accepted there becomes a tunnel to
/// <see cref="Host"/>:<see cref="Port"/> as the host sees it. Made by
/// <see cref="ViewerSession.StartForward"/>, ended by <see cref="ViewerSession.StopForward"/>.
/// </summary>
public sealed class TunnelForward
{
    readonly object _gate = new();
    readonly HashSet<TunnelPipe> _pipes = new();
    int _active;
    long _total;
    volatile string? _lastError;
    bool _stopped;

    internal TunnelForward(TcpListener listener, string host, int port)
    {
        Listener = listener;
        Host = host;
        Port = port;
        // The port actually bound: 0 asks the system for a free one.
        LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    internal TcpListener Listener { get; }
    internal string Host { get; }
    internal int Port { get; }

    public int LocalPort { get; }

    /// <summary>Connections open now, including those still waiting for the host's answer.</summary>
    public int Active => Volatile.Read(ref _active);

    /// <summary>Connections accepted since the forward started.</summary>
    public long Total => Interlocked.Read(ref _total);

    /// <summary>Why the last connection could not be opened on the host, or null after a success.</summary>
    public string? LastError
    {
        get => _lastError;
        internal set => _lastError = value;
    }

    internal bool Stopped
    {
        get { lock (_gate) return _stopped; }
    }

    internal void Accepted()
    {
        Interlocked.Increment(ref _active);
        Interlocked.Increment(ref _total);
    }

    internal void Ended() => Interlocked.Decrement(ref _active);

    /// <summary>Adds a running tunnel; false when the forward has stopped meanwhile.</summary>
    internal bool Add(TunnelPipe pipe)
    {
        lock (_gate)
        {
            if (_stopped) return false;
            _pipes.Add(pipe);
            return true;
        }
    }

    internal void Remove(TunnelPipe pipe)
    {
        lock (_gate) _pipes.Remove(pipe);
    }

    /// <summary>Stops listening and ends every tunnel; <paramref name="notifyHost"/> closes them on the host too.</summary>
    internal void Stop(bool notifyHost)
    {
        TunnelPipe[] pipes;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            pipes = _pipes.ToArray();
            _pipes.Clear();
        }
        try { Listener.Stop(); } catch (SocketException) { }
        foreach (var pipe in pipes) pipe.Abort(notifyHost);
    }
}
