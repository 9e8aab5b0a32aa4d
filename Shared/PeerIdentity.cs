namespace Shared;

/// <summary>What a certificate says about its holder, as read by <see cref="Certificates.Describe"/>.</summary>
public sealed record PeerIdentity
{
    public required CertKind Kind { get; init; }
    /// <summary>The group of a group or device certificate; null for a legacy certificate.</summary>
    public string? GroupId { get; init; }
    /// <summary>The group name, or the subject's common name of a legacy certificate.</summary>
    public required string Name { get; init; }
    /// <summary>The canonical 8-character device id.</summary>
    public required string Id { get; init; }
    /// <summary>The id as shown ("XXXX XXXX").</summary>
    public required string DisplayId { get; init; }
    public required string Thumbprint { get; init; }
    public required DateTime NotAfter { get; init; }

    /// <summary>The display form of an id ("XXXX XXXX").</summary>
    public static string FormatId(string id) => Format.PeerId(id);
}
