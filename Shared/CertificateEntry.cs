using System.Text;

namespace Shared;

/// <summary>
/// One certificate bundle in the settings: a PKCS#12 file, its protected password and what the
/// client learnt about it. Entries are told apart by reference, never by value.
/// </summary>
public sealed class CertificateEntry
{
    public string Path { get; set; } = "";
    /// <summary>Base64 DPAPI blob of the bundle's password; "" when no password is kept.</summary>
    public string ProtectedPassword { get; set; } = "";
    /// <summary>A separate CA file; only migrated legacy settings have one, bundles carry their CA.</summary>
    public string? CaPath { get; set; }
    public string? GroupId { get; set; }
    public string? GroupName { get; set; }
    /// <summary>Used to connect to others only; this device does not host through it.</summary>
    public bool OutgoingOnly { get; set; }

    /// <summary>
    /// Keeps the password in <see cref="ProtectedPassword"/>: for the current user, or with
    /// <paramref name="remember"/> for every account of this machine, so the service, which runs as
    /// LocalSystem, can open the bundle the elevated installer wrote.
    /// </summary>
    public void SetPassword(string password, bool remember)
    {
        var bytes = Encoding.UTF8.GetBytes(password);
        ProtectedPassword = Convert.ToBase64String(remember
            ? Dpapi.ProtectMachine(bytes, Dpapi.MachineLabel)
            : Dpapi.Protect(bytes, Dpapi.UserLabel));
    }

    /// <summary>The kept password; null when none is kept.</summary>
    internal string? ReadPassword() => string.IsNullOrEmpty(ProtectedPassword)
        ? null
        : Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(ProtectedPassword)));

    /// <summary>The entry of the single certificate old settings named; null when they named none.</summary>
    public static CertificateEntry? FromLegacy(string certPath, string protectedPassword, string? caPath)
    {
        if (string.IsNullOrWhiteSpace(certPath)) return null;
        return new CertificateEntry
        {
            Path = certPath,
            ProtectedPassword = protectedPassword ?? "",
            CaPath = string.IsNullOrWhiteSpace(caPath) ? null : caPath,
        };
    }
}
