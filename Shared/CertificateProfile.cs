using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared;

/// <summary>What a client certificate is for: an old per-device certificate, a group's shared
/// certificate, or a device certificate the relay issued to one device of a group.</summary>
public enum CertKind
{
    Legacy,
    GroupClient,
    DeviceClient,
}

/// <summary>The usage a certificate is issued for (extended key usage).</summary>
public enum CertificateUsage
{
    Client,
    Server,
}

/// <summary>
/// The one place that says how a certificate tells what it is. Every value is a non-critical
/// extension under the private arc 1.3.6.1.4.1.57264.99 holding one DER UTF8String:
/// <list type="bullet">
/// <item><c>.1</c> kind: "group" (group client) or "device" (relay-issued device client); absent on legacy certificates.</item>
/// <item><c>.2</c> group id, <c>.5</c> group name (group and device certificates).</item>
/// <item><c>.3</c> relay address, a bare host or a URL (optional, group certificates).</item>
/// <item><c>.4</c> device id, 8 characters (device and legacy certificates).</item>
/// </list>
/// The relay stand-in issues with <see cref="Extensions"/> and <see cref="Issue(X509Certificate2, string, PublicKey, CertificateUsage, DateTimeOffset, DateTimeOffset, IEnumerable{X509Extension}?)"/>;
/// <see cref="Certificates.Describe"/> reads the same extensions back.
/// </summary>
public static class CertificateProfile
{
    public const string KindOid = "1.3.6.1.4.1.57264.99.1";
    public const string GroupIdOid = "1.3.6.1.4.1.57264.99.2";
    public const string RelayAddressOid = "1.3.6.1.4.1.57264.99.3";
    public const string DeviceIdOid = "1.3.6.1.4.1.57264.99.4";
    public const string GroupNameOid = "1.3.6.1.4.1.57264.99.5";

    public const string GroupKindValue = "group";
    public const string DeviceKindValue = "device";

    const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";
    const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>The EKU OID of a usage name as <see cref="Certificates.Validate"/> takes it ("client" or "server").</summary>
    internal static string UsageOid(string purpose) => purpose switch
    {
        "client" => ClientAuthOid,
        "server" => ServerAuthOid,
        _ => throw new ArgumentOutOfRangeException(nameof(purpose), purpose, null),
    };

    /// <summary>
    /// The identity extensions of a certificate of the given kind. Group certificates need a group
    /// id and name; device certificates a group id, name and device id; legacy certificates a device id.
    /// </summary>
    public static IReadOnlyList<X509Extension> Extensions(CertKind kind, string? groupId = null, string? groupName = null,
        string? deviceId = null, string? relayAddress = null)
    {
        var list = new List<X509Extension>();
        if (kind != CertKind.Legacy)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
            ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
            list.Add(Text(KindOid, kind == CertKind.GroupClient ? GroupKindValue : DeviceKindValue));
            list.Add(Text(GroupIdOid, groupId));
            list.Add(Text(GroupNameOid, groupName));
        }
        if (kind != CertKind.GroupClient)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
            list.Add(Text(DeviceIdOid, deviceId));
        }
        if (!string.IsNullOrWhiteSpace(relayAddress)) list.Add(Text(RelayAddressOid, relayAddress));
        return list;
    }

    /// <summary>A non-critical extension holding one DER UTF8String.</summary>
    public static X509Extension Text(string oid, string value)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, value);
        return new X509Extension(oid, writer.Encode(), critical: false);
    }

    /// <summary>The string of an extension written by <see cref="Text"/>; null when absent or not a string.</summary>
    internal static string? ReadText(X509Certificate2 certificate, string oid)
    {
        var extension = certificate.Extensions[oid];
        if (extension is null) return null;
        try
        {
            var tag = Asn1Tag.Decode(extension.RawData, out _);
            if (tag.TagClass != TagClass.Universal) return null;
            return AsnDecoder.ReadCharacterString(extension.RawData, AsnEncodingRules.DER, (UniversalTagNumber)tag.TagValue, out _);
        }
        catch (Exception ex) when (ex is AsnContentException or ArgumentException) { return null; }
    }

    /// <summary>An id for a certificate that carries none (group certificates): 8 digits from its key.</summary>
    public static string IdFromKey(PublicKey key)
    {
        var hash = SHA256.HashData(key.ExportSubjectPublicKeyInfo());
        var value = BitConverter.ToUInt64(hash, 0) % 100_000_000UL;
        return value.ToString("D8", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A self-signed ECDSA P-256 CA certificate (with its private key), valid from an hour ago.</summary>
    public static X509Certificate2 CreateCa(string commonName, TimeSpan lifetime)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(Subject(commonName), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddHours(-1), now + lifetime);
    }

    /// <summary>
    /// Issues a leaf certificate for <paramref name="subjectKey"/>, signed by <paramref name="ca"/>
    /// (which must hold its private key). The result carries no private key.
    /// </summary>
    public static X509Certificate2 Issue(X509Certificate2 ca, string commonName, PublicKey subjectKey, CertificateUsage usage,
        DateTimeOffset notBefore, DateTimeOffset notAfter, IEnumerable<X509Extension>? extensions = null)
    {
        var request = new CertificateRequest(Subject(commonName), subjectKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid(usage == CertificateUsage.Client ? ClientAuthOid : ServerAuthOid)], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(subjectKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        if (usage == CertificateUsage.Server)
        {
            // TLS clients check the name: the common name goes into the SAN as a DNS name or IP address.
            var san = new SubjectAlternativeNameBuilder();
            if (System.Net.IPAddress.TryParse(commonName, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(commonName);
            request.CertificateExtensions.Add(san.Build());
        }
        foreach (var extension in extensions ?? []) request.CertificateExtensions.Add(extension);
        // The validity never outlasts the CA's, so the chain stays valid for the leaf's whole life.
        if (notAfter > ca.NotAfter) notAfter = ca.NotAfter;
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        using var ecKey = ca.GetECDsaPrivateKey();
        using var rsaKey = ecKey is null ? ca.GetRSAPrivateKey() : null;
        var signer = ecKey is not null ? X509SignatureGenerator.CreateForECDsa(ecKey)
            : rsaKey is not null ? X509SignatureGenerator.CreateForRSA(rsaKey, RSASignaturePadding.Pkcs1)
            : throw new ArgumentException(L.T("certs.caWithoutKey"), nameof(ca));
        return request.Create(ca.SubjectName, signer, notBefore, notAfter, serial);
    }

    /// <summary>Issues a leaf for a fresh 2048-bit RSA key and returns it with that private key.</summary>
    public static X509Certificate2 Issue(X509Certificate2 ca, string commonName, CertificateUsage usage,
        DateTimeOffset notBefore, DateTimeOffset notAfter, IEnumerable<X509Extension>? extensions = null)
    {
        using var key = RSA.Create(2048);
        using var issued = Issue(ca, commonName, new PublicKey(key), usage, notBefore, notAfter, extensions);
        return issued.CopyWithPrivateKey(key);
    }

    static X500DistinguishedName Subject(string commonName)
    {
        var builder = new X500DistinguishedNameBuilder();
        builder.AddCommonName(commonName);
        return builder.Build();
    }

    internal static string? CommonName(X509Certificate2 certificate)
    {
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrEmpty(name) ? null : name;
    }
}
