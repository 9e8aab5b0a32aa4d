using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Shared;

namespace RemoteClient.Services;

// The viewer's end of port forwarding: a local listener per forward, one tunnel per accepted
// connection, carried through TunnelPipe like the host's TunnelMux.
public sealed partial class ViewerSession
{
    readonly object _tunnelGate = new();
    readonly List<TunnelForward> _forwards = new();
    readonly ConcurrentDictionary<int, TunnelPipe> _tunnels = new();
    /// <summary>Accepted connections waiting for the host's "tunnel-opened".</summary>
    readonly ConcurrentDictionary<int, (TunnelForward Forward, TcpClient Client)> _tunnelOpens = new();
    int _nextTunnelId;
    long _tunnelBytesSent;
    long _tunnelBytesReceived;
    /// <summary>Set once the host has refused tunnels for this session; later forwards fail at once.</summary>
    RemoteException? _tunnelRefusal;
    /// <summary>What the host's screen-info says; true until it has said.</summary>
    volatile bool _hostAllowsTunnels = true;
    /// <summary>Set by <see cref="CloseExtras"/>: tunnels, terminals and file transfers are over.</summary>
    volatile bool _extrasClosed;

    /// <summary>Tunnel bytes sent to the host this session.</summary>
    public long TunnelBytesSent => Interlocked.Read(ref _tunnelBytesSent);

    /// <summary>Tunnel bytes received from the host this session.</summary>
    public long TunnelBytesReceived => Interlocked.Read(ref _tunnelBytesReceived);

    /// <summary>A forward started or stopped, or a tunnel opened, failed or closed (any thread).</summary>
    public event Action? ForwardsChanged;

    /// <summary>
    /// Listens on 127.0.0.1:<paramref name="localPort"/> (0 = any free port) and forwards every
    /// connection to <paramref name="host"/>:<paramref name="port"/> as the host sees it.
    /// </summary>
    /// <exception cref="SocketException">The local port cannot be opened.</exception>
    /// <exception cref="RemoteException">The host does not allow tunnels, or the session has ended.</exception>
    public TunnelForward StartForward(int localPort, string host, int port)
    {
        ThrowIfTunnelsClosed();
        var listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        var forward = new TunnelForward(listener, host, port);
        lock (_tunnelGate)
        {
            if (_extrasClosed)
            {
                listener.Stop();
                throw new RemoteException(L.T("client.tunnel.sessionEnded"), null);
            }
            _forwards.Add(forward);
        }
        _ = AcceptTunnelsAsync(forward);
        ForwardsChanged?.Invoke();
        return forward;
    }

    /// <summary>Stops listening and closes the forward's tunnels here and on the host.</summary>
    public void StopForward(TunnelForward forward)
    {
        lock (_tunnelGate)
            if (!_forwards.Remove(forward)) return;
        forward.Stop(notifyHost: true);
        // Connections still waiting for the host end here; a late "opened" for them is closed again.
        foreach (var (id, open) in _tunnelOpens)
            if (open.Forward == forward && _tunnelOpens.TryRemove(id, out _))
            {
                open.Client.Dispose();
                forward.Ended();
            }
        ForwardsChanged?.Invoke();
    }

    void ThrowIfTunnelsClosed()
    {
        if (_extrasClosed) throw new RemoteException(L.T("client.tunnel.sessionEnded"), null);
        if (Volatile.Read(ref _tunnelRefusal) is { } refused) throw new RemoteException(refused.Message, refused.Key);
        if (!_hostAllowsTunnels) throw new RemoteException(L.T("client.hostsvc.tunnelNotAllowed"), "client.hostsvc.tunnelNotAllowed");
    }

    async Task AcceptTunnelsAsync(TunnelForward forward)
    {
        while (true)
        {
            TcpClient client;
            try { client = await forward.Listener.AcceptTcpClientAsync(_ct); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
            {
                return;  // stopped, or the session ended
            }
            if (forward.Stopped)
            {
                client.Dispose();
                return;
            }
            var id = Interlocked.Increment(ref _nextTunnelId);
            forward.Accepted();
            _tunnelOpens[id] = (forward, client);
            ForwardsChanged?.Invoke();
            try
            {
                await SendJsonAsync(new TunnelOpenMessage(id, forward.Host, forward.Port));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
            {
                if (_tunnelOpens.TryRemove(id, out _))
                {
                    client.Dispose();
                    forward.Ended();
                    ForwardsChanged?.Invoke();
                }
            }
        }
    }

    /// <summary>A <see cref="FrameType.Tunnel"/> frame: <c>[int32 LE id][data]</c>. Queued, never blocks.</summary>
    void HandleTunnelData(byte[] payload)
    {
        if (payload.Length < 4) return;
        if (_tunnels.TryGetValue(BinaryPrimitives.ReadInt32LittleEndian(payload), out var pipe)) pipe.Receive(payload);
    }

    void HandleTunnelControl(string kind, byte[] payload)
    {
        switch (kind)
        {
            case "tunnel-opened":
                HandleTunnelOpened(Json.Deserialize<TunnelOpenedMessage>(payload));
                break;
            case "tunnel-ack":
                var ack = Json.Deserialize<TunnelAckMessage>(payload);
                if (_tunnels.TryGetValue(ack.Id, out var acked)) acked.Acknowledge(ack.Bytes);
                break;
            case "tunnel-close":
                var close = Json.Deserialize<TunnelCloseMessage>(payload);
                if (_tunnels.TryGetValue(close.Id, out var closed)) closed.PeerClosed();
                break;
        }
    }

    /// <summary>
    /// Runs on the read loop, so the pipe is in <see cref="_tunnels"/> before the host's first data
    /// frame (which follows "opened") is dispatched.
    /// </summary>
    void HandleTunnelOpened(TunnelOpenedMessage message)
    {
        if (!_tunnelOpens.TryRemove(message.Id, out var open))
        {
            // Stopped while waiting: the host has the socket open, so close it there.
            if (message.Error == null && message.ErrorKey == null)
                _ = SendTunnelCloseAsync(new TunnelCloseMessage(message.Id));
            return;
        }
        var (forward, client) = open;
        if (message.Error != null || message.ErrorKey != null)
        {
            client.Dispose();
            var reason = L.Localize(message.Error, message.ErrorKey, message.ErrorArgs);
            forward.LastError = reason;
            if (message.ErrorKey == "client.hostsvc.tunnelNotAllowed")
                Volatile.Write(ref _tunnelRefusal, new RemoteException(reason, message.ErrorKey));
            forward.Ended();
            ForwardsChanged?.Invoke();
            return;
        }

        var pipe = new TunnelPipe(message.Id, client,
            data => SendFrameAsync(FrameType.Tunnel, data),
            ack => SendJsonAsync(ack),
            close => SendJsonAsync(close),
            finished =>
            {
                _tunnels.TryRemove(new KeyValuePair<int, TunnelPipe>(finished.Id, finished));
                forward.Remove(finished);
                forward.Ended();
                ForwardsChanged?.Invoke();
            },
            sent => Interlocked.Add(ref _tunnelBytesSent, sent),
            received => Interlocked.Add(ref _tunnelBytesReceived, received));
        _tunnels[message.Id] = pipe;
        forward.LastError = null;
        if (!forward.Add(pipe) || _extrasClosed)
        {
            pipe.Abort(notifyPeer: !_extrasClosed);
            return;
        }
        pipe.StartWriting();
        pipe.StartReading();
        ForwardsChanged?.Invoke();
    }

    async Task SendTunnelCloseAsync(TunnelCloseMessage message)
    {
        try { await SendJsonAsync(message); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }
    }

    /// <summary>Once, when the session ends: every forward, tunnel, terminal and file transfer stops.</summary>
    void CloseExtras()
    {
        TunnelForward[] forwards;
        lock (_tunnelGate)
        {
            if (_extrasClosed) return;
            _extrasClosed = true;
            forwards = _forwards.ToArray();
        }
        // The host is gone or going, so nothing is sent to it.
        foreach (var forward in forwards) forward.Stop(notifyHost: false);
        foreach (var pipe in _tunnels.Values) pipe.Abort(notifyPeer: false);
        foreach (var id in _tunnelOpens.Keys)
            if (_tunnelOpens.TryRemove(id, out var open))
            {
                open.Client.Dispose();
                open.Forward.Ended();
            }
        CloseTerminals();
        CloseFileRequests();
        ForwardsChanged?.Invoke();
    }
}
