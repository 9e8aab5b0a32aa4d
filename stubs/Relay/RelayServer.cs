// Part of the stand-in for the relay server: its TLS listener, registration, hosting, viewer routing and directory.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace Relay;

/// <summary>
/// The relay stand-in's server: TLS with client certificates of its CA, one purpose per connection
/// (<see cref="ClientHelloMessage"/>), and a STUN answer on the same port number over UDP.
/// Start it with <see cref="Start"/>; port 0 picks a free port (<see cref="Port"/>).
/// </summary>
public sealed class RelayServer : IAsyncDisposable
{
    static readonly TimeSpan SetupTimeout = TimeSpan.FromSeconds(15);

    readonly string _host;
    readonly int _requestedPort;
    readonly Action<string> _log;
    readonly CancellationTokenSource _stop = new();
    readonly Dictionary<(string Group, string Id), HostLink> _hosts = new();
    readonly List<Task> _running = [];
    TcpListener? _listener;
    StunResponder? _stun;

    public RelayServer(RelayStore store, string host = "127.0.0.1", int port = 7443, Action<string>? log = null)
    {
        Store = store;
        _host = host;
        _requestedPort = port;
        _log = log ?? (_ => { });
    }

    public RelayStore Store { get; }
    public string Folder => Store.Folder;
    /// <summary>The bound TCP port (and the STUN UDP port), known after <see cref="Start"/>.</summary>
    public int Port { get; private set; }
    /// <summary>How often an idle host is pinged; a host silent for three intervals is dropped.</summary>
    static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
    /// <summary>How long a viewer waits for the host's answer (the host's dialog allows 60 s).</summary>
    public TimeSpan ApprovalTimeout { get; set; } = TimeSpan.FromSeconds(75);

    public void Start()
    {
        var address = IPAddress.TryParse(_host, out var ip) ? ip
            : Dns.GetHostAddresses(_host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        _listener = new TcpListener(address, _requestedPort);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        try
        {
            _stun = new StunResponder(new IPEndPoint(address, Port), _log);
            Track(_stun.RunAsync(_stop.Token));
        }
        catch (SocketException ex) { _log($"No STUN answer: {ex.Message}"); }
        Track(AcceptLoopAsync(_listener, _stop.Token));
        _log($"Relay stand-in listening on {address}:{Port} (TLS, STUN over UDP), folder {Folder}");
    }

    void Track(Task task) { lock (_running) { _running.RemoveAll(t => t.IsCompleted); _running.Add(task); } }

    async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            Track(Task.Run(() => HandleAsync(tcp, ct), CancellationToken.None));
        }
    }

    /// <summary>
    /// The handshake only asks for a certificate (TLS proves the client holds its key); the chain to
    /// the relay's CA is checked right after, so the refusal can travel as a readable reply: with
    /// TLS 1.3 a refusal inside the handshake reaches the client as a bare end of stream.
    /// </summary>
    static bool RequireCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors) =>
        certificate is not null;

    async Task HandleAsync(TcpClient tcp, CancellationToken ct)
    {
        var remote = tcp.Client.RemoteEndPoint;
        using var _ = tcp;
        tcp.NoDelay = true;
        await using var ssl = new SslStream(tcp.GetStream(), false, RequireCertificate);
        try
        {
            ClientHelloMessage hello;
            PeerIdentity info;
            using (var setup = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                setup.CancelAfter(SetupTimeout);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificateContext = SslStreamCertificateContext.Create(Store.ServerCertificate, [Store.Ca], offline: true),
                    ClientCertificateRequired = true,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, setup.Token).ConfigureAwait(false);
                using var peer = X509CertificateLoader.LoadCertificate(ssl.RemoteCertificate!.GetRawCertData());
                if (!Certificates.Validate(peer, Store.Ca, "client", out var error))
                {
                    _log($"{remote}: certificate refused: {error}");
                    await FailAsync(ssl, setup.Token, "reason.certificateRejected", ("error", error ?? "")).ConfigureAwait(false);
                    return;
                }
                info = Certificates.Describe(peer);
                hello = await ReadAsync<ClientHelloMessage>(ssl, setup.Token).ConfigureAwait(false);
            }
            var groupId = info.GroupId ?? RelayStore.LegacyGroupId;
            _log($"{remote}: {hello.Purpose} from {info.DisplayId} (group {groupId})");
            var client = new Client(ssl, tcp, info, groupId, hello.MachineName);
            switch (hello.Purpose)
            {
                case "register": await RegisterAsync(client, ct).ConfigureAwait(false); break;
                case "host": await HostAsync(client, ct).ConfigureAwait(false); break;
                case "connect": await ConnectAsync(client, ct).ConfigureAwait(false); break;
                case "password-get" or "password-set" or "peer-list": await DirectoryAsync(client, hello.Purpose, ct).ConfigureAwait(false); break;
            }
        }
        catch (Exception ex) when (ex is IOException or AuthenticationException or InvalidDataException or OperationCanceledException
            or ObjectDisposedException or SocketException or CryptographicException)
        {
            if (!ct.IsCancellationRequested) _log($"{remote}: closed: {ex.Message}");
        }
    }

    sealed record Client(SslStream Ssl, TcpClient Tcp, PeerIdentity Info, string GroupId, string MachineName)
    {
        /// <summary>Device and legacy certificates name one device; a group certificate names none.</summary>
        public bool IsDevice => Info.Kind != CertKind.GroupClient;
    }

    static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var (type, body) = await Frame.ReadAsync(stream, ct).ConfigureAwait(false);
        var expected = Json.KindOf(typeof(T));
        if (type != FrameType.Control || Frame.PeekKind(body) != expected)
            throw new InvalidDataException($"Expected \"{expected}\", got \"{Frame.PeekKind(body)}\".");
        return Json.Deserialize<T>(body);
    }

    static FailedMessage Failure(string key, params (string Name, string Value)[] args) =>
        new(L.T(key, args.Select(a => (a.Name, (object?)a.Value)).ToArray()), key,
            args.Length == 0 ? null : args.ToDictionary(a => a.Name, a => a.Value));

    static Task FailAsync(Stream stream, CancellationToken ct, string key, params (string, string)[] args) =>
        Frame.WriteJsonAsync(stream, Failure(key, args), ct);

    /// <summary>Device certificates of other groups route nowhere; device purposes need a device certificate.</summary>
    async Task<bool> RequireDeviceAsync(Client client, CancellationToken ct)
    {
        if (client.IsDevice)
        {
            Store.Touch(client.Info.Id, client.GroupId, client.Info.Kind == CertKind.Legacy ? client.Info.Name : client.MachineName);
            return true;
        }
        await FailAsync(client.Ssl, ct, "reason.deviceRequired").ConfigureAwait(false);
        return false;
    }

    Task HelloAsync(Client client, CancellationToken ct) =>
        Frame.WriteJsonAsync(client.Ssl, new HelloMessage(client.Info.Id), ct);

    // ---- register -------------------------------------------------------------------------------

    /// <summary>
    /// Issues a device certificate for the submitted key within the registrar's group: a group
    /// certificate registers, a device certificate renews (keeping its id), a valid legacy
    /// certificate for the same key carries its id over.
    /// </summary>
    async Task RegisterAsync(Client client, CancellationToken ct)
    {
        await HelloAsync(client, ct).ConfigureAwait(false);
        var request = await ReadAsync<RegisterDeviceMessage>(client.Ssl, ct).ConfigureAwait(false);
        var groupId = client.GroupId;
        if (Store.Group(groupId) is null) Store.PutGroup(groupId, new GroupRecord { Name = client.Info.Name });

        var key = PublicKey.CreateFromSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);

        string? legacyId = null;
        if (request.LegacyCertificate is { } proofText)
        {
            using var proof = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(proofText));
            var proofInfo = Certificates.Describe(proof);
            if (proofInfo.Kind == CertKind.Legacy && Certificates.Validate(proof, Store.Ca, "client", out _)
                && string.Equals(Certificates.KeyFingerprint(proof), Certificates.KeyFingerprint(key), StringComparison.OrdinalIgnoreCase))
                legacyId = proofInfo.Id;
        }

        var machine = string.IsNullOrWhiteSpace(request.MachineName) ? client.MachineName : request.MachineName.Trim();
        var renewing = client.Info.Kind == CertKind.DeviceClient ? client.Info.Id : null;
        var id = Store.AssignDevice(groupId, key, machine, renewing, legacyId);
        using var issued = Store.IssueDevice(groupId, id, machine, key);
        await Frame.WriteJsonAsync(client.Ssl, new RegisterDeviceResponseMessage(true, Convert.ToBase64String(issued.RawData), null), ct)
            .ConfigureAwait(false);
        _log($"Registered device {Format.PeerId(id)} ({machine}) in group {groupId}");
    }

    // ---- host -----------------------------------------------------------------------------------

    /// <summary>
    /// Hello, the policy, then pings while idle. The read loop takes pings and answers to
    /// <see cref="IncomingMessage"/>s; after an accepted one the stream belongs to the viewer's pipe.
    /// </summary>
    async Task HostAsync(Client client, CancellationToken ct)
    {
        if (!await RequireDeviceAsync(client, ct).ConfigureAwait(false)) return;
        var id = client.Info.Id;
        var name = Store.Device(id)?.Name ?? client.Info.Name;
        var link = new HostLink(id, client.GroupId, name, client.Tcp, client.Ssl);
        HostLink? previous = null;
        var lastHeard = default(DateTime);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pings = Task.CompletedTask;
        try
        {
            // Listed before the hello goes out, so a host that has its hello is online for viewers.
            await link.OpenAsync(() =>
            {
                lock (_hosts)
                {
                    _hosts.TryGetValue((client.GroupId, id), out previous);
                    _hosts[(client.GroupId, id)] = link;
                }
            }, async () =>
            {
                await HelloAsync(client, ct).ConfigureAwait(false);
                await Frame.WriteJsonAsync(client.Ssl, Store.Policy(id), ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
            // A reconnecting host replaces its stale connection.
            previous?.Close();
            _log($"Host {Format.PeerId(id)} ({name}) online");
            lastHeard = DateTime.UtcNow;
            pings = PingLoopAsync(link, () => lastHeard, stop.Token);
            while (true)
            {
                var (type, body) = await Frame.ReadAsync(client.Ssl, ct).ConfigureAwait(false);
                lastHeard = DateTime.UtcNow;
                if (type != FrameType.Control || Frame.PeekKind(body) != "incoming-response") continue;
                if (!link.Answer(Json.Deserialize<IncomingResponseMessage>(body))) break;
            }
            if (link.InSession) await link.SessionEnded.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            stop.Cancel();
            lock (_hosts)
                if (_hosts.TryGetValue((client.GroupId, id), out var current) && current == link)
                    _hosts.Remove((client.GroupId, id));
            link.Close();
            try { await pings.ConfigureAwait(false); } catch (OperationCanceledException) { }
            _log($"Host {Format.PeerId(id)} offline");
        }
    }

    async Task PingLoopAsync(HostLink link, Func<DateTime> lastHeard, CancellationToken ct)
    {
        while (true)
        {
            await Task.Delay(PingInterval, ct).ConfigureAwait(false);
            if (link.InSession) continue;
            if (DateTime.UtcNow - lastHeard() > PingInterval * 3) { link.Close(); return; }
            try { await link.SendIdleAsync(new PingMessage(DateTime.UtcNow.Ticks), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { link.Close(); return; }
        }
    }

    HostLink? Online(string groupId, string id)
    {
        lock (_hosts) return _hosts.GetValueOrDefault((groupId, id));
    }

    /// <summary>Tells an idle host its changed policy; a busy one reads it on its next connection.</summary>
    async Task PushPolicyAsync(string groupId, string id, CancellationToken ct)
    {
        if (Online(groupId, id) is not { } link) return;
        try { await link.SendIdleAsync(Store.Policy(id), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { link.Close(); }
    }

    // ---- connect (viewer) -----------------------------------------------------------------------

    /// <summary>
    /// The viewer's exchange, after its hello: viewer → <see cref="ConnectMessage"/>(Target canonical,
    /// AllowInput, Password or null); relay → one frame, either <see cref="FailedMessage"/>
    /// ("reason.notConnected" {target} when the id is not online in the viewer's group,
    /// "reason.wrongPassword", "reason.busy", "reason.hostTimeout", or the host's refusal with its
    /// text, key and args) or <see cref="ConnectedMessage"/>(SessionId, host id, host name). After
    /// "connected" the stream is piped byte for byte to the host, whose <see cref="IncomingMessage"/>
    /// named the same SessionId and the viewer's id, until either side closes.
    /// </summary>
    async Task ConnectAsync(Client client, CancellationToken ct)
    {
        if (!await RequireDeviceAsync(client, ct).ConfigureAwait(false)) return;
        await HelloAsync(client, ct).ConfigureAwait(false);
        var request = await ReadAsync<ConnectMessage>(client.Ssl, ct).ConfigureAwait(false);
        var target = Format.NormalizePeerId(request.Target);
        // Routing stays inside the viewer's group: a device of another group is "not connected".
        if (Online(client.GroupId, target) is not { } link || target == client.Info.Id)
        {
            await FailAsync(client.Ssl, ct, "reason.notConnected", ("target", Format.PeerId(target))).ConfigureAwait(false);
            return;
        }
        if (!Store.CheckPassword(target, request.Password))
        {
            _log($"Wrong password for {Format.PeerId(target)} from {client.Info.DisplayId}");
            await FailAsync(client.Ssl, ct, "reason.wrongPassword").ConfigureAwait(false);
            return;
        }
        var sessionId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var viewerName = Store.Device(client.Info.Id)?.Name ?? client.MachineName;
        var groupName = Store.Group(client.GroupId)?.Name ?? client.Info.Name;
        Task<IncomingResponseMessage>? answer;
        try { answer = await link.OfferAsync(new IncomingMessage(sessionId, client.Info.Id, viewerName, groupName, request.AllowInput), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { link.Close(); answer = null; }
        if (answer is null)
        {
            await FailAsync(client.Ssl, ct, "reason.busy").ConfigureAwait(false);
            return;
        }
        IncomingResponseMessage response;
        try { response = await answer.WaitAsync(ApprovalTimeout, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            link.Withdraw(sessionId);
            await FailAsync(client.Ssl, ct, ex is TimeoutException ? "reason.hostTimeout" : "reason.notConnected",
                ("target", Format.PeerId(target))).ConfigureAwait(false);
            return;
        }
        if (!response.Accepted)
        {
            var refusal = new FailedMessage(response.Error ?? L.T("reason.refused"), response.Error is null && response.ErrorKey is null ? "reason.refused" : response.ErrorKey,
                response.ErrorArgs);
            await Frame.WriteJsonAsync(client.Ssl, refusal, ct).ConfigureAwait(false);
            return;
        }
        try
        {
            await Frame.WriteJsonAsync(client.Ssl, new ConnectedMessage(sessionId, target, link.Name), ct).ConfigureAwait(false);
            _log($"Session {client.Info.DisplayId} -> {Format.PeerId(target)} started");
            // An "auto" device never lets the same password in twice; the host reads the new one on reconnect,
            // so it is drawn before either side sees the end.
            await PipeAsync(client, link, () => Store.RotateAfterSession(target), ct).ConfigureAwait(false);
        }
        finally
        {
            link.SessionEnded.TrySetResult();
            link.Close();
            _log($"Session with {Format.PeerId(target)} ended");
        }
    }

    static async Task PipeAsync(Client viewer, HostLink host, Action ended, CancellationToken ct)
    {
        var up = CopyAsync(viewer.Ssl, host.Ssl, ct);
        var down = CopyAsync(host.Ssl, viewer.Ssl, ct);
        await Task.WhenAny(up, down).ConfigureAwait(false);
        ended();
        // One side closed: closing both sockets ends the other copy.
        try { viewer.Tcp.Close(); } catch { }
        host.Close();
        try { await Task.WhenAll(up, down).ConfigureAwait(false); } catch { }
    }

    static async Task CopyAsync(Stream from, Stream to, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                await to.FlushAsync(ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
    }

    // ---- device password and peer list ---------------------------------------------------------

    async Task DirectoryAsync(Client client, string purpose, CancellationToken ct)
    {
        if (purpose == "peer-list")
        {
            await HelloAsync(client, ct).ConfigureAwait(false);
            await ReadAsync<PeerListRequestMessage>(client.Ssl, ct).ConfigureAwait(false);
            await Frame.WriteJsonAsync(client.Ssl, PeerListFor(client), ct).ConfigureAwait(false);
            return;
        }
        if (!await RequireDeviceAsync(client, ct).ConfigureAwait(false)) return;
        await HelloAsync(client, ct).ConfigureAwait(false);
        var id = client.Info.Id;
        if (purpose == "password-set")
        {
            var request = await ReadAsync<DevicePasswordSetMessage>(client.Ssl, ct).ConfigureAwait(false);
            if (Store.SetPassword(id, request.Password) is { } refusal)
            {
                await FailAsync(client.Ssl, ct, refusal).ConfigureAwait(false);
                return;
            }
            await PushPolicyAsync(client.GroupId, id, ct).ConfigureAwait(false);
        }
        else await ReadAsync<DevicePasswordRequestMessage>(client.Ssl, ct).ConfigureAwait(false);
        await Frame.WriteJsonAsync(client.Ssl, Store.PasswordState(id), ct).ConfigureAwait(false);
    }

    /// <summary>The other devices of the caller's group with their state, or ListDisabled by the group's setting.</summary>
    PeerList PeerListFor(Client client)
    {
        if (Store.Group(client.GroupId)?.ListDisabled == true) return new PeerList(true, []);
        var items = new List<PeerListItem>();
        foreach (var (id, device) in Store.DevicesOf(client.GroupId))
        {
            if (id == client.Info.Id) continue;
            var link = Online(client.GroupId, id);
            var requires = Store.RequiresPassword(id);
            var state = link is null ? "relay.peers.offline" : link.InSession ? "relay.peers.inSession" : "relay.peers.online";
            items.Add(new PeerListItem(Format.PeerId(id), device.Name,
                L.T(requires ? "relay.peers.password" : "relay.peers.noPassword"), L.T(state), requires));
        }
        return new PeerList(false, items);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { _listener?.Stop(); } catch { }
        _stun?.Dispose();
        List<HostLink> links;
        lock (_hosts) links = [.. _hosts.Values];
        foreach (var link in links) link.Close();
        Task[] running;
        lock (_running) running = [.. _running];
        try { await Task.WhenAll(running).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
        _stop.Dispose();
    }
}
