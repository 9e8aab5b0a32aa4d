using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Relay;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests.Client;

/// <summary>Connect on the main window: the viewer session through the relay stand-in to a host that
/// answers as HostService does (hello, policy, incoming, the end-to-end handshake as initiator).</summary>
public sealed class ConnectJobTests : IAsyncLifetime
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "connect-job-" + Guid.NewGuid().ToString("N"));
    RelayServer _server = null!;
    static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    public Task InitializeAsync()
    {
        _server = new RelayServer(RelayStore.Create(_folder, "Test CA", "localhost"), "127.0.0.1", 0);
        _server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    ClientIdentity Device(string groupId, string name)
    {
        using var key = RSA.Create(2048);
        var id = _server.Store.AssignDevice(groupId, new PublicKey(key), name, null, null);
        using var issued = _server.Store.IssueDevice(groupId, id, name, new PublicKey(key));
        return ClientIdentity.FromCertificate(issued.CopyWithPrivateKey(key), X509CertificateLoader.LoadCertificate(_server.Store.Ca.RawData), "");
    }

    [Fact]
    public async Task ViewerConnectsThroughTheRelayAndBothSidesShowTheSameCode()
    {
        var (group, cert) = _server.Store.MakeGroup(new GroupRecord { Name = "Office", PasswordMode = "own" }, null, TimeSpan.FromDays(30));
        cert.Dispose();
        using var host = Device(group, "host-pc");
        using var viewer = Device(group, "viewer-pc");
        using var hostConnection = await RelayClient.ConnectAsync(host, "127.0.0.1", _server.Port, "host", null, Ct);
        var hostSide = Task.Run(async () =>
        {
            while (true)
            {
                var (_, body) = await Frame.ReadAsync(hostConnection.Ssl, Ct);
                var kind = Frame.PeekKind(body);
                if (kind == "ping") await Frame.WriteJsonAsync(hostConnection.Ssl, new PingMessage(DateTime.UtcNow.Ticks), Ct);
                if (kind != "incoming") continue;
                var request = Json.Deserialize<IncomingMessage>(body);
                await Frame.WriteJsonAsync(hostConnection.Ssl, new IncomingResponseMessage(request.SessionId, true, null, null, null), Ct);
                var secure = await EndToEnd.EstablishAsync(hostConnection.Ssl, host, true, request.SessionId, request.ViewerId, Ct);
                var link = new SessionLink(secure.Stream);
                var (_, features) = await link.ReadAsync(Ct);
                return (secure.VerificationCode, Frame.PeekKind(features), link);
            }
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
        var (group, cert) = _server.Store.MakeGroup(new GroupRecord { Name = "Office", PasswordMode = "none" }, null, TimeSpan.FromDays(30));
        cert.Dispose();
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
