using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using RemoteClient.Services.Audio;
using RemoteClient.Services.Video;
using Shared;

namespace RemoteClient.Services;

/// <summary>
/// The viewer's side of a session: connects through the relay to a host, runs the end-to-end
/// handshake, then reads everything the host sends (pictures, cursor, audio, screen-info, notices,
/// clipboard, screenshots, and the tunnel, terminal and file traffic of its other partial files) and
/// sends the viewer's input and requests. Events are raised on background threads.
/// </summary>
public sealed partial class ViewerSession : IDisposable
{
    /// <summary>How long a screenshot may take before the request gives up.</summary>
    private static readonly TimeSpan ScreenshotTimeout = TimeSpan.FromSeconds(30);
    /// <summary>How long Dispose waits for session-end to leave.</summary>
    private static readonly TimeSpan EndNoticeWait = TimeSpan.FromMilliseconds(500);
    private static readonly Lazy<bool> VideoDecoderOpens = new(ProbeVideoDecoder);

    private readonly SessionLink _link;
    private readonly CancellationTokenSource _cts = new();
    private readonly CancellationToken _ct;
    private readonly RelayConnection? _connection;
    private readonly EndToEndSession? _secure;
    private readonly Action<string> _log;
    private readonly bool _allowDirect;
    private readonly DirectTransports _transports;
    private readonly Channel<Outgoing> _outgoing = Channel.CreateUnbounded<Outgoing>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Channel<byte[]> _directMessages = Channel.CreateUnbounded<byte[]>();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> _screenshots = new();
    private readonly VideoReceiver _video = new();
    private int _nextScreenshotId;
    // Pictures received this session: the same count the host's FrameWindow keeps.
    private int _pictures;
    private int _finished;
    private int _extrasCloseCalled;
    private int _runStarted;
    private int _disposing;
    private long _totalBytes;
    private long _windowBytes;
    private int _windowPictures;
    private long _windowStart = Environment.TickCount64;

    private sealed record Outgoing(FrameType Type, byte[] Payload, TaskCompletionSource Done);

    private ViewerSession(SessionLink link, RelayConnection? connection, EndToEndSession? secure,
        Action<string> log, bool allowDirect, DirectTransports transports, ScreenCanvas? canvas = null)
    {
        _link = link;
        Canvas = canvas ?? new ScreenCanvas();
        _ct = _cts.Token;
        _connection = connection;
        _secure = secure;
        _log = log;
        _allowDirect = allowDirect;
        _transports = transports;
        _link.PathChanged += OnPathChanged;
        _ = Task.Run(SendLoopAsync);
    }

    /// <summary>A session over a link that is already secured (no relay, no direct upgrade),
    /// optionally drawing into a given canvas.</summary>
    internal ViewerSession(SessionLink link, ScreenCanvas? canvas = null)
        : this(link, null, null, _ => { }, false, DirectTransports.None, canvas) { }

    public string SessionId { get; private init; } = "";
    public string PeerId { get; private init; } = "";
    public string PeerName { get; private init; } = "";
    public string VerificationCode { get; private init; } = "";
    /// <summary>SHA-256 of the host's public key, the pin kept in the known hosts.</summary>
    public string PeerKeyFingerprint { get; private init; } = "";
    public string PeerThumbprint { get; private init; } = "";
    /// <summary>The thumbprint of a host still on a legacy certificate, for pins made by older versions.</summary>
    public string? PeerLegacyThumbprint { get; private init; }

    public bool IsDirect => _link.IsDirect;
    public string ConnectionPath => _link.Description;
    /// <summary>True when the session ended because the connection broke, not by either side.</summary>
    public bool ConnectionLost { get; private set; }
    /// <summary>The picture of the tile and video paths.</summary>
    public ScreenCanvas Canvas { get; }
    public bool CanPlayAudio => AudioRenderer.IsOutputAvailable;
    /// <summary>Whether an H.264 decoder opens on this computer.</summary>
    public static bool CanReceiveVideo => VideoDecoderOpens.Value;

    public event Action<byte[], int, int>? FrameReceived;
    public event Action<ScreenInfoMessage>? ScreenInfoReceived;
    public event Action<CursorUpdate>? CursorReceived;
    public event Action? CanvasUpdated;
    public event Action<ViewerStats>? StatsChanged;
    public event Action<string>? Ended;
    public event Action<string>? PathChanged;
    public event Action<string>? ClipboardReceived;
    public event Action<string, bool>? NoticeReceived;
    public event Action<AudioPacket>? AudioReceived;
    public event Action<long>? VideoTimestampReceived;

    /// <summary>
    /// Asks the relay for a session with <paramref name="target"/>, waits for the host's answer
    /// and runs the end-to-end handshake. A refusal comes back as <see cref="RemoteException"/>
    /// (key "reason.notConnected" when this group cannot see the target).
    /// </summary>
    public static async Task<ViewerSession> ConnectAsync(ClientIdentity identity, string relayHost, int relayPort,
        string target, bool allowInput, string? password, Action<string> log, CancellationToken ct,
        bool allowDirect, DirectTransports transports)
    {
        var connection = await RelayClient.ConnectAsync(identity, relayHost, relayPort, "connect", log, ct).ConfigureAwait(false);
        try
        {
            await Frame.WriteJsonAsync(connection.Ssl,
                new ConnectMessage(Format.NormalizePeerId(target), allowInput, password), ct).ConfigureAwait(false);
            ConnectedMessage connected;
            while (true)
            {
                // The answer comes once the host has decided, which may take a person a minute.
                var (type, payload) = await Frame.ReadAsync(connection.Ssl, ct).ConfigureAwait(false);
                var kind = type == FrameType.Control ? Frame.PeekKind(payload) : "";
                if (kind == "ping") continue;
                if (kind == "failed") throw RemoteException.From(Json.Deserialize<FailedMessage>(payload));
                if (kind != "connected") throw new InvalidDataException(L.T("client.viewer.unexpectedReply", ("kind", kind)));
                connected = Json.Deserialize<ConnectedMessage>(payload);
                break;
            }

            var secure = await EndToEnd.EstablishAsync(connection.Ssl, identity, initiator: false,
                connected.SessionId, connected.PeerId, ct).ConfigureAwait(false);
            var peer = secure.PeerCertificate;
            var session = new ViewerSession(new SessionLink(secure.Stream), connection, secure, log, allowDirect, transports)
            {
                SessionId = connected.SessionId,
                PeerId = connected.PeerId,
                PeerName = connected.PeerName,
                VerificationCode = secure.VerificationCode,
                PeerKeyFingerprint = Certificates.KeyFingerprint(peer),
                PeerThumbprint = peer.Thumbprint,
                PeerLegacyThumbprint = Certificates.Describe(peer).Kind == CertKind.Legacy ? peer.Thumbprint : null,
            };
            session.AnnounceFeatures();
            return session;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Tells the host what this viewer can take, so it picks the picture format.</summary>
    internal void AnnounceFeatures()
    {
        var features = new List<string> { "frame-ack", "cursor", "tiles" };
        if (CanReceiveVideo) features.Add("h264");
        if (CanPlayAudio) features.Add("audio");
        Post(new ViewerFeaturesMessage([.. features]));
    }

    /// <summary>
    /// Reads the host's frames until the session ends; then raises <see cref="Ended"/> once and
    /// returns. Cancelling <paramref name="ct"/> ends the session as <see cref="Dispose"/> does
    /// (session-end first), without the event.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        Interlocked.Exchange(ref _runStarted, 1);
        // The window cancels before it disposes; ending here at once would drop session-end.
        using var registration = ct.Register(Dispose);
        using var statsTimer = new Timer(_ => RaiseStats(), null, 1000, 1000);
        var direct = _secure is null ? Task.CompletedTask : RunDirectAsync(_secure);
        string? reason = null;
        var lost = false;
        try
        {
            while (!_ct.IsCancellationRequested)
            {
                var (type, payload) = await _link.ReadAsync(_ct).ConfigureAwait(false);
                Interlocked.Add(ref _totalBytes, payload.Length);
                Interlocked.Add(ref _windowBytes, payload.Length);
                if (!Dispatch(type, payload))
                {
                    reason = L.T("client.viewer.sessionEndedByHost");
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (_ct.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (Volatile.Read(ref _finished) != 0) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException)
        {
            // The link broke under the session (EndOfStreamException is an IOException).
            reason = L.T("client.viewer.connectionLost", ("error", ex.Message));
            lost = true;
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            reason = L.T("client.viewer.protocolError", ("error", ex.Message));
        }
        finally
        {
            Finish(reason, lost);
            _directMessages.Writer.TryComplete();
            try { await direct.ConfigureAwait(false); } catch { }
            _video.Dispose();
        }
    }

    /// <summary>Handles one frame; false when the host ended the session.</summary>
    private bool Dispatch(FrameType type, byte[] payload)
    {
        switch (type)
        {
            case FrameType.Screen:
                if (payload.Length <= 16) throw new InvalidDataException(L.T("client.frame.imageShort"));
                var width = BinaryPrimitives.ReadInt32LittleEndian(payload);
                var height = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
                if (width is < 1 or > 16384 || height is < 1 or > 16384)
                    throw new InvalidDataException(L.T("client.frame.imageHeader"));
                VideoTimestampReceived?.Invoke(BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(8)));
                FrameReceived?.Invoke(payload[16..], width, height);
                PictureConsumed();
                break;
            case FrameType.Tiles or FrameType.Sharpen:
                var tiles = TileCodec.Decode(payload);
                VideoTimestampReceived?.Invoke(tiles.Ticks);
                if (Draw(() => Canvas.ApplyTiles(tiles))) CanvasUpdated?.Invoke();
                PictureConsumed();
                break;
            case FrameType.VideoDelta:
                var video = VideoFrameCodec.Decode(payload);
                VideoTimestampReceived?.Invoke(video.Ticks);
                // A packet that does not decode leaves the canvas as it was.
                var drawn = false;
                if (Draw(() => drawn = _video.Apply(video, Canvas)) && drawn) CanvasUpdated?.Invoke();
                PictureConsumed();
                break;
            case FrameType.Cursor:
                CursorReceived?.Invoke(CursorCodec.Decode(payload));
                break;
            case FrameType.Audio:
                AudioReceived?.Invoke(AudioCodec.Decode(payload));
                break;
            case FrameType.ScreenshotResult:
                CompleteScreenshot(payload);
                break;
            case FrameType.Tunnel:
                HandleTunnelData(payload);
                break;
            case FrameType.HostFileChunk:
                HandleFileChunk(payload);
                break;
            case FrameType.Json:
                // The host's file replies are the only JSON sent under this type.
                HandleFileControl(Frame.PeekKind(payload), payload);
                break;
            case FrameType.Control:
                return DispatchControl(Frame.PeekKind(payload), payload);
        }
        return true;
    }

    private bool DispatchControl(string kind, byte[] payload)
    {
        switch (kind)
        {
            case "session-end":
                return false;
            case "screen-info":
                var info = Json.Deserialize<ScreenInfoMessage>(payload);
                _hostAllowsTunnels = info.Tunnels;
                ScreenInfoReceived?.Invoke(info);
                break;
            case "clipboard":
                ClipboardReceived?.Invoke(Json.Deserialize<ClipboardMessage>(payload).Text);
                break;
            case "host-notice":
                var notice = Json.Deserialize<HostNoticeMessage>(payload);
                // Shown in this viewer's language where the key is known here.
                NoticeReceived?.Invoke(L.Localize(notice.Text, notice.Key, notice.Args), notice.Error);
                break;
            case "direct-punch" or "direct-result":
                _directMessages.Writer.TryWrite(payload);
                break;
            default:
                if (kind.StartsWith("tunnel-", StringComparison.Ordinal)) HandleTunnelControl(kind, payload);
                else if (kind.StartsWith("terminal-", StringComparison.Ordinal)) HandleTerminalControl(kind, payload);
                else if (kind.StartsWith("file-", StringComparison.Ordinal)) HandleFileControl(kind, payload);
                break;
        }
        return true;
    }

    /// <summary>Draws into the canvas. A tile the imaging codec cannot read costs that picture
    /// only, not the session.</summary>
    private bool Draw(Action draw)
    {
        try
        {
            draw();
            return true;
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or ArgumentException
            or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            _log(L.T("client.viewer.log.picture", ("error", ex.Message)));
            return false;
        }
    }

    /// <summary>Counts a picture and confirms it; the number is cumulative, so pictures the
    /// window dropped undrawn are confirmed with it.</summary>
    private void PictureConsumed()
    {
        var count = Interlocked.Increment(ref _pictures);
        Interlocked.Increment(ref _windowPictures);
        var ack = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(ack, count);
        PostFrame(FrameType.FrameAck, ack);
    }

    private void CompleteScreenshot(byte[] payload)
    {
        if (payload.Length < 4) throw new InvalidDataException(L.T("client.frame.imageShort"));
        var id = BinaryPrimitives.ReadInt32LittleEndian(payload);
        // A reply to a request that already gave up is dropped.
        if (!_screenshots.TryRemove(id, out var pending)) return;
        // The id alone is the host's way of saying the capture failed.
        if (payload.Length == 4)
            pending.TrySetException(new RemoteException(L.T("client.viewer.screenshotFailed"), "client.viewer.screenshotFailed"));
        else
            pending.TrySetResult(payload[4..]);
    }

    /// <summary>Asks the host for a full-resolution PNG of its current picture.</summary>
    public async Task<byte[]> RequestScreenshotAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _finished) != 0 || Volatile.Read(ref _disposing) != 0, this);
        var id = Interlocked.Increment(ref _nextScreenshotId);
        var pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _screenshots[id] = pending;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, _ct);
            timeout.CancelAfter(ScreenshotTimeout);
            try
            {
                await SendJsonAsync(new ScreenshotRequestMessage(id)).ConfigureAwait(false);
                return await pending.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && !_ct.IsCancellationRequested)
            {
                throw new RemoteException(L.T("client.viewer.screenshotTimeout"), "client.viewer.screenshotTimeout");
            }
            catch (IOException ex)
            {
                throw new RemoteException(ex.Message, null);
            }
        }
        finally { _screenshots.TryRemove(id, out _); }
    }

    public void SendInput(byte[] payload) => PostFrame(FrameType.Input, payload);
    public void SendClipboard(string text) => Post(new ClipboardMessage(text));
    public void SendSelectMonitor(int index) => Post(new SelectMonitorMessage(index));
    public void SendSecureAttention() => Post(new SecureAttentionMessage());
    public void SendStreamSettings(int fps, int jpeg, int width, bool video = false) =>
        Post(new StreamSettingsMessage(fps, jpeg, width, video));
    public void SendViewerOptions(bool clipboard, bool lockOnEnd, bool audio, bool muteHost) =>
        Post(new ViewerOptionsMessage(clipboard, lockOnEnd, audio, muteHost));
    public void SendSetResolution(int monitor, int width, int height) => Post(new SetResolutionMessage(monitor, width, height));
    public void SendPowerAction(string action) => Post(new PowerActionMessage(action));

    /// <summary>Queues a control message; safe from any thread, sent in call order.</summary>
    private Task SendJsonAsync<T>(T message) => SendFrameAsync(FrameType.Control, Json.Serialize(message));

    /// <summary>Queues a frame; safe from any thread, sent in call order. The task ends when the
    /// frame is written, and fails once the session is over.</summary>
    private Task SendFrameAsync(FrameType type, byte[] payload)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_outgoing.Writer.TryWrite(new Outgoing(type, payload, done)))
            done.TrySetException(new ObjectDisposedException(nameof(ViewerSession)));
        return done.Task;
    }

    private void Post<T>(T message) => Observe(SendJsonAsync(message));
    private void PostFrame(FrameType type, byte[] payload) => Observe(SendFrameAsync(type, payload));

    /// <summary>Fire-and-forget sends: after the end a failure is expected and only observed.</summary>
    private static void Observe(Task task) =>
        task.ContinueWith(static t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var item in _outgoing.Reader.ReadAllAsync(_ct).ConfigureAwait(false))
            {
                try
                {
                    await _link.WriteAsync(item.Type, item.Payload, _ct).ConfigureAwait(false);
                    item.Done.TrySetResult();
                }
                catch (Exception ex)
                {
                    item.Done.TrySetException(ex);
                    throw;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException
            or System.Net.Sockets.SocketException) { }
        finally
        {
            _outgoing.Writer.TryComplete();
            while (_outgoing.Reader.TryRead(out var left))
                left.Done.TrySetException(new ObjectDisposedException(nameof(ViewerSession)));
        }
    }

    private async Task RunDirectAsync(EndToEndSession secure)
    {
        try
        {
            await DirectConnection.ViewerAsync(_link, secure, new DirectOptions(_allowDirect, null!, null, _transports),
                _directMessages.Reader, _log, _ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _link.FailDirect();
            if (ex is not (IOException or ObjectDisposedException or InvalidDataException or System.Net.Sockets.SocketException))
                _log(L.T("client.viewer.log.direct", ("error", ex.Message)));
        }
        catch (OperationCanceledException) { }
    }

    private void OnPathChanged(string path) => PathChanged?.Invoke(path);

    private void RaiseStats()
    {
        var now = Environment.TickCount64;
        var elapsed = now - Interlocked.Exchange(ref _windowStart, now);
        if (elapsed <= 0) return;
        var bytes = Interlocked.Exchange(ref _windowBytes, 0);
        var pictures = Interlocked.Exchange(ref _windowPictures, 0);
        StatsChanged?.Invoke(new ViewerStats(pictures * 1000d / elapsed, bytes * 1000 / elapsed,
            Interlocked.Read(ref _totalBytes)));
    }

    /// <summary>Ends the session once: stops reading and sending, fails waiting requests, closes
    /// the extras and the connection, and raises <see cref="Ended"/> when a reason is given.</summary>
    private void Finish(string? reason, bool lost)
    {
        if (Interlocked.Exchange(ref _finished, 1) != 0) return;
        ConnectionLost = lost;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _outgoing.Writer.TryComplete();
        foreach (var id in _screenshots.Keys)
            if (_screenshots.TryRemove(id, out var pending)) pending.TrySetCanceled();
        if (Interlocked.Exchange(ref _extrasCloseCalled, 1) == 0) CloseExtras();
        _link.PathChanged -= OnPathChanged;
        _link.Dispose();
        _connection?.Dispose();
        if (reason is not null) Ended?.Invoke(reason);
    }

    /// <summary>Says session-end to the host (so it stops at once rather than on a broken pipe),
    /// then ends the session once that has left, or after a short wait. Does not block.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposing, 1) != 0) return;
        var notice = Volatile.Read(ref _finished) == 0 ? SendJsonAsync(new SessionEndMessage()) : Task.CompletedTask;
        // Nothing is sent after session-end.
        _outgoing.Writer.TryComplete();
        _ = Task.WhenAny(notice, Task.Delay(EndNoticeWait)).ContinueWith(_ =>
        {
            Finish(null, lost: false);
            // Without a run loop nobody else releases the decoder.
            if (Volatile.Read(ref _runStarted) == 0) _video.Dispose();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    private static bool ProbeVideoDecoder()
    {
        try
        {
            using var decoder = new H264Decoder();
            return true;
        }
        catch (Exception)
        {
            // Any failure (no Media Foundation, no decoder installed, not Windows) means no video.
            return false;
        }
    }
}
