/*
 * Tests how CertificateSet loads password-protected PFX bundles and how Certificates.Validate
 * judges a leaf against a CA. Bundles are made on the fly: Leaf issues a certificate from one of
 * two throwaway CAs using one shared RSA key, and Bundle exports it together with its CA into a
 * temp folder. Passwords reach the loader through a dictionary keyed by entry instance, so a test
 * can give an entry the wrong password or none at all. Each test instance has its own temp folder,
 * deleted on Dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Relay;
using Shared;

namespace RemoteClient.Tests;

/// <summary>Certificate bundles as the client loads them, and the identity a certificate states.</summary>
public sealed class CertificateTests : IDisposable
{
    /// <summary>
    /// EphemeralKeySet keeps loaded private keys in memory instead of a key store on disk;
    /// Exportable lets them be exported again.
    /// </summary>
    const X509KeyStorageFlags Flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
    /// <summary>RSA key generation is slow: every leaf of these tests shares one key.</summary>
    static readonly RSA Key = RSA.Create(2048);
    /// <summary>
    /// Both CAs are static, so every test in the class shares them; they stay valid for 30 days.
    /// </summary>
    static readonly X509Certificate2 Ca = CertificateIssuer.CreateCa("Test relay CA", TimeSpan.FromDays(30));
    static readonly X509Certificate2 OtherCa = CertificateIssuer.CreateCa("Other relay CA", TimeSpan.FromDays(30));
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes its bundles into a fresh
    /// folder.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("certs-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    static X509Certificate2 Leaf(X509Certificate2 ca, string name, CertificateUsage usage, IEnumerable<X509Extension>? extensions = null)
    {
        var now = DateTimeOffset.UtcNow;
        // The certificate becomes valid five minutes before now, so it is already valid when it is
        // checked at once. CopyWithPrivateKey gives a new certificate that holds the key; the
        // key-less one is disposed on return.
        using var leaf = CertificateIssuer.Issue(ca, name, new PublicKey(Key), usage, now.AddMinutes(-5), now.AddDays(10), extensions);
        return leaf.CopyWithPrivateKey(Key);
    }

    /// <summary>A password-protected bundle (certificate, key, CA) as the relay hands it out.</summary>
    CertificateEntry Bundle(string name, X509Certificate2 ca, IEnumerable<X509Extension> extensions, string password)
    {
        using var leaf = Leaf(ca, name, CertificateUsage.Client, extensions);
        var path = Path.Combine(_folder, name + ".pfx");
        File.WriteAllBytes(path, Certificates.ExportPfx(leaf, ca, password));
        // The entry holds only the path; the password is given to the loader separately.
        return new CertificateEntry { Path = path };
    }

    [Fact]
    public void BundlesOfTheRelayCALoadAndBadOnesAreRefusedWithTheirReason()
    {
        var group = Bundle("group", Ca, CertificateIssuer.Extensions(CertKind.GroupClient, "g-1", "Office", relayAddress: "relay.example:7443"), "pw1");
        var legacy = Bundle("legacy", Ca, CertificateIssuer.Extensions(CertKind.Legacy, deviceId: "ab12cd34"), "pw2");
        var wrongPassword = Bundle("wrong", Ca, CertificateIssuer.Extensions(CertKind.GroupClient, "g-2", "Lab"), "right");
        var foreign = Bundle("foreign", OtherCa, CertificateIssuer.Extensions(CertKind.GroupClient, "g-3", "Elsewhere"), "pw3");
        var missing = new CertificateEntry { Path = Path.Combine(_folder, "gone.pfx") };
        // Reference equality makes each lookup find its own entry instance, whatever equality
        // CertificateEntry itself defines.
        var passwords = new Dictionary<CertificateEntry, string>(ReferenceEqualityComparer.Instance)
        {
            [group] = "pw1", [legacy] = "pw2", [wrongPassword] = "wrong", [foreign] = "pw3", [missing] = "x",
        };

        // Entries that load go into the set; each one that fails goes into failed with its reason.
        using var set = CertificateSet.LoadAvailable([group, legacy, wrongPassword, foreign, missing], Flags, out var failed, passwords);

        Assert.NotNull(set);
        // Only the two good bundles load, and they keep the order in which they were given.
        Assert.Equal([group, legacy], set.Items.Select(i => i.Entry));
        Assert.Equal(Ca.Thumbprint, set.Ca.Thumbprint);
        var info = set.Items[0].Identity.Info;
        Assert.Equal((CertKind.GroupClient, "g-1", "Office"), (info.Kind, info.GroupId, info.Name));
        Assert.True(set.Items[0].Identity.Certificate.HasPrivateKey);
        Assert.Equal("relay.example:7443", Certificates.GetExtension(set.Items[0].Identity.Certificate, CertificateProfile.RelayAddressOid));
        Assert.Same(set.Items[1].Identity, set.FirstLegacy);
        // The legacy device id "ab12cd34" comes back upper-case, its display form splits it into
        // two groups of four, and it has no group id.
        Assert.Equal(("AB12CD34", "AB12 CD34", (string?)null), (set.FirstLegacy!.Info.Id, set.FirstLegacy.Info.DisplayId, set.FirstLegacy.Info.GroupId));

        // Failures also keep the input order. Each reason names only the file name, except the
        // foreign one, which names the group stated in that certificate.
        Assert.Equal(
            [
                (wrongPassword, L.T("certs.badPassword", ("file", "wrong.pfx"))),
                (foreign, L.T("client.cert.otherRelay", ("name", "Elsewhere"))),
                (missing, L.T("certs.fileMissing", ("file", "gone.pfx"))),
            ],
            failed.Select(f => (f.Entry, f.Reason)));
    }

    [Fact]
    public void ASetOfNothingLoadableIsNullAndLoadThrowsTheReason()
    {
        var entry = Bundle("only", Ca, CertificateIssuer.Extensions(CertKind.GroupClient, "g", "G"), "pw");
        // With nothing loadable, the result is null rather than an empty set.
        var set = CertificateSet.LoadAvailable([entry], Flags, out var failed,
            new Dictionary<CertificateEntry, string>(ReferenceEqualityComparer.Instance) { [entry] = "nope" });
        Assert.Null(set);
        Assert.Single(failed);
        // Without a kept password (nor DPAPI off Windows) the bundle cannot be opened.
        var error = Assert.Throws<InvalidDataException>(() => CertificateSet.Load([entry], Flags));
        Assert.Equal(L.T("certs.noPassword"), error.Message);
    }

    /// <summary>
    /// A server-usage leaf fails when it is checked for the client purpose.
    /// </summary>
    [Theory]
    [InlineData(CertificateUsage.Client, "client", true)]
    [InlineData(CertificateUsage.Server, "client", false)]
    public void ValidateChecksUsageAndCA(CertificateUsage usage, string purpose, bool valid)
    {
        using var leaf = Leaf(Ca, "127.0.0.1", usage);
        Assert.Equal(valid, Certificates.Validate(leaf, Ca, purpose, out var error));
        Assert.Equal(valid, error is null);
        // Any leaf fails against a CA that did not issue it, whatever its usage.
        Assert.False(Certificates.Validate(leaf, OtherCa, purpose, out _));
    }
}
