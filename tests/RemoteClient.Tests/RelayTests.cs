using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Relay;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests;

/// <summary>The relay stand-in, in-process on 127.0.0.1 port 0, against the client's RelayClient.</summary>
public sealed class RelayTests : IAsyncLifetime
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "relay-tests-" + Guid.NewGuid().ToString("N"));
    RelayServer _server = null!;
    static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    public Task InitializeAsync()
    {
        _server = new RelayServer(RelayStore.Create(_folder, "Test CA", "localhost"), "127.0.0.1", 0)
        {
            PingInterval = TimeSpan.FromMilliseconds(500),
            ApprovalTimeout = TimeSpan.FromSeconds(5),
        };
        _server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>A device identity of a new group, issued as registration would.</summary>
    ClientIdentity Device(string groupId, string name)
    {
        using var key = RSA.Create(2048);
        var id = _server.Store.AssignDevice(groupId, new PublicKey(key), name, null, null);
        using var issued = _server.Store.IssueDevice(groupId, id, name, new PublicKey(key));
        return ClientIdentity.FromCertificate(issued.CopyWithPrivateKey(key), X509CertificateLoader.LoadCertificate(_server.Store.Ca.RawData), "");
    }

    string Group(string mode = "own")
    {
        var (groupId, cert) = _server.Store.MakeGroup(new GroupRecord { Name = "G", PasswordMode = mode }, null, TimeSpan.FromDays(30));
        cert.Dispose();
        return groupId;
    }

    Task<RelayConnection> Connect(ClientIdentity identity, string purpose) =>
        RelayClient.ConnectAsync(identity, "127.0.0.1", _server.Port, purpose, null, Ct);

    static async Task<byte[]> ReadKind(RelayConnection connection, string kind)
    {
        var (type, body) = await Frame.ReadAsync(connection.Ssl, Ct);
        Assert.Equal(FrameType.Control, type);
        Assert.Equal(kind, Frame.PeekKind(body));
        return body;
    }

    /// <summary>The host's wait as HostService.ServeAsync plays it: answer pings until an "incoming" arrives.</summary>
    static async Task<IncomingMessage> NextIncoming(RelayConnection connection)
    {
        while (true)
        {
            var (_, body) = await Frame.ReadAsync(connection.Ssl, Ct);
            var kind = Frame.PeekKind(body);
            if (kind == "ping") await Frame.WriteJsonAsync(connection.Ssl, new PingMessage(DateTime.UtcNow.Ticks), Ct);
            if (kind == "incoming") return Json.Deserialize<IncomingMessage>(body);
        }
    }

    [Fact]
    public async Task Host_gets_hello_then_policy_and_pings_that_it_answers()
    {
        var group = Group("own");
        using var host = Device(group, "host-pc");
        using var connection = await Connect(host, "host");
        Assert.Equal(host.Info.Id, connection.Hello.PeerId);

        var policy = Json.Deserialize<HostPolicyMessage>(await ReadKind(connection, "host-policy"));
        Assert.Equal("own", policy.PasswordMode);
        Assert.Equal(_server.Store.PasswordState(host.Info.Id).Password, policy.Password);
        // Answered pings keep the host online past the three-interval limit.
        for (var i = 0; i < 5; i++)
        {
            await ReadKind(connection, "ping");
            await Frame.WriteJsonAsync(connection.Ssl, new PingMessage(DateTime.UtcNow.Ticks), Ct);
        }
    }

    [Fact]
    public async Task Certificate_of_another_ca_is_refused_as_authentication()
    {
        using var otherCa = CertificateIssuer.CreateCa("Other", TimeSpan.FromDays(1));
        var now = DateTimeOffset.UtcNow;
        var cert = CertificateIssuer.Issue(otherCa, "x", CertificateUsage.Client, now.AddHours(-1), now.AddDays(1),
            CertificateIssuer.Extensions(CertKind.Legacy, deviceId: "12345678"));
        // The identity trusts the real relay's CA, so only the relay's verdict on the client certificate is tested.
        using var stranger = ClientIdentity.FromCertificate(cert, X509CertificateLoader.LoadCertificate(_server.Store.Ca.RawData), "");
        await Assert.ThrowsAnyAsync<AuthenticationException>(() => Connect(stranger, "host"));
    }

    public enum Outcome { OtherGroup, WrongPassword, Refused, Accepted }

    [Theory]
    [InlineData(Outcome.OtherGroup, "reason.notConnected")]
    [InlineData(Outcome.WrongPassword, "reason.wrongPassword")]
    [InlineData(Outcome.Refused, "client.hostsvc.busyTest")]
    [InlineData(Outcome.Accepted, null)]
    public async Task Viewer_connect_routes_checks_password_and_pipes(Outcome outcome, string? expectedKey)
    {
        var group = Group("auto");
        using var host = Device(group, "host-pc");
        using var viewer = Device(outcome == Outcome.OtherGroup ? Group() : group, "viewer-pc");
        using var hostConnection = await Connect(host, "host");
        await ReadKind(hostConnection, "host-policy");
        var password = _server.Store.PasswordState(host.Info.Id).Password!;

        // The host side: decide on "incoming", then stream.
        var hostSide = Task.Run(async () =>
        {
            var request = await NextIncoming(hostConnection);
            Assert.Equal(viewer.Info.Id, request.ViewerId);
            var accept = outcome == Outcome.Accepted;
            await Frame.WriteJsonAsync(hostConnection.Ssl, new IncomingResponseMessage(request.SessionId, accept,
                accept ? null : "busy", accept ? null : "client.hostsvc.busyTest", null), Ct);
            if (!accept) return request.SessionId;
            await hostConnection.Ssl.WriteAsync("from host"u8.ToArray(), Ct);
            var echo = new byte[11];
            await hostConnection.Ssl.ReadExactlyAsync(echo, Ct);
            Assert.Equal("from viewer"u8.ToArray(), echo);
            return request.SessionId;
        });

        using var viewerConnection = await Connect(viewer, "connect");
        await Frame.WriteJsonAsync(viewerConnection.Ssl, new ConnectMessage(host.Info.Id, true,
            outcome == Outcome.WrongPassword ? password + "x" : password), Ct);
        var (_, answer) = await Frame.ReadAsync(viewerConnection.Ssl, Ct);
        if (expectedKey != null)
        {
            Assert.Equal("failed", Frame.PeekKind(answer));
            Assert.Equal(expectedKey, Json.Deserialize<FailedMessage>(answer).ErrorKey);
            if (outcome == Outcome.Refused) Assert.Equal("busy", Json.Deserialize<FailedMessage>(answer).Error);
            return;
        }
        var connected = Json.Deserialize<ConnectedMessage>(answer);
        Assert.Equal(host.Info.Id, connected.PeerId);
        var fromHost = new byte[9];
        await viewerConnection.Ssl.ReadExactlyAsync(fromHost, Ct);
        Assert.Equal("from host"u8.ToArray(), fromHost);
        await viewerConnection.Ssl.WriteAsync("from viewer"u8.ToArray(), Ct);
        Assert.Equal(connected.SessionId, await hostSide);

        // Closing one side ends the session; an "auto" device then has a new password.
        viewerConnection.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => Frame.ReadAsync(hostConnection.Ssl, Ct));
        Assert.NotEqual(password, _server.Store.PasswordState(host.Info.Id).Password);
    }

    [Fact]
    public async Task Stun_binding_request_gets_the_senders_address()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, 0x0001);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), 0x2112A442);
        RandomNumberGenerator.Fill(request.AsSpan(8, 12));
        await udp.SendAsync(request, new IPEndPoint(IPAddress.Loopback, _server.Port), Ct);
        var reply = (await udp.ReceiveAsync(Ct)).Buffer;

        Assert.Equal(0x0101, BinaryPrimitives.ReadUInt16BigEndian(reply));
        Assert.Equal(request.AsSpan(8, 12).ToArray(), reply.AsSpan(8, 12).ToArray());
        Assert.Equal(0x0020, BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(20)));
        var port = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(26)) ^ 0x2112;
        var raw = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(28)) ^ 0x2112A442;
        var address = new IPAddress([(byte)(raw >> 24), (byte)(raw >> 16), (byte)(raw >> 8), (byte)raw]);
        Assert.Equal((IPEndPoint)udp.Client.LocalEndPoint!, new IPEndPoint(address, port));
    }

    // Connect on the main window: the viewer session through the relay to a host that answers as HostService does.
    [Fact]
    public async Task ViewerConnectsThroughTheRelayAndBothSidesShowTheSameCode()
    {
        var group = Group("own");
        using var host = Device(group, "host-pc");
        using var viewer = Device(group, "viewer-pc");
        using var hostConnection = await RelayClient.ConnectAsync(host, "127.0.0.1", _server.Port, "host", null, Ct);
        var hostSide = Task.Run(async () =>
        {
            var request = await NextIncoming(hostConnection);
            await Frame.WriteJsonAsync(hostConnection.Ssl, new IncomingResponseMessage(request.SessionId, true, null, null, null), Ct);
            var secure = await EndToEnd.EstablishAsync(hostConnection.Ssl, host, true, request.SessionId, request.ViewerId, Ct);
            var link = new SessionLink(secure.Stream);
            var (_, features) = await link.ReadAsync(Ct);
            return (secure.VerificationCode, Frame.PeekKind(features), link);
        });
        string password = _server.Store.PasswordState(host.Info.Id).Password!;

        var wrong = await Assert.ThrowsAsync<RemoteException>(() => ViewerSession.ConnectAsync(viewer, "127.0.0.1", _server.Port,
            host.Info.Id, true, password + "x", _ => { }, Ct, false, DirectTransports.None));
        using var session = await ViewerSession.ConnectAsync(viewer, "127.0.0.1", _server.Port, Format.PeerId(host.Info.Id), true,
            password, _ => { }, Ct, false, DirectTransports.None);
        var (code, firstKind, hostLink) = await hostSide;

        Assert.Equal("reason.wrongPassword", wrong.Key);
        Assert.Equal(host.Info.Id, session.PeerId);
        Assert.Equal(code, session.VerificationCode);
        Assert.Equal("viewer-features", firstKind);
        Assert.Equal(Certificates.KeyFingerprint(host.Certificate), session.PeerKeyFingerprint);
        session.Dispose();
        using (hostLink)
        {
            Assert.Equal("session-end", Frame.PeekKind((await hostLink.ReadAsync(Ct)).Payload));
        }
    }

    [Fact]
    public async Task SharingGoesOnlineGetsThePolicyAndARefusedViewerGetsTheHostsReason()
    {
        var group = Group("none");
        using var hostIdentity = Device(group, "host-pc");
        using var viewer = Device(group, "viewer-pc");
        var online = new TaskCompletionSource<HostStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        var policy = new TaskCompletionSource<HostPolicyMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var asked = new TaskCompletionSource<IncomingMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var host = new HostService(hostIdentity, _ => { }) { RelayHost = "127.0.0.1", RelayPort = _server.Port, AllowDirect = false };
        host.StatusChanged += status => { if (status.Phase == "online") online.TrySetResult(status); };
        host.PolicyReceived += message => policy.TrySetResult(message);
        host.Approval = request =>
        {
            asked.TrySetResult(request);
            return Task.FromResult(new SessionApproval(false, false, null));
        };
        host.Start();
        try
        {
            Assert.Contains(Format.PeerId(hostIdentity.Info.Id), (await online.Task.WaitAsync(Ct)).Text);
            Assert.Equal("none", (await policy.Task.WaitAsync(Ct)).PasswordMode);

            var refused = await Assert.ThrowsAsync<RemoteException>(() => ViewerSession.ConnectAsync(viewer, "127.0.0.1", _server.Port,
                hostIdentity.Info.Id, false, null, _ => { }, Ct, false, DirectTransports.None));

            Assert.Equal("client.hostsvc.rejected", refused.Key);
            Assert.Equal(viewer.Info.Id, (await asked.Task).ViewerId);
            Assert.False(host.InSession);
        }
        finally
        {
            await host.StopAsync();
        }
    }
}
