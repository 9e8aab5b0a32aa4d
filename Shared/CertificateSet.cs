using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>
/// The client identities of the configured bundles. Every identity chains to the same CA, the
/// relay's: a bundle of another CA is refused. Disposing the set disposes its identities.
/// </summary>
public sealed class CertificateSet : IDisposable
{
    /// <summary>HRESULT of a PKCS#12 bundle opened with the wrong password (ERROR_INVALID_PASSWORD).</summary>
    const int InvalidPassword = unchecked((int)0x80070056);

    readonly List<(CertificateEntry Entry, ClientIdentity Identity)> _items;

    CertificateSet(List<(CertificateEntry Entry, ClientIdentity Identity)> items, X509Certificate2 ca)
    {
        _items = items;
        Ca = ca;
    }

    public IReadOnlyList<(CertificateEntry Entry, ClientIdentity Identity)> Items => _items;

    /// <summary>The CA every identity chains to.</summary>
    public X509Certificate2 Ca { get; }

    /// <summary>The identity of the first legacy certificate, whose key a device key may adopt; null when there is none.</summary>
    public ClientIdentity? FirstLegacy => _items.FirstOrDefault(i => i.Identity.Info.Kind == CertKind.Legacy).Identity;

    /// <summary>Loads every entry with its kept password.</summary>
    /// <exception cref="InvalidDataException">An entry cannot be loaded; the message says why.</exception>
    public static CertificateSet Load(IEnumerable<CertificateEntry> entries, X509KeyStorageFlags flags)
    {
        var set = LoadAvailable(entries, flags, out var failed);
        if (failed.Count > 0)
        {
            set?.Dispose();
            throw new InvalidDataException(failed[0].Reason);
        }
        return set ?? throw new InvalidDataException(L.T("certs.noneGiven"));
    }

    /// <summary>
    /// Loads what can be loaded. An entry's password comes from <paramref name="passwords"/> (typed in
    /// this session) or else from the entry. Entries that fail are listed in <paramref name="failed"/>
    /// with the reason; null when none loaded.
    /// </summary>
    public static CertificateSet? LoadAvailable(IEnumerable<CertificateEntry> entries, X509KeyStorageFlags flags,
        out IReadOnlyList<(CertificateEntry Entry, string Reason)> failed,
        IReadOnlyDictionary<CertificateEntry, string>? passwords = null)
    {
        var items = new List<(CertificateEntry Entry, ClientIdentity Identity)>();
        var failures = new List<(CertificateEntry Entry, string Reason)>();
        failed = failures;
        try
        {
            foreach (var entry in entries)
            {
                ClientIdentity identity;
                try { identity = LoadOne(entry, passwords, flags); }
                catch (Exception ex) when (ex is InvalidDataException or CryptographicException or IOException
                    or UnauthorizedAccessException or PlatformNotSupportedException)
                {
                    failures.Add((entry, ex.Message));
                    continue;
                }
                // The first identity decides the relay; the others must come from the same CA.
                if (items.Count > 0 && !string.Equals(identity.Ca.Thumbprint, items[0].Identity.Ca.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    failures.Add((entry, L.T("client.cert.otherRelay", ("name", identity.Info.Name))));
                    identity.Dispose();
                    continue;
                }
                items.Add((entry, identity));
            }
            if (items.Count == 0) return null;
            return new CertificateSet(items, X509CertificateLoader.LoadCertificate(items[0].Identity.Ca.RawData));
        }
        catch
        {
            foreach (var (_, identity) in items) identity.Dispose();
            throw;
        }
    }

    static ClientIdentity LoadOne(CertificateEntry entry, IReadOnlyDictionary<CertificateEntry, string>? passwords, X509KeyStorageFlags flags)
    {
        string file = System.IO.Path.GetFileName(entry.Path);
        string? password = passwords is not null && passwords.TryGetValue(entry, out var typed) ? typed : null;
        if (password is null)
        {
            try { password = entry.ReadPassword(); }
            catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
            {
                throw new InvalidDataException(L.T("certs.passwordUnreadable"), ex);
            }
        }
        if (password is null) throw new InvalidDataException(L.T("certs.noPassword"));
        if (!File.Exists(entry.Path)) throw new InvalidDataException(L.T("certs.fileMissing", ("file", file)));

        X509Certificate2Collection bundle;
        try { bundle = X509CertificateLoader.LoadPkcs12Collection(File.ReadAllBytes(entry.Path), password, flags); }
        catch (CryptographicException ex) when (ex.HResult == InvalidPassword)
        {
            throw new InvalidDataException(L.T("certs.badPassword", ("file", file)), ex);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException(L.T("certs.unreadable", ("file", file), ("error", ex.Message)), ex);
        }

        var leaf = bundle.FirstOrDefault(c => c.HasPrivateKey);
        X509Certificate2? ca = null;
        bool kept = false;
        try
        {
            if (leaf is null) throw new InvalidDataException(L.T("certs.noPrivateKey"));
            ca = LoadCa(entry, bundle, leaf);
            if (!Certificates.Validate(leaf, ca, "client", out var error)) throw new InvalidDataException(error);
            var identity = ClientIdentity.FromCertificate(leaf, ca, entry.Path);
            kept = true;
            return identity;
        }
        finally
        {
            if (!kept) ca?.Dispose();
            // The rest of the bundle (the CA's copy, other certificates) is not kept.
            foreach (var certificate in bundle)
                if (!kept || !ReferenceEquals(certificate, leaf)) certificate.Dispose();
        }
    }

    /// <summary>The CA of a bundle: the separate file of a migrated legacy entry, else the issuer inside the bundle.</summary>
    static X509Certificate2 LoadCa(CertificateEntry entry, X509Certificate2Collection bundle, X509Certificate2 leaf)
    {
        if (entry.CaPath is { } caPath)
        {
            if (!File.Exists(caPath)) throw new InvalidDataException(L.T("certs.fileMissing", ("file", System.IO.Path.GetFileName(caPath))));
            return X509CertificateLoader.LoadCertificateFromFile(caPath);
        }
        var issuer = bundle.FirstOrDefault(c => !ReferenceEquals(c, leaf) && c.SubjectName.RawData.AsSpan().SequenceEqual(leaf.IssuerName.RawData))
            ?? throw new InvalidDataException(L.T("certs.noCa", ("file", System.IO.Path.GetFileName(entry.Path))));
        return X509CertificateLoader.LoadCertificate(issuer.RawData);
    }

    public void Dispose()
    {
        foreach (var (_, identity) in _items) identity.Dispose();
        Ca.Dispose();
    }
}
