using Shared;

namespace RemoteClient.Services;

/// <summary>
/// The frame channel of one session, over the end-to-end stream through the relay and, once a
/// direct path is up, over that path. Writes are serialized; one reader reads. Each direction moves
/// on its own: the writer sends a switch marker as its last frame on the relay and every later
/// frame on the direct path, and the reader follows when it meets the marker, so no frame is lost
/// or overtaken.
/// </summary>
public sealed class SessionLink : IDisposable
{
    /// <summary>The last frame a side sends on the relay before it writes on the direct path.</summary>
    [MessageKind("link-switch")]
    sealed record SwitchMarker;

    static readonly byte[] Marker = Json.Serialize(new SwitchMarker());

    readonly Stream _relay;
    readonly SemaphoreSlim _writeGate = new(1, 1);
    readonly TaskCompletionSource<DirectChannel?> _direct = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly object _gate = new();
    Stream _writer;
    Stream _reader;
    string _description = L.T("client.link.relay");
    bool _failed;
    bool _disposed;

    public SessionLink(Stream stream)
    {
        _relay = stream;
        _writer = stream;
        _reader = stream;
    }

    /// <summary>The path the frames this side sends take now, as people read it: "relay" or "direct (…)".</summary>
    public string Description => Volatile.Read(ref _description);

    /// <summary>True once this side writes on a direct path.</summary>
    public bool IsDirect => Volatile.Read(ref _writer) != _relay;

    /// <summary>Raised, on the thread that made the switch, with the new <see cref="Description"/>.</summary>
    public event Action<string>? PathChanged;

    public async Task WriteAsync(FrameType type, byte[] payload, CancellationToken ct)
    {
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Not cancelled once begun: half a frame would put the whole link out of step. A stuck
            // write ends when the session closes the stream.
            await Frame.WriteAsync(_writer, type, payload, CancellationToken.None).ConfigureAwait(false);
        }
        finally { _writeGate.Release(); }
    }

    public Task WriteJsonAsync<T>(T message, CancellationToken ct) =>
        WriteAsync(FrameType.Control, Json.Serialize(message), ct);

    /// <summary>The next frame from the peer; the switch marker is followed, never returned.</summary>
    public async Task<(FrameType Type, byte[] Payload)> ReadAsync(CancellationToken ct)
    {
        while (true)
        {
            var reader = _reader;
            var frame = await Frame.ReadAsync(reader, ct).ConfigureAwait(false);
            if (reader == _relay && frame.Type == FrameType.Control && Frame.PeekKind(frame.Payload) == "link-switch")
            {
                // The peer has proved the direct path before it switched, so this side holds it
                // too or is about to; a path that failed here cannot carry what follows.
                var channel = await _direct.Task.WaitAsync(ct).ConfigureAwait(false)
                    ?? throw new IOException(L.T("client.link.switchLost"));
                _reader = channel.Stream;
                continue;
            }
            return frame;
        }
    }

    /// <summary>
    /// Moves this side's writes to <paramref name="channel"/>, an authenticated direct path to the
    /// same peer. Returns false (and closes the channel) when the link is closed or the direct
    /// attempt was already given up.
    /// </summary>
    internal async Task<bool> SwitchToDirectAsync(DirectChannel channel, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_failed || _disposed || _direct.Task.IsCompleted)
            {
                channel.Dispose();
                return false;
            }
            _direct.TrySetResult(channel);
        }
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            await Frame.WriteAsync(_relay, FrameType.Control, Marker, ct).ConfigureAwait(false);
            Volatile.Write(ref _writer, channel.Stream);
            Volatile.Write(ref _description, channel.Description);
        }
        finally { _writeGate.Release(); }
        PathChanged?.Invoke(channel.Description);
        return true;
    }

    /// <summary>Gives up the direct attempt: the session stays on the relay. A path already in use is kept.</summary>
    public void FailDirect()
    {
        lock (_gate)
        {
            if (_direct.Task.IsCompleted) return;
            _failed = true;
            _direct.TrySetResult(null);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _direct.TrySetResult(null);
        }
        // The streams are closed before the gate is taken, so a write stuck on a dead path ends.
        if (_direct.Task.Result is { } channel) channel.Dispose();
        try { _relay.Dispose(); } catch { }
    }
}
