using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Threading.Channels;
using Shared;

namespace RemoteClient.Services;

public sealed partial class HostService : IRenewableHost
{
    private readonly ClientIdentity _identity;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private TcpClient? _activeTcp;
    private CancellationTokenSource? _sessionCts;
    private const int MaxFramesInFlight = 2;
    private readonly object _gate = new();
    private IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
    private CaptureTarget _target = new();

    public string RelayHost { get; set; } = "127.0.0.1";
    public int RelayPort { get; set; } = 7443;
    public int MaxFps { get; set; } = 12;
    public int MaxWidth { get; set; } = 1600;
    public int JpegQuality { get; set; } = 60;
    public bool IncludeCursor { get; set; } = true;
    public bool AllowInput { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    /// <summary>Mutes the local sound while the viewer asks for it; released
    /// again when the session ends.</summary>
    public Audio.SpeakerMute? SpeakerMute { get; set; }
    public Func<Audio.IAudioSource?> AudioSource { get; set; } = Audio.LoopbackCapture.Open;
    public bool AllowTerminal { get; set; } = true;
    public bool AllowTunnels { get; set; } = true;
    public bool AllowDirect { get; set; } = true;
    /// <summary>Switches to the desktop that currently receives input before
    /// capturing and injecting input.</summary>
    public bool FollowInputDesktop { get; set; }
    /// <summary>Triggers the Ctrl+Alt+Del sequence. Returns whether that
    /// succeeded.</summary>
    public Func<bool>? SecureAttention { get; set; }
    public string? VerificationCode { get; private set; }
    public string? ConnectionPath { get; private set; }
    /// <summary>Decides "allow / deny / always allow this ID" for an incoming
    /// connection; wired up by the host UI. Null means auto-allow.</summary>
    public Func<Shared.IncomingMessage, Task<SessionApproval>>? Approval { get; set; }
    public event Action<HostStatus>? StatusChanged;
    public event Action<HostSessionStats>? StatsChanged;
    public event Action? SessionStateChanged;
    public event Action<Shared.HostPolicyMessage>? PolicyReceived;

    private Task<UpnpGateway?>? _upnp;
    private DateTime _upnpCheckedAt;

    public HostService(ClientIdentity identity, Action<string> log)
    {
        _identity = identity;
        _log = log;
    }

    /// <summary>
    /// The policy last received from the relay. <c>null</c> while there is
    /// none. Cleared on every new connection.
    /// </summary>
    public HostPolicyMessage? Policy
    {
        get => Volatile.Read(ref _policy);
        private set => Volatile.Write(ref _policy, value);
    }

    /// <summary>Rejected connection attempts in a row (authentication failures).</summary>
    public int RejectedConnects => Volatile.Read(ref _rejectedConnects);

    /// <summary>Gateway discovery, cached: a failure is retried after one
    /// minute, a success after ten.</summary>
    private Task<UpnpGateway?> GetUpnpAsync(CancellationToken ct)
    {
        // The lock makes concurrent callers share one discovery task and one timestamp.
        lock (_gate)
        {
            var age = DateTime.UtcNow - _upnpCheckedAt;
            // A discovery that is still pending is shared, never restarted, until ten minutes have
            // passed. A finished one that found no gateway is retried after one minute. For
            // example, a failure at 0:00 is returned as null to callers at 0:30, and a new search
            // starts on the first call after 1:00.
            var stale = _upnp == null
                || age > TimeSpan.FromMinutes(10)
                || (_upnp is { IsCompleted: true, Result: null } && age > TimeSpan.FromMinutes(1));
            if (stale)
            {
                _upnpCheckedAt = DateTime.UtcNow;
                _upnp = DiscoverUpnpAsync();
            }
            // WaitAsync lets each caller give up on its own token while the shared search keeps
            // running for everyone else. That search runs on CancellationToken.None, so one
            // caller's cancellation never leaves a cancelled task in the cache.
            return _upnp.WaitAsync(ct);
        }
    }

    private static async Task<UpnpGateway?> DiscoverUpnpAsync()
    {
        try
        {
            return await UpnpGateway.DiscoverAsync(TimeSpan.FromSeconds(2), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // Failures come back as a null result rather than a faulted task. That keeps the
            // Result check in GetUpnpAsync from throwing, and it lets the one-minute retry rule
            // apply.
            return null;
        }
    }

    public bool Running => _worker is { IsCompleted: false };
    private int _rejectedConnects;
    public bool InSession => Volatile.Read(ref _sessionCts) != null;

    /// <summary>
    /// The displayed id of this device.
    /// </summary>
    public string PeerId => _identity.Info.DisplayId;

    /// <summary>
    /// The policy from the last <see cref="HostPolicyMessage"/>. Read and
    /// written with <c>Volatile</c>, because the connection writes it on its
    /// own thread while the display reads it on its own.
    /// </summary>
    private HostPolicyMessage? _policy;

    public void Start()
    {
        lock (_gate)
        {
            if (Running) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _worker = Task.Run(() => RunAsync(token));

            // Start the gateway discovery now, so it is ready when needed.
            if (AllowDirect) _ = GetUpnpAsync(CancellationToken.None);
        }
    }

    /// <summary>Stops the host, but waits at most 5 s: if a write hangs,
    /// the program must still be able to close.</summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Task? worker;
        lock (_gate)
        {
            cts = _cts;
            _cts = null;
            worker = _worker;
            _worker = null;
        }
        // Null means the host was never started or was already stopped, so a second call returns
        // here.
        if (cts == null) return;
        try { cts.Cancel(); } catch { }
        // Tear down the active session.
        DropSession();
        // Close the relay connection too, so that stopping does not hang.
        try { _activeTcp?.Close(); } catch { }
        if (worker != null)
        {
            // After 5 s the wait throws, and that is swallowed.
            try { await worker.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch { }
        }
        // The source is disposed only if the worker has finished. A worker still running may still
        // use its token.
        if (worker?.IsCompleted == true) cts.Dispose();
    }

    /// <summary>Ends the current session (the host stays online).</summary>
    public void DropSession()
    {
        // Null outside a session, so this then only closes the relay socket.
        try { Volatile.Read(ref _sessionCts)?.Cancel(); } catch { }
        // Close the connection in case the cancellation has not reached it yet.
        try { _activeTcp?.Close(); } catch { }
    }

    /// <summary>
    /// Reconnect loop: register, serve, and after any error or finished session wait 3 s and try
    /// again, until cancelled.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                RelayConnection? connection = null;
                bool connected = false;
                try
                {
                    // A policy from an earlier connection does not carry over to this one.
                    Policy = null;
                    Report("connecting", Shared.L.T("client.hostsvc.connecting", ("server", $"{RelayHost}:{RelayPort}")));
                    connection = await RelayClient.ConnectAsync(
                        _identity, RelayHost, RelayPort, "host", _log, ct);
                    connected = true;
                    // Any successful connect resets the rejection streak.
                    Volatile.Write(ref _rejectedConnects, 0);
                    // Kept so StopAsync and DropSession can close the socket from another thread
                    // and unblock a pending read.
                    _activeTcp = connection.Tcp;
                    Report("online", Shared.L.T("client.hostsvc.registeredAs", ("id", Format.PeerId(connection.Hello.PeerId))));
                    await ServeAsync(connection, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The outer finally still reports "off".
                    return;
                }
                catch (Exception ex)
                {
                    // An authentication failure before the connection is up
                    // is not a network outage and is counted.
                    if (!connected && ex is AuthenticationException)
                        Interlocked.Increment(ref _rejectedConnects);
                    _log(Shared.L.T("client.hostsvc.log.host", ("error", ex.Message)));
                    Report("error", ex.Message);
                }
                finally
                {
                    // Cleared before dispose, so a later Stop or Drop does not close a socket that
                    // has already been disposed.
                    _activeTcp = null;
                    connection?.Dispose();
                }

                if (ct.IsCancellationRequested) break;
                _log(Shared.L.T("client.hostsvc.log.reconnect"));
                Report("reconnecting", Shared.L.T("client.hostsvc.reconnecting"));
                // Waits 3 s between attempts. A cancellation during the wait ends the loop.
                try { await Task.Delay(3000, ct); } catch { return; }
            }
        }
        finally
        {
            // "off" is reported however the loop ends.
            Report("off", Shared.L.T("client.main.notSharing"));
        }
    }

    /// <summary>
    /// Idle loop on the relay connection. It returns after one accepted session, whether that
    /// session ends normally or fails.
    /// </summary>
    private async Task ServeAsync(RelayConnection connection, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var (type, payload) = await Frame.ReadAsync(connection.Ssl, ct);
            // While idle, only control frames matter.
            if (type != FrameType.Control) continue;
            var kind = Frame.PeekKind(payload);

            if (kind == "incoming")
            {
                var request = Json.Deserialize<IncomingMessage>(payload);

                // Without an approval callback, every request is accepted.
                var approval = new SessionApproval(true, false, null);
                if (Approval != null)
                {
                    Report("incoming", Shared.L.T("client.hostsvc.incoming",
                        ("name", request.ViewerName),
                        ("id", Format.PeerId(request.ViewerId))));
                    approval = await Approval(request);
                }

                // When no reason is given, a refusal gets the generic rejected text.
                var refusal = approval.Accepted ? null : approval.Reason
                    ?? LocalizedText.Of("client.hostsvc.rejected");
                await Frame.WriteJsonAsync(connection.Ssl, new IncomingResponseMessage(
                    request.SessionId, approval.Accepted, refusal?.Text, refusal?.Key, refusal?.Args), ct);
                if (approval.Accepted)
                {
                    // A session uses up this relay connection. After it ends, ServeAsync returns,
                    // RunAsync disposes the connection and then registers again after the usual 3
                    // s pause.
                    await RunSessionAsync(connection, request, approval.AllowFiles, ct);
                    return;
                }
                // After a refusal, the host keeps waiting on the same connection.
                Report("online", Shared.L.T("client.hostsvc.registered"));
            }
            else if (kind == "ping")
            {
                await Frame.WriteJsonAsync(connection.Ssl,
                    new PingMessage(DateTime.UtcNow.Ticks), ct);
            }
            else if (kind == "host-policy")
            {
                var policy = Json.Deserialize<HostPolicyMessage>(payload);
                Policy = policy;
                PolicyReceived?.Invoke(policy);
            }
        }
    }

    /// <summary>
    /// One viewer session, from the handshake to the point where the display settings are restored.
    /// </summary>
    private async Task RunSessionAsync(RelayConnection connection, IncomingMessage request, bool allowFiles, CancellationToken ct)
    {
        // Linked: stopping the host also ends the session, while DropSession ends only this
        // session.
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This is published before the handshake, so DropSession can already abort it and
        // InSession is true from this point on. Every exit path must reset it to null.
        Volatile.Write(ref _sessionCts, sessionCts);

        // The monitor list is read fresh for each session.
        _monitors = MonitorEnumerator.Enumerate();
        // Default to everything so a session captures immediately, before the viewer
        // has chosen a monitor or announced its size.
        Volatile.Write(ref _target, new CaptureTarget { MonitorIndex = -1, Region = ScreenRegion.VirtualScreen() });

        EndToEndSession secure;
        SessionLink link;
        try
        {
            Report("incoming", Shared.L.T("client.hostsvc.handshake", ("name", request.ViewerName)));
            secure = await EndToEnd.EstablishAsync(connection.Ssl, _identity,
                initiator: true, request.SessionId, request.ViewerId, sessionCts.Token);
        }
        catch (Exception ex) when (ex is EndToEndException or IOException or InvalidDataException
            or OperationCanceledException or ObjectDisposedException or System.Text.Json.JsonException)
        {
            // The relay link held up, but the peers could not reach each other
            // through it — say that, instead of showing a connected screen
            // that streams nothing.
            _log(Shared.L.T("client.hostsvc.log.e2eFailed", ("error", ex.Message)));
            // Closing the socket makes ServeAsync fail on its next read, so RunAsync drops this
            // relay connection and reconnects.
            try { connection.Tcp.Close(); } catch { }
            Volatile.Write(ref _sessionCts, null);
            return;
        }
        link = new SessionLink(secure.Stream);

        try
        {

        // These are set before ReportSession, which reads ConnectionPath.
        VerificationCode = secure.VerificationCode;
        ConnectionPath = link.Description;
        _log(Shared.L.T("client.hostsvc.log.e2e",
            ("name", request.ViewerName),
            ("id", Format.PeerId(request.ViewerId)),
            ("code", secure.VerificationCode)));

        // The direct transport can arrive after the session has started —
        // say what the session is using now, not so at the start.
        void ReportSession() => Report("session", Shared.L.T(
            AllowInput ? "client.hostsvc.session" : "client.hostsvc.sessionViewOnly",
            ("name", request.ViewerName), ("path", ConnectionPath), ("code", secure.VerificationCode)));
        // The path can change from another thread at any time during the session.
        link.PathChanged += path =>
        {
            ConnectionPath = path;
            _log(Shared.L.T("client.hostsvc.log.pathChanged",
                ("name", request.ViewerName), ("path", path)));
            ReportSession();
            SessionStateChanged?.Invoke();
        };

        ReportSession();
        SessionStateChanged?.Invoke();

        using var files = new HostFileTransfer(
            (type, payload, fileCt) => link.WriteAsync(type, payload, fileCt),
            allowFiles, sessionCts.Token);
        var state = new SessionState();
        // The callback does not wait for the send, and SendSafeAsync swallows transport errors.
        using var clipboard = new ClipboardSync(
            text => _ = SendSafeAsync(link, new ClipboardMessage(text), sessionCts.Token));
        state.Clipboard = clipboard;
        using var tunnels = new TunnelMux(link, sessionCts.Token);
        using var terminals = new TerminalHost(link, _log, sessionCts.Token);
        state.Tunnels = tunnels;
        state.Terminals = terminals;
        // Carries direct-punch and direct-result messages from the input loop to UpgradeAsync. The
        // input loop completes it when it ends.
        var directMessages = Channel.CreateUnbounded<byte[]>();
        var capture = CaptureLoopAsync(link, state, sessionCts.Token);
        var cursor = CursorLoopAsync(link, state, sessionCts.Token);
        // Audio runs only when the host allows it; it is sent while the
        // viewer can take it and wants it.
        Task audioSend = Task.CompletedTask;
        Task audio = Task.CompletedTask;
        if (AllowAudio)
        {
            var audioQueue = new Audio.AudioSendQueue(5);
            audioSend = audioQueue.RunAsync(
                (payload, t) => link.WriteAsync(FrameType.Audio, payload, t), sessionCts.Token);
            // Audio is sent only while the viewer both supports it and wants it. The predicate is
            // read by HostAudio, not fixed at start.
            audio = new Audio.HostAudio(AudioSource, _log).RunAsync(
                () => state.AudioFeature && state.AudioWanted,
                audioQueue, sessionCts.Token,
                () => SpeakerMute?.IsMuted == true);
        }
        var input = InputLoopAsync(link, files, state, directMessages.Writer, sessionCts.Token);
        var upgrade = UpgradeAsync(link, secure, connection, directMessages.Reader, sessionCts.Token);
        try
        {
            // The session ends when either capture or input finishes. Cursor, audio and the direct
            // upgrade ending on their own do not end it.
            await Task.WhenAny(capture, input);
        }
        finally
        {
            try { sessionCts.Cancel(); } catch { }
            // Without the close, a loop still stuck on a read or write stays
            // stuck there even after the cancellation has reached it, and the
            // completion below never comes.
            try { connection.Tcp.Close(); } catch { }
            try { await Task.WhenAll(capture, cursor, audio, audioSend, input, upgrade); } catch { }
            // The mute is keyed by this session's state.
            SpeakerMute?.Release(state);
            clipboard.Enabled = false;
            tunnels.Dispose();
            terminals.Dispose();
            // This runs only after every loop has stopped. A set-resolution still in progress
            // therefore cannot change ChangedDisplays while the restore walks it.
            FinishSession(state);
            // Cleared last, so InSession stays true until all session cleanup is done.
            Volatile.Write(ref _sessionCts, null);
            VerificationCode = null;
            ConnectionPath = null;
            // All zeros clears the stats display.
            StatsChanged?.Invoke(new HostSessionStats(0, 0, 0, 0, 0));
            SessionStateChanged?.Invoke();
        }
        }
        finally { link?.Dispose(); }
    }

    /// <summary>
    /// Runs only after a secure session exists: the controller then chooses the
    /// first successful direct transport.
    /// </summary>
    private async Task UpgradeAsync(SessionLink link, EndToEndSession secure,
        RelayConnection connection, ChannelReader<byte[]> messages, CancellationToken ct)
    {
        try
        {
            System.Net.IPEndPoint? stun = null;
            if (AllowDirect)
            {
                System.Net.EndPoint? relayEndpoint = null;
                // The endpoint can throw once the socket is closed. It then stays null.
                try { relayEndpoint = connection.Tcp.Client.RemoteEndPoint; } catch { }
                stun = await DirectConnection.ResolveStunServerAsync(
                    relayEndpoint, RelayHost, RelayPort, ct);
            }
            // The cached gateway discovery is passed along, so no new search starts here.
            var options = new DirectOptions(AllowDirect, stun, GetUpnpAsync, DirectTransports.All);
            await DirectConnection.HostAsync(
                link, secure, options, messages,
                _log, ct);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or OperationCanceledException or System.Text.Json.JsonException
            or ObjectDisposedException or System.Net.Sockets.SocketException)
        {
            // Expected transport failures end the direct attempt without a log line. Other errors
            // are logged.
            link.FailDirect();
        }
        catch (Exception ex)
        {
            link.FailDirect();
            _log(Shared.L.T("client.hostsvc.log.direct", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// A display-settings change must not outlive the session — and, when the
    /// session asked for it, the user should walk to a locked desk. Run on a fresh
    /// thread: this happens in the catch-up, with the session's cancellation already
    /// spent, so these calls are not cut off halfway.
    /// </summary>
    private void FinishSession(SessionState state)
    {
        // With nothing to restore and no lock requested, no thread is started.
        if (state.ChangedDisplays.Count == 0 && !state.LockOnEnd) return;

        // A dedicated background thread is used, so it never keeps the process alive. The 10 s
        // Join bounds how long session end waits; if restoring takes longer, the thread finishes
        // on its own.
        var restore = new Thread(() =>
        {
            // The restore targets a desktop: if that one is torn down, the
            // thread must first switch to the one that is attached.
            if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
            foreach (var device in state.ChangedDisplays)
                _log(DisplaySettings.Restore(device)
                    ? Shared.L.T("client.hostsvc.log.resolutionRestored", ("monitor", device))
                    : Shared.L.T("client.hostsvc.log.resolutionRestoreFailed", ("monitor", device)));

            if (state.LockOnEnd)
                _log(SystemActions.Lock() ? Shared.L.T("client.hostsvc.log.locked") : Shared.L.T("client.hostsvc.log.lockFailed"));
        })
        { IsBackground = true };
        restore.Start();
        // If the thread runs longer than 10 s, session end goes on without it.
        restore.Join(TimeSpan.FromSeconds(10));
    }

    // The viewer requests these per session; the host's own settings are the limits.
    private int EffectiveFps(SessionState state) =>
        Math.Clamp(state.Fps > 0 ? state.Fps : MaxFps, 1, 30);

    /// <summary>
    /// A request of 0 falls back to the host setting, and either value is clamped. For example,
    /// frame rate 0 with MaxFps 12 gives 12, a host MaxFps of 50 gives 30, and quality 0 with
    /// JpegQuality 60 gives 60.
    /// </summary>
    private int EffectiveQuality(SessionState state) =>
        Math.Clamp(state.Quality > 0 ? state.Quality : JpegQuality, 20, 95);

    /// <summary>
    /// For example, -1 gives 0, 0 gives MaxWidth (1600 by default), 100 gives 320 and 10000 gives
    /// 7680.
    /// </summary>
    private int EffectiveWidth(SessionState state) => state.Width switch
    {
        < 0 => 0, // native resolution, no conversion
        0 => MaxWidth,
        var w => Math.Clamp(w, 320, 7680),
    };

    /// <summary>Mouse positions and pointer shapes, on their own channel at their
    /// own rate: a busy primary display otherwise pushes the cursor onto a second
    /// monitor for seconds behind the pictures.</summary>
    private async Task CursorLoopAsync(SessionLink link, SessionState state, CancellationToken ct)
    {
        var shapeIds = new Dictionary<long, int>();
        var handleIds = new Dictionary<nint, int>();
        CursorUpdate? last = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A 16 ms interval is about 60 polls per second.
                await Task.Delay(CursorPollInterval, ct);
                // Polling keeps going while the cursor stream is off, so a later viewer-features
                // message turns it on without restarting anything.
                if (!state.CursorStream || !IncludeCursor) continue;
                if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
                var region = Volatile.Read(ref _target).Region;
                CursorUpdate update;
                CursorShape? newShape = null;

                // When the pointer is hidden or cannot be read, the last shape id is kept and the
                // position is sent as zero.
                if (ScreenCapture.TryGetCursor(out var handle, out var screenX, out var screenY))
                {
                    int id;
                    // The shape is captured again when the handle is new, or when its cached id
                    // differs from the shape last sent. A handle can later show a different image.
                    // For example, when the pointer switches from arrow to I-beam and back, each
                    // switch is fingerprinted again, but known fingerprints reuse their id and
                    // send no new shape.
                    if (!handleIds.TryGetValue(handle, out id) || last?.ShapeId != id)
                    {
                        var shape = ScreenCapture.CaptureCursorShape(handle);
                        // If the shape cannot be read, this poll sends nothing and the next one
                        // tries again.
                        if (shape == null) continue;
                        var fingerprint = CursorCodec.Fingerprint(shape);
                        if (!shapeIds.TryGetValue(fingerprint, out id))
                        {
                            // Ids run 1, 2, 3 and so on, and are never reused within the session.
                            // 0 only means that no shape has been sent yet.
                            id = shapeIds.Count + 1;
                            shapeIds[fingerprint] = id;
                            newShape = shape;
                        }
                        handleIds[handle] = id;
                    }
                    // The position is relative to the capture region. It can be negative or past
                    // the width when the pointer is on a monitor that is not being captured.
                    update = new CursorUpdate(true, id, screenX - region.X, screenY - region.Y, region.Width, region.Height, null);
                }
                else update = new CursorUpdate(false, last?.ShapeId ?? 0, 0, 0, region.Width, region.Height, null);

                // Record equality: Shape is always null in update, so only changes in visibility,
                // id or position are sent.
                if (newShape == null && update == last) continue;
                last = update;
                // A new shape rides along with the position on the same channel.
                await link.WriteAsync(FrameType.Cursor, CursorCodec.Encode(update with { Shape = newShape }), ct);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
        catch (Exception ex) { _log(Shared.L.T("client.hostsvc.log.cursor", ("error", ex.Message))); }
    }

    /// <summary>
    /// Reads the viewer's frames until session-end, cancellation or a transport error.
    /// </summary>
    private async Task InputLoopAsync(SessionLink link, HostFileTransfer files, SessionState state,
        ChannelWriter<byte[]> directMessages, CancellationToken ct)
    {
        var pressed = new PressedKeys();
        // Exceptions outside this list fault the input task. That still ends the session through
        // WhenAny, and the WhenAll there swallows them.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = await link.ReadAsync(ct);
                switch (type)
                {
                    case FrameType.Input:
                        if (AllowInput)
                        {
                            if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
                            pressed.Observe(payload);
                            InputInjector.Apply(payload, Volatile.Read(ref _target).Region);
                        }
                        break;
                    case FrameType.FrameAck:
                        // Acknowledges a displayed picture and frees its place in
                        // the send window.
                        if (payload.Length >= 4) state.Frames.Acknowledge(BinaryPrimitives.ReadInt32LittleEndian(payload));
                        break;
                    case FrameType.FileChunk:
                        files.HandleChunk(payload);
                        break;
                    case FrameType.Tunnel:
                        state.Tunnels?.HandleData(payload);
                        break;
                    case FrameType.Control:
                        // Handlers that can take a while, such as screenshots, tunnel opens and
                        // terminal opens, are started without awaiting so input keeps flowing.
                        // Power actions and resolution changes are awaited, and input frames queue
                        // behind them.
                        var kind = Frame.PeekKind(payload);
                        // A normal return still runs the finally below, and it ends the session
                        // through WhenAny.
                        if (kind == "session-end") return;
                        if (kind == "select-monitor")
                        {
                            var select = Json.Deserialize<SelectMonitorMessage>(payload);
                            if (SelectMonitor(select.Index))
                                _log(select.Index < 0 ? Shared.L.T("client.hostsvc.log.allMonitors") : Shared.L.T("client.hostsvc.log.monitor", ("n", (select.Index + 1).ToString())));
                        }
                        else if (kind == "secure-attention")
                        {
                            if (!AllowInput)
                                _log(Shared.L.T("client.hostsvc.log.cadNoControl"));
                            else if (SecureAttention == null)
                                _log(Shared.L.T("client.hostsvc.log.cadServiceOnly"));
                            else
                            {
                                var ok = SecureAttention();
                                _log(ok ? Shared.L.T("client.hostsvc.log.cadSent")
                                    : Shared.L.T("client.hostsvc.log.cadFailed"));
                            }
                        }
                        else if (kind.StartsWith("file-", StringComparison.Ordinal))
                            await files.HandleJsonAsync(kind, payload, ct);
                        else if (kind is "direct-punch" or "direct-result")
                            directMessages.TryWrite(payload);
                        else if (kind == "stream-settings")
                        {
                            var settings = Json.Deserialize<StreamSettingsMessage>(payload);
                            // 0 means "use the host setting" for frame rate and quality. Width is
                            // stored raw and limited in EffectiveWidth. Refresh is a plain int, so
                            // it is raised with Interlocked.
                            state.Fps = Math.Clamp(settings.Fps, 0, 30);
                            state.Quality = settings.Quality <= 0 ? 0 : Math.Clamp(settings.Quality, 20, 95);
                            state.Width = settings.MaxWidth;
                            state.Video = settings.Video;
                            Interlocked.Exchange(ref state.Refresh, 1);
                        }
                        else if (kind == "viewer-features")
                        {
                            // Every flag is reassigned on each message, so a later message can
                            // also switch features off. A missing list turns them all off.
                            var features = Json.Deserialize<ViewerFeaturesMessage>(payload).Features ?? Array.Empty<string>();
                            state.FrameAck = features.Contains("frame-ack");
                            state.CursorStream = features.Contains("cursor");
                            state.Tiles = features.Contains("tiles");
                            state.H264 = features.Contains("h264");
                            state.AudioFeature = features.Contains("audio");
                            Interlocked.Exchange(ref state.Refresh, 1);
                        }
                        else if (kind == "viewer-options")
                        {
                            var options = Json.Deserialize<ViewerOptionsMessage>(payload);
                            state.LockOnEnd = options.LockOnEnd;
                            state.AudioWanted = options.Audio;
                            // Mute only when the host delivers audio at all.
                            if (AllowAudio) SpeakerMute?.Set(state, options.MuteHost);
                            // The clipboard only when the host allows it.
                            var clipboard = state.Clipboard;
                            // Enabled needs both the host grant and the viewer's wish, and the
                            // clipboard handler below checks it as well.
                            if (clipboard != null) clipboard.Enabled = AllowClipboard && options.Clipboard;
                        }
                        else if (kind == "clipboard")
                        {
                            // Without both grants the data is simply not applied,
                            // even if the viewer sent it.
                            if (AllowClipboard && AllowInput)
                            {
                                var clipboard = state.Clipboard;
                                if (clipboard != null && clipboard.Enabled)
                                    clipboard.Apply(Json.Deserialize<ClipboardMessage>(payload).Text);
                            }
                        }
                        else if (kind == "power-action")
                            await HandlePowerActionAsync(link, Json.Deserialize<PowerActionMessage>(payload), ct);
                        else if (kind == "screenshot-request")
                            _ = SendScreenshotAsync(link, Json.Deserialize<ScreenshotRequestMessage>(payload).RequestId, ct);
                        else if (kind == "set-resolution")
                            await HandleSetResolutionAsync(link, state, Json.Deserialize<SetResolutionMessage>(payload), ct);
                        else if (kind == "tunnel-open")
                            _ = OpenTunnelAsync(link, state, Json.Deserialize<TunnelOpenMessage>(payload), ct);
                        else if (kind == "tunnel-ack") state.Tunnels?.HandleAck(Json.Deserialize<TunnelAckMessage>(payload));
                        else if (kind == "tunnel-close") state.Tunnels?.HandleClose(Json.Deserialize<TunnelCloseMessage>(payload));
                        else if (kind == "terminal-open")
                        {
                            var open = Json.Deserialize<TerminalOpenMessage>(payload);
                            var refused = TerminalRefusal();
                            if (refused != null)
                            {
                                _log(Shared.L.T("client.hostsvc.log.terminalRefused", ("reason", refused.Text)));
                                await SendSafeAsync(link, new TerminalOpenedMessage(open.Id,
                                    refused.Text, null, refused.Key, refused.Args), ct);
                            }
                            else _ = state.Terminals?.OpenAsync(open);
                        }
                        else if (kind == "terminal-input" && state.Terminals != null)
                            await state.Terminals.InputAsync(Json.Deserialize<TerminalInputMessage>(payload));
                        else if (kind == "terminal-interrupt")
                            state.Terminals?.Interrupt(Json.Deserialize<TerminalInterruptMessage>(payload).Id);
                        else if (kind == "terminal-close")
                            state.Terminals?.Close(Json.Deserialize<TerminalCloseMessage>(payload).Id);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or InvalidDataException or TimeoutException) { }
        finally
        {
            // No more input will ever arrive: let the direct connection stop
            // waiting for messages that can no longer come.
            directMessages.TryComplete();
            // Any key the viewer left held is released, so the host is not left with a stuck
            // modifier.
            ReleaseKeys(pressed);
        }
    }

    /// <summary>
    /// Releases keys the viewer never sent a matching KeyUp for.
    /// </summary>
    private void ReleaseKeys(PressedKeys pressed)
    {
        // TakeAll empties the set, so a second call does nothing.
        var keys = pressed.TakeAll();
        if (keys.Length == 0) return;
        try
        {
            if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
            var region = Volatile.Read(ref _target).Region;
            // Each held key gets a single key-up event on the current capture region.
            foreach (ushort key in keys)
                InputInjector.Apply(InputCodec.KeyPress(key, false), region);
        }
        catch (Exception ex) { _log(Shared.L.T("client.hostsvc.log.releaseKeys", ("error", ex.Message))); }
    }

    /// <summary>Why the terminal may not open, or null when it may.
    /// Localised to wherever the refusal surfaces: the host log here, the viewer
    /// through the error key.</summary>
    private LocalizedText? TerminalRefusal()
    {
        if (!AllowInput || !AllowTerminal)
            return LocalizedText.Of("client.hostsvc.terminalNotAllowed");
        // The terminal is also refused while input goes to the secure desktop.
        if (FollowInputDesktop && DesktopAccess.IsSecureName(DesktopAccess.CurrentName))
            return LocalizedText.Of("client.hostsvc.terminalLocked");
        return null;
    }

    private async Task OpenTunnelAsync(SessionLink link, SessionState state,
        TunnelOpenMessage message, CancellationToken ct)
    {
        // Dial on the host's side: that is the whole point — the port is e.g. an
        // RDP server that only listens on localhost on *its* machine.
        var tunnels = state.Tunnels;
        if (tunnels == null) return;
        if (!AllowInput || !AllowTunnels)
        {
            await SendSafeAsync(link, TunnelFailed(message.Id,
                LocalizedText.Of("client.hostsvc.tunnelNotAllowed")), ct);
            return;
        }
        if (string.IsNullOrWhiteSpace(message.Host) || message.Port is < 1 or > 65535)
        {
            await SendSafeAsync(link, TunnelFailed(message.Id,
                LocalizedText.Of("client.hostsvc.tunnelBadTarget")), ct);
            return;
        }

        var target = $"{message.Host}:{message.Port}";
        // Tunnel opens run concurrently, and HashSet is not thread-safe.
        lock (state.LoggedTunnels)
            if (state.LoggedTunnels.Add(target)) _log(Shared.L.T("client.hostsvc.log.tunnelOpened", ("target", target)));

        // A dual-mode IPv6 socket can reach both IPv4 and IPv6 targets.
        var tcp = new TcpClient(System.Net.Sockets.AddressFamily.InterNetworkV6) { Client = { DualMode = true } };
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10 s limit is linked to the session, so ending the session also stops the
            // attempt.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await tcp.ConnectAsync(message.Host, message.Port, timeout.Token);
        }
        catch (Exception error) when (error is SocketException or OperationCanceledException)
        {
            tcp.Dispose();
            // If the session is ending, there is no one left to tell.
            if (ct.IsCancellationRequested) return;
            var reason = error is SocketException socket
                ? LocalizedText.Of("client.hostsvc.tunnelConnectFailed", ("target", target), ("error", socket.SocketErrorCode))
                : LocalizedText.Of("client.hostsvc.tunnelTimeout", ("target", target));
            await SendSafeAsync(link, TunnelFailed(message.Id, reason), ct);
            return;
        }

        // The id is registered before the reply, so data the viewer sends once it sees "opened"
        // already finds it. Pumping starts only after the reply has been written.
        tunnels.Register(message.Id, tcp);
        await SendSafeAsync(link, new TunnelOpenedMessage(message.Id, null, null, null), ct);
        tunnels.Start(message.Id);
    }

    /// <summary>
    /// A refused tunnel: the error text together with its key and arguments, so
    /// the viewer can show it in its own language.
    /// </summary>
    private static TunnelOpenedMessage TunnelFailed(int id, LocalizedText error) =>
        new(id, error.Text, error.Key, error.Args);

    /// <summary>
    /// Executes a power action requested by the viewer and reports the outcome
    /// back as a notice.
    /// </summary>
    private async Task HandlePowerActionAsync(SessionLink link, PowerActionMessage message, CancellationToken ct)
    {
        if (!AllowInput)
        {
            _log(Shared.L.T("client.hostsvc.log.powerNoControl"));
            await SendSafeAsync(link, HostNoticeMessage.Of(
                LocalizedText.Of("client.hostsvc.notice.powerNoControl"), true), ct);
            return;
        }
        // Unknown actions are ignored without a reply.
        switch (message.Action)
        {
            case "restart":
                _log(Shared.L.T("client.hostsvc.log.restart"));
                var restartRefusal = SystemActions.Restart();
                await SendSafeAsync(link, restartRefusal == null
                    ? HostNoticeMessage.Of(LocalizedText.Of("client.hostsvc.notice.restart"), false)
                    : HostNoticeMessage.Of(
                        LocalizedText.Of("client.hostsvc.notice.restartFailed", ("error", restartRefusal)),
                        true), ct);
                break;
            case "logoff":
                _log(Shared.L.T("client.hostsvc.log.logoff"));
                // The logoff notice goes out before the call, because a logoff that succeeds ends
                // the session that would carry it. A restart is reported after the call, from its
                // result.
                await SendSafeAsync(link, HostNoticeMessage.Of(
                    LocalizedText.Of("client.hostsvc.notice.loggingOff"), false), ct);
                var logOffRefusal = SystemActions.LogOff();
                if (logOffRefusal != null)
                    await SendSafeAsync(link, HostNoticeMessage.Of(
                        LocalizedText.Of("client.hostsvc.notice.logoffFailed", ("error", logOffRefusal)),
                        true), ct);
                break;
        }
    }

    /// <summary>
    /// Grabs one full-resolution PNG of the current capture target and sends it
    /// back, tagged with the viewer's request id.
    /// </summary>
    private async Task SendScreenshotAsync(SessionLink link, int requestId, CancellationToken ct)
    {
        try
        {
            var region = Volatile.Read(ref _target).Region;
            var png = await Task.Run(() =>
            {
                if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
                return ScreenCapture.CapturePng(region, IncludeCursor);
            }, ct);
            // Results above 33554432 bytes (32 MiB) including the 4-byte id are treated as a
            // failure.
            if (png.Length + 4 > 33554432)
                throw new InvalidOperationException(Shared.L.T("client.hostsvc.imageTooLarge"));

            var buffer = new byte[4 + png.Length];
            // Layout: a 4-byte little-endian request id, then the PNG. A failure is those 4 bytes
            // alone.
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0), requestId);
            png.CopyTo(buffer, 4);
            await link.WriteAsync(FrameType.ScreenshotResult, buffer, ct);
            _log(Shared.L.T("client.hostsvc.log.screenshot", ("width", region.Width.ToString()), ("height", region.Height.ToString())));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An empty result tells the viewer its screenshot failed — otherwise the
            // request would just hang until its timeout.
            var buffer = new byte[4];
            // Cancellation is not reported. Any other failure sends the empty result first and
            // then a notice.
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0), requestId);
            try { await link.WriteAsync(FrameType.ScreenshotResult, buffer, ct); } catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
            await SendSafeAsync(link, HostNoticeMessage.Of(
                LocalizedText.Of("client.hostsvc.notice.screenshotFailed", ("error", ex.Message)),
                true), ct);
        }
    }

    /// <summary>
    /// Changes or restores one monitor's display resolution on the viewer's behalf.
    /// A refusal is also sent back as a notice, since the viewer asked for the
    /// change and would otherwise just watch the picture stay the same size.
    /// </summary>
    private async Task HandleSetResolutionAsync(SessionLink link, SessionState state,
        SetResolutionMessage message, CancellationToken ct)
    {
        if (!AllowInput)
        {
            await SendSafeAsync(link, HostNoticeMessage.Of(
                LocalizedText.Of("client.hostsvc.notice.resolutionNoControl"), true), ct);
            return;
        }

        var monitors = _monitors;
        // A monitor index outside the current list is ignored without a notice.
        if (message.Monitor < 0 || message.Monitor >= monitors.Count) return;
        var device = monitors[message.Monitor].Name;

        // Keyed by display name, so a later screen-list refresh reports it — and
        // the session end restores it — for this monitor.
        var restore = message.Width <= 0;
        // A width of 0 or less means restore. Restore returns a bool, which becomes an error
        // string here; Set already returns the error text or null.
        var error = await Task.Run(() =>
        {
            if (FollowInputDesktop) DesktopAccess.EnsureInputDesktop();
            return restore
                ? DisplaySettings.Restore(device) ? null : Shared.L.T("client.hostsvc.restoreFailed")
                : DisplaySettings.Set(device, message.Width, message.Height);
        }, ct);

        if (error != null)
        {
            _log(Shared.L.T("client.hostsvc.log.resolutionError", ("monitor", (message.Monitor + 1).ToString()), ("error", error)));
            await SendSafeAsync(link, HostNoticeMessage.Of(
                LocalizedText.Of("client.hostsvc.notice.resolutionError", ("error", error)),
                true), ct);
            return;
        }

        // The set is changed only after success. Adding an already-changed display again has no
        // effect.
        if (restore) state.ChangedDisplays.Remove(device);
        else state.ChangedDisplays.Add(device);
        _log(restore
            ? Shared.L.T("client.hostsvc.log.resolutionRestored", ("monitor", (message.Monitor + 1).ToString()))
            : Shared.L.T("client.hostsvc.log.resolutionChanged", ("monitor", (message.Monitor + 1).ToString()), ("width", message.Width.ToString()), ("height", message.Height.ToString())));

        // The new mode takes a moment to settle before the monitor list is re-read.
        await Task.Delay(700, ct);
        RefreshMonitors(state);
    }

    /// <summary>
    /// Re-reads the monitor layout after a resolution change.
    /// </summary>
    private void RefreshMonitors(SessionState state)
    {
        var screens = MonitorEnumerator.Enumerate()
            .Select(m => m with { ResolutionChanged = state.ChangedDisplays.Contains(m.Name) })
            .ToList();
        _monitors = screens;

        // The chosen monitor may have been unplugged or rearranged.
        var current = Volatile.Read(ref _target);
        // An index past the new list falls back to -1, the whole virtual desktop. -1 itself stays
        // -1.
        var index = current.MonitorIndex < screens.Count ? current.MonitorIndex : -1;
        Volatile.Write(ref _target, new CaptureTarget { MonitorIndex = index, Region = MonitorEnumerator.Region(screens, index) });

        // The region may have changed size.
        Interlocked.Exchange(ref state.Refresh, 1);
    }

    /// <summary>
    /// Swallows only transport and cancellation errors. Anything else reaches the caller.
    /// </summary>
    private static async Task SendSafeAsync<T>(SessionLink link, T message, CancellationToken ct)
    {
        try { await link.WriteJsonAsync(message, ct); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    private bool SelectMonitor(int index)
    {
        var monitors = _monitors;
        // -1 (all monitors) is valid. Anything below it or past the list is rejected.
        if (index < -1 || index >= monitors.Count) return false;
        // Selecting the current index returns false, so nothing is logged.
        if (Volatile.Read(ref _target).MonitorIndex == index) return false;
        Volatile.Write(ref _target, new CaptureTarget
        {
            MonitorIndex = index,
            Region = MonitorEnumerator.Region(monitors, index),
        });
        return true;
    }

    private ScreenInfoMessage BuildScreenInfo(CaptureTarget target, string? desktop = null)
    {
        var region = target.Region;
        // The terminal and tunnel flags require AllowInput, matching TerminalRefusal and
        // OpenTunnelAsync. The desktop name is sent only when following the input desktop.
        return new ScreenInfoMessage(
            region.Width, region.Height, region.X, region.Y,
            Environment.MachineName,
            _monitors, target.MonitorIndex,
            FollowInputDesktop ? desktop ?? DesktopAccess.CurrentName : null,
            AllowClipboard,
            AllowInput,
            AllowInput && AllowTerminal,
            AllowInput && AllowTunnels,
            AllowAudio);
    }

    private static string DescribeDesktop(string? name) =>
        Shared.L.T(DesktopAccess.IsSecureName(name) ? "client.hostsvc.desktop.secure" : "client.hostsvc.desktop.user");

    private static byte[] BuildScreenPayload(CapturedFrame frame)
    {
        // Layout: width at 0 to 3, height at 4 to 7, UTC ticks at 8 to 15, then the JPEG. For
        // example, a 100000-byte JPEG gives 100016 bytes.
        var payload = new byte[16 + frame.Jpeg.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0), frame.Width);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4), frame.Height);
        BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(8), DateTime.UtcNow.Ticks);
        frame.Jpeg.CopyTo(payload, 16);
        return payload;
    }

    private void Report(string phase, string text) =>
        StatusChanged?.Invoke(new HostStatus(phase, text));

    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CursorPollInterval = TimeSpan.FromMilliseconds(16);

    /// <summary>Where the capture region came from — written by the session loop,
    /// read by capture and input handling.</summary>
    private sealed class CaptureTarget
    {
        /// <summary>-1 = the whole virtual desktop as one frame.</summary>
        public int MonitorIndex { get; init; } = -1;
        public ScreenRegion Region { get; init; }
    }

    /// <summary>Mutable per-connection settings and flags the read loop and the
    /// capture loop share.</summary>
    private sealed class SessionState
    {
        /// <summary>
        /// These are written by the input loop and read by the capture, cursor and audio loops.
        /// </summary>
        public volatile int Fps;
        public volatile int Quality;
        public volatile int Width;
        public volatile bool LockOnEnd;
        public volatile bool FrameAck;
        public volatile bool CursorStream;
        public volatile bool Tiles;
        public volatile bool H264;
        public volatile bool Video;
        public volatile bool AudioFeature;
        public volatile bool AudioWanted;
        /// <summary>
        /// Not volatile: it is only set through Interlocked.
        /// </summary>
        public int Refresh;
        public readonly FrameWindow Frames = new(MaxFramesInFlight);
        public readonly TileEncoder TileEncoder = new();
        /// <summary>Displays this session has changed and has not put back
        /// itself, so they are restored when the session ends.</summary>
        public readonly HashSet<string> ChangedDisplays = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tunnel targets already announced, so each one is logged once
        /// per session rather than once per re-opened tunnel.</summary>
        public readonly HashSet<string> LoggedTunnels = new(StringComparer.OrdinalIgnoreCase);
        public ClipboardSync? Clipboard;
        public TunnelMux? Tunnels;
        public TerminalHost? Terminals;
    }

    private sealed record OutgoingFrame(FrameType Type, byte[] Payload, int Width, int Height);
}
