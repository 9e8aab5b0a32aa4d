using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Relay;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Tests.Client;

/// <summary>
/// Device enrollment against the relay stand-in (on 127.0.0.1, port 0), group memberships built on
/// it, certificate renewal and host-key pinning.
/// </summary>
public sealed class CertificateTests(CertificateTests.RelayFixture fixture) : IClassFixture<CertificateTests.RelayFixture>, IDisposable
{
    /// <summary>
    /// Keys stay in memory and remain exportable, as in the other certificate tests.
    /// </summary>
    const X509KeyStorageFlags Flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
    /// <summary>RSA key generation is slow here: one device key serves every test.</summary>
    static readonly DeviceKey Key = DeviceKey.CreateNew(null);

    /// <summary>One relay stand-in for the class; each test makes its own groups and client folder.</summary>
    public sealed class RelayFixture : IAsyncLifetime
    {
        readonly string _folder = Directory.CreateTempSubdirectory("relay-").FullName;
        public RelayStore Store { get; private set; } = null!;
        public RelayServer Relay { get; private set; } = null!;

        public Task InitializeAsync()
        {
            Store = RelayStore.Create(_folder, "Test relay CA", "127.0.0.1");
            // Port 0 lets the system pick a free port; the tests read it back from Relay.Port.
            Relay = new RelayServer(Store, "127.0.0.1", 0);
            Relay.Start();
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            // The relay is stopped before its store folder is deleted.
            await Relay.DisposeAsync();
            Directory.Delete(_folder, recursive: true);
        }
    }

    readonly string _folder = Directory.CreateTempSubdirectory("enroll-").FullName;
    readonly List<string> _log = [];
    readonly RelayStore _store = fixture.Store;
    readonly RelayServer _relay = fixture.Relay;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// This is where enrollment caches the device certificate of a group, as the assertions read it
    /// back.
    /// </summary>
    string Devices(string groupId) => Path.Combine(_folder, "client", "devices", groupId + ".cer");

    /// <summary>
    /// Each call makes a new enrollment over the same folder, so reuse across calls can come only
    /// from the files on disk.
    /// </summary>
    DeviceEnrollment Enrollment() => new(Key, Path.Combine(_folder, "client"), Flags);

    Task<ClientIdentity> EnrollAsync(DeviceEnrollment enrollment, ClientIdentity group) =>
        enrollment.GetIdentityAsync(group, "127.0.0.1", _relay.Port, _log.Add, CancellationToken.None);

    /// <summary>The group's client certificate as a bundle holds it: with its key and the relay's CA.</summary>
    ClientIdentity GroupIdentity(string groupId, X509Certificate2 certificate) =>
        ClientIdentity.FromCertificate(certificate, X509CertificateLoader.LoadCertificate(_store.Ca.RawData), groupId + ".pfx");

    [Fact]
    public async Task EnrollmentRegistersCachesReusesAndRenewsInsideTheMargin()
    {
        // The group has no relay address and a certificate valid for 30 days.
        var (groupId, certificate) = _store.MakeGroup(new GroupRecord { Name = "Office" }, null, TimeSpan.FromDays(30));
        using var group = GroupIdentity(groupId, certificate);
        var enrollment = Enrollment();

        // The first enrollment registers a new device: its certificate names the group, carries
        // the shared key, is written to the cache, and has the id of the one device that the store
        // now lists for the group.
        using var device = await EnrollAsync(enrollment, group);
        Assert.Equal((CertKind.DeviceClient, groupId, "Office"), (device.Info.Kind, device.Info.GroupId, device.Info.Name));
        Assert.Equal(Key.Fingerprint, Certificates.KeyFingerprint(device.Certificate));
        Assert.True(device.Certificate.HasPrivateKey);
        Assert.Equal(device.Certificate.RawData, File.ReadAllBytes(Devices(groupId)));
        Assert.Equal(_store.DevicesOf(groupId).Single().Id, device.Info.Id);

        // A cached certificate with more than 7 days left is used as is.
        using (var again = await EnrollAsync(Enrollment(), group))
            Assert.Equal(device.Info.Thumbprint, again.Info.Thumbprint);

        // 5 days left: renewed through the device certificate, which keeps the device's id.
        var now = DateTimeOffset.UtcNow;
        // The cached file is overwritten with a certificate for the same device id that runs out
        // in five days, which is inside the seven-day margin.
        using (var expiring = CertificateIssuer.Issue(_store.Ca, "PC", Key.PublicKey, CertificateUsage.Client, now.AddDays(-1), now.AddDays(5),
            CertificateIssuer.Extensions(CertKind.DeviceClient, groupId, "Office", device.Info.Id)))
            File.WriteAllBytes(Devices(groupId), expiring.RawData);
        // Renewal keeps the id, gives a certificate good for more than 30 days, and rewrites the
        // cache.
        using var renewed = await EnrollAsync(Enrollment(), group);
        Assert.Equal(device.Info.Id, renewed.Info.Id);
        Assert.True(renewed.Info.NotAfter > DateTime.Now.AddDays(30));
        Assert.Equal(renewed.Certificate.RawData, File.ReadAllBytes(Devices(groupId)));

        // Group and legacy identities are returned unchanged.
        using var legacy = GroupIdentity("legacy", _store.MakeLegacy("Old PC", TimeSpan.FromDays(30)));
        Assert.Same(legacy, await EnrollAsync(enrollment, legacy));
    }

    [Theory]
    [InlineData("a/b")]
    public async Task EnrollmentRefusesAGroupIdThatIsNoPlainFileName(string groupId)
    {
        var now = DateTimeOffset.UtcNow;
        // The '/' in the group id would make the cache file name reach into a subfolder.
        using var certificate = CertificateIssuer.Issue(_store.Ca, "Bad", Key.PublicKey, CertificateUsage.Client, now.AddHours(-1), now.AddDays(1),
            CertificateIssuer.Extensions(CertKind.GroupClient, groupId, "Bad"));
        using var group = GroupIdentity(groupId, certificate.CopyWithPrivateKey(Key.Rsa));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => EnrollAsync(Enrollment(), group));
        Assert.Equal(L.T("client.certs.badGroupId"), error.Message);
        // The refusal comes before anything is written, so even the devices folder does not exist.
        Assert.False(Directory.Exists(Path.Combine(_folder, "client", "devices")));
    }

    [Fact]
    public async Task MembershipsResolveALoadedBundleToItsDeviceIdentityAndRenewIt()
    {
        // The group's bundle states "relay.example", but enrollment here goes to the relay through
        // the host and port functions given below.
        var (groupId, certificate) = _store.MakeGroup(new GroupRecord { Name = "Office" }, "relay.example", TimeSpan.FromDays(30));
        // The group's bundle is configured twice, so the group holds two entries.
        var entry = new CertificateEntry { Path = Path.Combine(_folder, "office.pfx") };
        var copy = new CertificateEntry { Path = Path.Combine(_folder, "office-copy.pfx") };
        // The group certificate is disposed once it has been exported with its CA.
        using (certificate) File.WriteAllBytes(entry.Path, Certificates.ExportPfx(certificate, _store.Ca, "secret"));
        File.Copy(entry.Path, copy.Path);
        // Both copies open with the same password, so nothing fails.
        using var set = CertificateSet.LoadAvailable([entry, copy], Flags, out var failed,
            new Dictionary<CertificateEntry, string>(ReferenceEqualityComparer.Instance) { [entry] = "secret", [copy] = "secret" });
        Assert.Empty(failed);
        // The host and port are passed as functions, so they are read each time they are needed.
        var groups = new GroupMemberships(set!, Enrollment(), () => "127.0.0.1", () => _relay.Port, _log.Add);

        // Each entry resolves to a member, in entry order, and both carry the same device id.
        var members = await groups.ResolveAsync(CancellationToken.None);
        Assert.Equal([entry, copy], members.Select(m => m.Entry));
        var member = members[1];
        Assert.Equal((CertKind.DeviceClient, groupId), (member.Identity.Info.Kind, member.GroupId));
        Assert.Equal(member.Identity.Info.Id, groups.DeviceId);
        Assert.Empty(groups.Failures);

        // A refused certificate is forgotten and registered anew with the group certificate; only
        // the renewed entry's member changes.
        var renewed = await groups.RenewAsync(member, forgetCached: true, CancellationToken.None);
        Assert.NotNull(renewed);
        Assert.NotEqual(member.Identity.Info.Thumbprint, renewed.Identity.Info.Thumbprint);
        Assert.Equal(renewed.Identity.Info.Id, groups.DeviceId);
        // OrderedFor(null) still lists the entries in order: the first keeps its old identity, and
        // only the second has the renewed one.
        Assert.Equal([(entry, members[0].Identity), (copy, renewed.Identity)], groups.OrderedFor(null).Select(m => (m.Entry, m.Identity)));
        // The replaced identity is disposed by the test itself.
        member.Identity.Dispose();
        await groups.DisposeAsync();
    }

    /// <summary>
    /// A fake host whose rejected-connect count and session state are fixed when it is made.
    /// </summary>
    sealed class Host(int rejected, bool inSession) : IRenewableHost
    {
        public int RejectedConnects => rejected;
        public bool InSession => inSession;
    }

    /// <summary>
    /// The rows cover four cases. With 60 days left and no refusals, nothing happens. With 5 days
    /// left, the certificate is renewed without forgetting the cache. Three refused connects force
    /// a renewal that forgets the cached certificate, even with 60 days left. A host in a session
    /// is left alone even with 5 days left.
    /// </summary>
    [Theory]
    [InlineData(60, 0, false, RenewalOutcome.None, null)]
    [InlineData(5, 0, false, RenewalOutcome.Restarted, false)]
    [InlineData(60, 3, false, RenewalOutcome.Restarted, true)]
    [InlineData(5, 0, true, RenewalOutcome.None, null)]
    public async Task RenewalRenewsAnExpiringOrRefusedDeviceCertificateAndRestartsItsHost(
        int daysLeft, int rejected, bool inSession, RenewalOutcome expected, bool? forgotten)
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a member of group g1 with device id 12345678 whose certificate runs out in the
        // given number of days.
        GroupMember Member(int days)
        {
            using var issued = CertificateIssuer.Issue(_store.Ca, "PC", Key.PublicKey, CertificateUsage.Client, now.AddDays(-1), now.AddDays(days),
                CertificateIssuer.Extensions(CertKind.DeviceClient, "g1", "Office", "12345678"));
            var identity = ClientIdentity.FromCertificate(issued.CopyWithPrivateKey(Key.Rsa), X509CertificateLoader.LoadCertificate(_store.Ca.RawData), "");
            return new GroupMember(new CertificateEntry(), identity, "g1", "Office");
        }
        var current = Member(daysLeft);
        var fresh = Member(90);
        bool? forgot = null;
        GroupMember? restartedWith = null;
        // The renew function records the forget flag it gets and always returns the 90-day member.
        using var renewal = new DeviceCertificateRenewal((m, forget, _) => { forgot = forget; return Task.FromResult(fresh); }, _log.Add, null, null);
        // The current member is tracked with a host in the state that the row describes.
        renewal.Track(current, new Host(rejected, inSession));

        // The restart callback records the member it is given and returns a new host with no
        // refusals and no session.
        var outcome = await renewal.CheckAsync("g1", m => { restartedWith = m; return Task.FromResult<IRenewableHost?>(new Host(0, false)); });

        Assert.Equal(expected, outcome);
        Assert.Equal(forgotten, forgot);
        // A restart happens only after a renewal, and only with the fresh member.
        Assert.Same(forgotten is null ? null : fresh, restartedWith);
        // The replaced identity lives until its group is untracked (after its host stopped).
        using var retired = renewal.Untrack("g1");
        // Untrack gives back the replaced identity only when a renewal took place.
        Assert.Equal(forgotten is not null, retired is not null);
        fresh.Identity.Dispose();
        // Without a renewal, the current identity still belongs to the test and is disposed here.
        if (retired is null) current.Identity.Dispose();
    }

    /// <summary>
    /// A missing pin gives New, and a pin equal to the key gives Match. A pin equal to the
    /// thumbprint or the legacy thumbprint gives Upgraded, and any other pin gives Changed.
    /// </summary>
    [Theory]
    [InlineData(null, KnownHostResult.New)]
    [InlineData("KEY", KnownHostResult.Match)]
    [InlineData("THUMB", KnownHostResult.Upgraded)]
    [InlineData("LEGACYTHUMB", KnownHostResult.Upgraded)]
    [InlineData("OTHERKEY", KnownHostResult.Changed)]
    public void KnownHostCheckPinsTheKeyAndFlagsAChangedOne(string? pinned, KnownHostResult expected)
    {
        // Host ids are looked up without regard to case.
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (pinned is not null) known["ABCD1234"] = pinned;

        Assert.Equal(expected, KnownHostCheck.Check(known, "ABCD1234", "KEY", "THUMB", "LEGACYTHUMB"));
        // New and Upgraded pin the key; a changed key leaves the old pin until the user accepts.
        Assert.Equal(expected == KnownHostResult.Changed ? "OTHERKEY" : expected == KnownHostResult.Match ? pinned : "KEY", known["ABCD1234"]);
    }
}
