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

/// <summary>
/// The one place that says how a certificate tells what it is. Every value is a non-critical
/// extension under the private arc 1.3.6.1.4.1.57264.99 holding one DER UTF8String:
/// <list type="bullet">
/// <item><c>.1</c> kind: "group" (group client) or "device" (relay-issued device client); absent on legacy certificates.</item>
/// <item><c>.2</c> group id, <c>.5</c> group name (group and device certificates).</item>
/// <item><c>.3</c> relay address, a bare host or a URL (optional, group certificates).</item>
/// <item><c>.4</c> device id, 8 characters (device and legacy certificates).</item>
/// </list>
/// The relay stand-in writes them (stubs/Relay/CertificateIssuer.cs); <see cref="Certificates.Describe"/>
/// reads them back.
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
    public static string UsageOid(string purpose) => purpose switch
    {
        "client" => ClientAuthOid,
        "server" => ServerAuthOid,
        _ => throw new ArgumentOutOfRangeException(nameof(purpose), purpose, null),
    };

    /// <summary>The string an extension holds (one DER UTF8String); null when absent or not a string.</summary>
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

    internal static string? CommonName(X509Certificate2 certificate)
    {
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrEmpty(name) ? null : name;
    }
}
