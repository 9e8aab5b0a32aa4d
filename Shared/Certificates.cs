using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>Reading, checking and packing the certificates of client and relay.</summary>
public static class Certificates
{
    /// <summary>Reads what a certificate is (see <see cref="CertificateProfile"/>).</summary>
    /// <exception cref="InvalidDataException">The kind is unknown or a group certificate lacks its group.</exception>
    public static PeerIdentity Describe(X509Certificate2 certificate)
    {
        var kindText = CertificateProfile.ReadText(certificate, CertificateProfile.KindOid);
        var kind = kindText switch
        {
            null => CertKind.Legacy,
            CertificateProfile.GroupKindValue => CertKind.GroupClient,
            CertificateProfile.DeviceKindValue => CertKind.DeviceClient,
            _ => throw new InvalidDataException(L.T("certs.unknownKind", ("kind", kindText))),
        };
        string? groupId = null;
        if (kind != CertKind.Legacy)
        {
            groupId = CertificateProfile.ReadText(certificate, CertificateProfile.GroupIdOid);
            if (string.IsNullOrWhiteSpace(groupId)) throw new InvalidDataException(L.T("certs.noGroup"));
        }
        var deviceId = CertificateProfile.ReadText(certificate, CertificateProfile.DeviceIdOid);
        // A group certificate is shared by every device of the group: its id only names the certificate.
        var id = string.IsNullOrWhiteSpace(deviceId)
            ? CertificateProfile.IdFromKey(certificate.PublicKey)
            : Format.NormalizePeerId(deviceId);
        return new PeerIdentity
        {
            Kind = kind,
            GroupId = groupId,
            Name = CertificateProfile.ReadText(certificate, CertificateProfile.GroupNameOid)
                ?? CertificateProfile.CommonName(certificate) ?? id,
            Id = id,
            DisplayId = PeerIdentity.FormatId(id),
            Thumbprint = certificate.Thumbprint,
            NotAfter = certificate.NotAfter,
        };
    }

    /// <summary>SHA-256 of the SubjectPublicKeyInfo, upper-case hex: names a key whatever certificate carries it.</summary>
    public static string KeyFingerprint(PublicKey key) => Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

    public static string KeyFingerprint(X509Certificate2 certificate) => KeyFingerprint(certificate.PublicKey);

    /// <summary>
    /// Whether <paramref name="certificate"/> chains to <paramref name="ca"/> (and only to it), is valid
    /// now and allows <paramref name="purpose"/> ("client" or "server"). Revocation is not checked.
    /// </summary>
    public static bool Validate(X509Certificate2 certificate, X509Certificate2 ca, string purpose, out string? error)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(CertificateProfile.UsageOid(purpose)));
        chain.ChainPolicy.VerificationTime = DateTime.Now;
        try
        {
            if (!chain.Build(certificate))
            {
                var status = string.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct());
                error = L.T("certs.untrusted", ("error", status));
                return false;
            }
            var root = chain.ChainElements[^1].Certificate;
            if (!string.Equals(root.Thumbprint, ca.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                error = L.T("certs.untrusted", ("error", root.Subject));
                return false;
            }
            error = null;
            return true;
        }
        finally
        {
            foreach (var element in chain.ChainElements) element.Certificate.Dispose();
        }
    }

    /// <summary>The string an extension holds (one DER UTF8String), or null.</summary>
    public static string? GetExtension(X509Certificate2 certificate, string oid) => CertificateProfile.ReadText(certificate, oid);

    /// <summary>A PKCS#12 bundle of the certificate with its private key and the CA (public part only).</summary>
    public static byte[] ExportPfx(X509Certificate2 certificate, X509Certificate2 ca, string password)
    {
        using var caPublic = X509CertificateLoader.LoadCertificate(ca.RawData);
        var bundle = new X509Certificate2Collection { certificate, caPublic };
        return bundle.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
    }

    /// <summary>A PKCS#12 bundle of the certificate with its private key alone.</summary>
    public static byte[] ExportPfxSingle(X509Certificate2 certificate, string password) =>
        certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);

    /// <summary>The certificate (with its key, stored per <paramref name="flags"/>) of a one-certificate PKCS#12 bundle.</summary>
    public static X509Certificate2 LoadPkcs12Single(byte[] pfx, string password, X509KeyStorageFlags flags) =>
        X509CertificateLoader.LoadPkcs12(pfx, password, flags);
}
