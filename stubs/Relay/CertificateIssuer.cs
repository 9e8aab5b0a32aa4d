// Part of the stand-in for the relay server: issues the CA, server, group, legacy and device
// certificates with the identity extensions that Shared's CertificateProfile describes.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace Relay;

/// <summary>The usage a certificate is issued for (extended key usage).</summary>
public enum CertificateUsage
{
    Client,
    Server,
}

/// <summary>Issues the stand-in's certificates.</summary>
public static class CertificateIssuer
{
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
            list.Add(Text(CertificateProfile.KindOid, kind == CertKind.GroupClient ? CertificateProfile.GroupKindValue : CertificateProfile.DeviceKindValue));
            list.Add(Text(CertificateProfile.GroupIdOid, groupId));
            list.Add(Text(CertificateProfile.GroupNameOid, groupName));
        }
        if (kind != CertKind.GroupClient)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
            list.Add(Text(CertificateProfile.DeviceIdOid, deviceId));
        }
        if (!string.IsNullOrWhiteSpace(relayAddress)) list.Add(Text(CertificateProfile.RelayAddressOid, relayAddress));
        return list;
    }

    /// <summary>A non-critical extension holding one DER UTF8String.</summary>
    public static X509Extension Text(string oid, string value)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, value);
        return new X509Extension(oid, writer.Encode(), critical: false);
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
            [new Oid(CertificateProfile.UsageOid(usage == CertificateUsage.Client ? "client" : "server"))], false));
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
            : throw new ArgumentException("The CA certificate has no private key to sign with.", nameof(ca));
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
}
