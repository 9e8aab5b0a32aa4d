using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using Shared;

namespace RemoteClient.Services;

/// <summary>
/// The host's end of the viewer's port forwards. HostService dials the target, then
/// <see cref="Register"/>s the socket under the viewer's tunnel id, answers "tunnel-opened" and calls
/// <see cref="Start"/>; from then on the socket's bytes travel to the viewer as
/// <see cref="FrameType.Tunnel"/> frames and the viewer's frames are written to the socket.
/// Everything closes with the session.
/// </summary>
public sealed class TunnelMux : IDisposable
{
    readonly SessionLink _link;
    readonly CancellationToken _ct;
    readonly ConcurrentDictionary<int, TunnelPipe> _pipes = new();
    volatile bool _disposed;

    public TunnelMux(SessionLink link, CancellationToken ct)
    {
        _link = link;
        _ct = ct;
    }

    /// <summary>
    /// Takes over <paramref name="tcp"/> as tunnel <paramref name="id"/>. Data the viewer sends from
    /// now on is queued and written; nothing is read from the socket until <see cref="Start"/>.
    /// </summary>
    public void Register(int id, TcpClient tcp)
    {
        var pipe = new TunnelPipe(id, tcp,
            payload => _link.WriteAsync(FrameType.Tunnel, payload, _ct),
            ack => _link.WriteJsonAsync(ack, _ct),
            close => _link.WriteJsonAsync(close, _ct),
            finished => _pipes.TryRemove(new KeyValuePair<int, TunnelPipe>(finished.Id, finished)));
        // An id the viewer already uses, or a session already over, gets nothing: the socket closes.
        if (_disposed || !_pipes.TryAdd(id, pipe))
        {
            tcp.Dispose();
            return;
        }
        pipe.StartWriting();
        // Dispose may have run between the check and the add.
        if (_disposed) pipe.Abort(notifyPeer: false);
    }

    /// <summary>Starts sending what the socket of tunnel <paramref name="id"/> receives.</summary>
    public void Start(int id)
    {
        if (_pipes.TryGetValue(id, out var pipe)) pipe.StartReading();
    }

    /// <summary>A <see cref="FrameType.Tunnel"/> frame from the viewer; queued, never blocks the read loop.</summary>
    public void HandleData(byte[] payload)
    {
        if (payload.Length < 4) return;
        if (_pipes.TryGetValue(BinaryPrimitives.ReadInt32LittleEndian(payload), out var pipe)) pipe.Receive(payload);
    }

    public void HandleAck(TunnelAckMessage message)
    {
        if (_pipes.TryGetValue(message.Id, out var pipe)) pipe.Acknowledge(message.Bytes);
    }

    public void HandleClose(TunnelCloseMessage message)
    {
        if (_pipes.TryGetValue(message.Id, out var pipe)) pipe.PeerClosed();
    }

    /// <summary>Closes every tunnel; the session is over, so the viewer is not told.</summary>
    public void Dispose()
    {
        _disposed = true;
        foreach (var pipe in _pipes.Values) pipe.Abort(notifyPeer: false);
        _pipes.Clear();
    }
}

/// <summary>
/// One forwarded TCP connection, the same on both sides. The socket's bytes go to the peer as
/// <see cref="FrameType.Tunnel"/> frames <c>[int32 LE id][data]</c>, at most <see cref="Window"/>
/// bytes ahead of the peer's "tunnel-ack"; the peer's frames are queued and written to the socket,
/// and acknowledged once written. "tunnel-close" means "no more data from me" (a FIN): the receiver
/// writes what is queued and shuts down its socket's sending side. The pipe is finished when both
/// directions are done, or at once on a socket error.
/// </summary>
internal sealed class TunnelPipe
{
    /// <summary>Bytes one side may have sent that the other has not yet written.</summary>
    public const int Window = 512 * 1024;
    const int ChunkSize = 32 * 1024;
    /// <summary>Acks are batched: one per this many written bytes, or when the queue runs dry.</summary>
    const int AckBatch = 64 * 1024;

    readonly TcpClient _tcp;
    readonly Func<byte[], Task> _sendData;
    readonly Func<TunnelAckMessage, Task> _sendAck;
    readonly Func<TunnelCloseMessage, Task> _sendClose;
    readonly Action<TunnelPipe> _finished;
    readonly Action<int>? _sent;
    readonly Action<int>? _received;
    readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    readonly SemaphoreSlim _credit = new(0);
    readonly CancellationTokenSource _cts = new();
    readonly object _gate = new();
    long _unacked;
    long _queued;
    int _reading;
    bool _readDone, _writeDone, _closeSent, _finishedFlag;

    public TunnelPipe(int id, TcpClient tcp, Func<byte[], Task> sendData, Func<TunnelAckMessage, Task> sendAck,
        Func<TunnelCloseMessage, Task> sendClose, Action<TunnelPipe> finished, Action<int>? sent = null, Action<int>? received = null)
    {
        Id = id;
        _tcp = tcp;
        _tcp.NoDelay = true;
        _sendData = sendData;
        _sendAck = sendAck;
        _sendClose = sendClose;
        _finished = finished;
        _sent = sent;
        _received = received;
    }

    public int Id { get; }

    public void StartWriting() => _ = WriteLoopAsync();

    public void StartReading()
    {
        if (Interlocked.Exchange(ref _reading, 1) == 0) _ = ReadLoopAsync();
    }

    /// <summary>Queues a frame from the peer (the payload still carries the id in front).</summary>
    public void Receive(byte[] payload)
    {
        // A peer that ignores the window would make the queue grow without end.
        if (Interlocked.Add(ref _queued, payload.Length - 4) > 2L * Window)
        {
            Abort(notifyPeer: true);
            return;
        }
        _incoming.Writer.TryWrite(payload);
    }

    public void Acknowledge(long bytes)
    {
        Interlocked.Add(ref _unacked, -bytes);
        _credit.Release();
    }

    /// <summary>The peer sends nothing more: write what is queued, then shut down sending.</summary>
    public void PeerClosed() => _incoming.Writer.TryComplete();

    /// <summary>Ends the pipe now, telling the peer unless the session is gone.</summary>
    public void Abort(bool notifyPeer)
    {
        lock (_gate)
        {
            if (_finishedFlag) return;
            _readDone = _writeDone = true;
        }
        if (notifyPeer) SendClose();
        Finish();
    }

    async Task ReadLoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            var stream = _tcp.GetStream();
            while (true)
            {
                while (Interlocked.Read(ref _unacked) >= Window) await _credit.WaitAsync(ct);
                var frame = new byte[4 + ChunkSize];
                BinaryPrimitives.WriteInt32LittleEndian(frame, Id);
                var read = await stream.ReadAsync(frame.AsMemory(4, ChunkSize), ct);
                if (read <= 0) break;
                Interlocked.Add(ref _unacked, read);
                await _sendData(read == ChunkSize ? frame : frame.AsSpan(0, 4 + read).ToArray());
                _sent?.Invoke(read);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            Abort(notifyPeer: true);
            return;
        }
        // The local end finished sending: pass the FIN on.
        SendClose();
        bool finish;
        lock (_gate)
        {
            _readDone = true;
            finish = _writeDone;
        }
        if (finish) Finish();
    }

    async Task WriteLoopAsync()
    {
        var ct = _cts.Token;
        long unacknowledged = 0;
        try
        {
            var stream = _tcp.GetStream();
            var reader = _incoming.Reader;
            while (await reader.WaitToReadAsync(ct))
            {
                while (reader.TryRead(out var payload))
                {
                    var length = payload.Length - 4;
                    await stream.WriteAsync(payload.AsMemory(4), ct);
                    Interlocked.Add(ref _queued, -length);
                    _received?.Invoke(length);
                    unacknowledged += length;
                    if (unacknowledged >= AckBatch)
                    {
                        await _sendAck(new TunnelAckMessage(Id, unacknowledged));
                        unacknowledged = 0;
                    }
                }
                if (unacknowledged > 0)
                {
                    await _sendAck(new TunnelAckMessage(Id, unacknowledged));
                    unacknowledged = 0;
                }
            }
            // The peer's FIN, after everything it sent before it.
            _tcp.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            Abort(notifyPeer: true);
            return;
        }
        bool finish;
        lock (_gate)
        {
            _writeDone = true;
            finish = _readDone;
        }
        if (finish) Finish();
    }

    void SendClose()
    {
        lock (_gate)
        {
            if (_closeSent) return;
            _closeSent = true;
        }
        _ = SendCloseAsync();
    }

    async Task SendCloseAsync()
    {
        try { await _sendClose(new TunnelCloseMessage(Id)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }
    }

    void Finish()
    {
        lock (_gate)
        {
            if (_finishedFlag) return;
            _finishedFlag = true;
        }
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _incoming.Writer.TryComplete();
        _tcp.Dispose();
        _finished(this);
    }
}
