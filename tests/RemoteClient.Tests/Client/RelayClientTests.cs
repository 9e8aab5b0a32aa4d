/*
 * Runs the client's relay code against a real RelayServer with its own store in a temp folder,
 * started fresh for each test. Group certificates are made by the store, exported as
 * password-protected .pfx files and loaded back through CertificateSet, then used by
 * DeviceEnrollment and GroupMemberships to enroll devices, set and read a group password, and list
 * peers. A hosting device connected through RelayClient must show up as online in another member's
 * peer list, and a group with listing disabled reports its name rather than peers.
 */
using System.Security.Cryptography.X509Certificates;
using Relay;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests.Client;

/// <summary>The client's enrollment, group memberships and peer directory against the relay stand-in on 127.0.0.1 port 0.</summary>
public sealed class RelayClientTests : IAsyncLifetime
{
    /// <summary>
    /// One unique folder per test class instance holds both the relay store and the devices'
    /// enrollment folders.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "relay-client-tests-" + Guid.NewGuid().ToString("N"));
    RelayServer _server = null!;
    /// <summary>
    /// One 60-second deadline shared by every test in the class, counted from when the type is
    /// first initialized.
    /// </summary>
    static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    public Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; tests read the chosen one from _server.Port after
        // Start.
        _server = new RelayServer(RelayStore.Create(Path.Combine(_folder, "relay"), "Test CA", "localhost"), "127.0.0.1", 0);
        _server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        // An IOException while deleting the folder is ignored, so cleanup cannot fail a test that
        // passed.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>A group .pfx as the relay's "group" command writes it, loaded by the client's own CertificateSet.</summary>
    CertificateSet GroupSet(string name, bool listDisabled = false)
    {
        // Only the certificate from the returned pair is used; the group is valid for 30 days.
        var (_, cert) = _server.Store.MakeGroup(new GroupRecord { Name = name, ListDisabled = listDisabled }, "localhost:7443", TimeSpan.FromDays(30));
        var entry = new CertificateEntry { Path = Path.Combine(_folder, name + ".pfx") };
        // The password used at export must match the one mapped to this entry in the dictionary
        // below, or the load would report the entry as failed.
        using (cert) File.WriteAllBytes(entry.Path, Certificates.ExportPfx(cert, _server.Store.Ca, "secret"));
        // EphemeralKeySet keeps the private keys in memory only, so tests leave nothing in the
        // user's key store.
        var set = CertificateSet.LoadAvailable([entry], X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet,
            out var failed, new Dictionary<CertificateEntry, string>(ReferenceEqualityComparer.Instance) { [entry] = "secret" });
        Assert.Empty(failed);
        return set!;
    }

    /// <summary>
    /// Each device gets its own enrollment subfolder; relay address and port are passed as
    /// delegates and read when needed, and status callbacks are ignored.
    /// </summary>
    GroupMemberships Members(CertificateSet set, DeviceKey key, string device) =>
        new(set, new DeviceEnrollment(key, Path.Combine(_folder, device), X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet),
            () => "127.0.0.1", () => _server.Port, _ => { });

    [Fact]
    public async Task LegacyProofCarriesTheLegacyIdIntoTheGroup()
    {
        using var set = GroupSet("Office");
        using var legacy = _server.Store.MakeLegacy("old-pc", TimeSpan.FromDays(30));
        using var key = DeviceKey.CreateNew(legacy);
        var enrollment = new DeviceEnrollment(key, _folder, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        // Enrollment proves the device with its legacy certificate, and the relay must give the
        // group identity the same id as that certificate.
        using var device = await enrollment.GetIdentityAsync(set.Items[0].Identity, "127.0.0.1", _server.Port, null, Ct);
        Assert.Equal(Certificates.Describe(legacy).Id, device.Info.Id);
    }

    [Fact]
    public async Task PeerListShowsAnOnlineHostAndAPasswordSetIsReadBack()
    {
        using var set = GroupSet("Office");
        using var hostKey = DeviceKey.CreateNew(null);
        using var viewerKey = DeviceKey.CreateNew(null);
        await using var hostGroups = Members(set, hostKey, "host");
        await using var viewerGroups = Members(set, viewerKey, "viewer");
        var host = (await hostGroups.ResolveAsync(Ct)).Single();
        await viewerGroups.ResolveAsync(Ct);

        // The leading and trailing spaces are trimmed: the value read back is "open sesame".
        await hostGroups.SetPasswordAsync(host, "  open sesame ", Ct);
        var state = await hostGroups.GetPasswordAsync(host, Ct);
        Assert.Equal(("own", true, "open sesame"), (state.PasswordMode, state.RequiresPassword, state.Password));
        // A three-character password is refused with the relay's passwordLength reason.
        var refused = await Assert.ThrowsAsync<RemoteException>(() => hostGroups.SetPasswordAsync(host, "abc", Ct));
        Assert.Equal("reason.passwordLength", refused.Key);

        // Connecting as "host" is what makes this device count as online for the other member's
        // list.
        using var hosting = await RelayClient.ConnectAsync(host.Identity, "127.0.0.1", _server.Port, "host", null, Ct);
        var peer = (await viewerGroups.ListAsync(Ct)).Single().Peer;
        // The peer shows the formatted device id, the localized online text, and RequiresPassword
        // because of the password set above.
        Assert.Equal((Format.PeerId(host.Identity.Info.Id), L.T("relay.peers.online"), true),
            (peer.DisplayId, peer.StateText, peer.RequiresPassword));
    }

    [Fact]
    public async Task DisabledPeerListIsReportedByGroup()
    {
        using var set = GroupSet("Hidden", listDisabled: true);
        using var key = DeviceKey.CreateNew(null);
        await using var groups = Members(set, key, "viewer");
        // A group with listing disabled gives no peers; its name is reported in DisabledGroups
        // instead.
        Assert.Empty(await groups.ListAsync(Ct));
        Assert.Equal(["Hidden"], groups.DisabledGroups);
    }
}
