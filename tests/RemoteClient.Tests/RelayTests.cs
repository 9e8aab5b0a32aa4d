/*
 * Runs a real RelayServer in-process and drives it with device identities and group bundles issued
 * by that server's own store. InitializeAsync must run before any helper, since Device and Group
 * read _server.Store. DisposeAsync stops the server before it deletes the temporary folder that
 * holds the store and the written bundles. The first test connects a viewer through
 * GroupMemberships to a host played by hand with raw frames. The second runs HostService and
 * ViewerSession against each other.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Relay;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests;

/// <summary>The connect and sharing jobs through the relay stand-in, in-process on 127.0.0.1 port 0.</summary>
public sealed class RelayTests : IAsyncLifetime
{
    /// <summary>
    /// A new folder per test class instance, so test runs never share a store or bundle files.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "relay-tests-" + Guid.NewGuid().ToString("N"));
    RelayServer _server = null!;
    /// <summary>
    /// A single static token for every test: its 30-second timer starts when the type is
    /// initialised, not per test, so it bounds all awaited reads and writes together.
    /// </summary>
    static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    public Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, so the tests always read _server.Port after Start
        // instead of using a fixed number.
        _server = new RelayServer(RelayStore.Create(_folder, "Test CA", "localhost"), "127.0.0.1", 0)
        {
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
        // The same RSA key is registered as the device's public key and then attached as the
        // private key of the issued certificate, so the returned identity can prove it owns the id
        // the store assigned.
        using var key = RSA.Create(2048);
        var id = _server.Store.AssignDevice(groupId, new PublicKey(key), name, null, null);
        using var issued = _server.Store.IssueDevice(groupId, id, name, new PublicKey(key));
        return ClientIdentity.FromCertificate(issued.CopyWithPrivateKey(key), X509CertificateLoader.LoadCertificate(_server.Store.Ca.RawData), "");
    }

    /// <summary>A new group and its certificate bundle, as the relay's "group" command writes it.</summary>
    (string GroupId, CertificateEntry Entry) Group(string mode)
    {
        // The group certificate is disposed once exported; the PFX password "secret" must match
        // the one the first test passes to CertificateSet.
        var (groupId, cert) = _server.Store.MakeGroup(new GroupRecord { Name = "G", PasswordMode = mode }, null, TimeSpan.FromDays(30));
        var entry = new CertificateEntry { Path = Path.Combine(_folder, groupId + ".pfx") };
        using (cert) File.WriteAllBytes(entry.Path, Certificates.ExportPfx(cert, _server.Store.Ca, "secret"));
        return (groupId, entry);
    }

    /// <summary>The host's wait as HostService.ServeAsync plays it: answer pings until an "incoming" arrives.</summary>
    static async Task<IncomingMessage> NextIncoming(RelayConnection connection)
    {
        while (true)
        {
            // Frames that are neither a ping nor an incoming request are read and dropped.
            var (_, body) = await Frame.ReadAsync(connection.Ssl, Ct);
            var kind = Frame.PeekKind(body);
            if (kind == "ping") await Frame.WriteJsonAsync(connection.Ssl, new PingMessage(DateTime.UtcNow.Ticks), Ct);
            if (kind == "incoming") return Json.Deserialize<IncomingMessage>(body);
        }
    }

    // Connect on the main window: through the viewer's groups in turn, to a host that answers as HostService does.
    [Fact]
    public async Task ViewerConnectsThroughTheGroupThatSeesTheHostAndBothSidesShowTheSameCode()
    {
        // The viewer holds two groups; the host is online in the second only.
        var (_, firstEntry) = Group("own");
        var (second, secondEntry) = Group("own");
        using var host = Device(second, "host-pc");
        const X509KeyStorageFlags Flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
        // Passwords are keyed by reference, so each entry is matched to its password by instance,
        // not by comparing values.
        using var set = CertificateSet.LoadAvailable([firstEntry, secondEntry], Flags, out _,
            new Dictionary<CertificateEntry, string>(ReferenceEqualityComparer.Instance) { [firstEntry] = "secret", [secondEntry] = "secret" })!;
        using var key = DeviceKey.CreateNew(null);
        await using var groups = new GroupMemberships(set, new DeviceEnrollment(key, Path.Combine(_folder, "viewer"), Flags),
            () => "127.0.0.1", () => _server.Port, _ => { });
        var remembered = new List<(string Target, string GroupId)>();
        // Records which group a successful connect went through. The assertion below expects
        // exactly one entry, for the second group, so neither the first group's miss nor the
        // wrong-password failure is recorded.
        groups.RememberGroup = (target, groupId) => remembered.Add((target, groupId));
        using var hostConnection = await RelayClient.ConnectAsync(host, "127.0.0.1", _server.Port, "host", null, Ct);
        // The host side runs concurrently because it must accept the incoming request while the
        // viewer's ConnectAsync is still waiting on it.
        var hostSide = Task.Run(async () =>
        {
            var request = await NextIncoming(hostConnection);
            await Frame.WriteJsonAsync(hostConnection.Ssl, new IncomingResponseMessage(request.SessionId, true, null, null, null), Ct);
            // Runs the end-to-end handshake over the same TLS stream with the request's session
            // and viewer ids; the viewer derives the same verification code, which is compared
            // below.
            var secure = await EndToEnd.EstablishAsync(hostConnection.Ssl, host, true, request.SessionId, request.ViewerId, Ct);
            var link = new SessionLink(secure.Stream);
            var (_, features) = await link.ReadAsync(Ct);
            return (secure.VerificationCode, Frame.PeekKind(features), link);
        });
        string password = _server.Store.PasswordState(host.Info.Id).Password!;
        var target = Format.PeerId(host.Info.Id);

        // "Not connected" in the first group moves on; a wrong password in the second does not.
        var wrong = await Assert.ThrowsAsync<RemoteException>(() => groups.ConnectAsync(target, null!, true, password + "x", Ct, false));
        using var session = await groups.ConnectAsync(target, null!, true, password, Ct, false);
        var (code, firstKind, hostLink) = await hostSide;

        Assert.Equal("reason.wrongPassword", wrong.Key);
        Assert.Equal([(target, second)], remembered);
        Assert.Equal(host.Info.Id, session.PeerId);
        Assert.Equal(code, session.VerificationCode);
        Assert.Equal("viewer-features", firstKind);
        // Ties the end-to-end channel to the host identity: the fingerprint the viewer saw must be
        // the host certificate's key.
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
        var (group, _) = Group("none");
        using var hostIdentity = Device(group, "host-pc");
        using var viewer = Device(group, "viewer-pc");
        // RunContinuationsAsynchronously keeps the test's awaits from running inline inside
        // HostService's event handlers.
        var online = new TaskCompletionSource<HostStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        var policy = new TaskCompletionSource<HostPolicyMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var asked = new TaskCompletionSource<IncomingMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var host = new HostService(hostIdentity, _ => { }) { RelayHost = "127.0.0.1", RelayPort = _server.Port, AllowDirect = false };
        // TrySetResult ignores any later events, so only the first online status and the first
        // policy are kept.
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
            // Stopping in finally ends the host's relay connection even when an assertion fails.
            await host.StopAsync();
        }
    }
}
