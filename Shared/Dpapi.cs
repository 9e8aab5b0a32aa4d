using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Shared;

/// <summary>
/// Windows DPAPI. The label a caller passes is the blob's entropy: a value protected under one label
/// does not unprotect under another, so a per-user password, the service password, the device key
/// and the passwords of an install request cannot stand in for each other. Blobs are plain DPAPI
/// blobs; the scope is read from the blob itself. Windows only: elsewhere ProtectedData throws
/// PlatformNotSupportedException, which the callers treat as a password they cannot read.
/// </summary>
#pragma warning disable CA1416
public static class Dpapi
{
    /// <summary>Per-user passwords of the tray client's settings.</summary>
    public const string UserLabel = "ZENMEVEL";
    /// <summary>Passwords the service reads (LocalMachine scope).</summary>
    public const string MachineLabel = "ZENMEVEL machine";
    /// <summary>The device RSA key (LocalMachine scope).</summary>
    public const string DeviceKeyLabel = "ZENMEVEL device key";
    /// <summary>Bundle passwords handed from the tray to the elevated installer.</summary>
    public const string TransferLabel = "ARA machine";

    /// <summary>The labels of what this client keeps in its settings and key file.</summary>
    static readonly string[] StoredLabels = [UserLabel, MachineLabel, DeviceKeyLabel];
    static readonly string[] AllLabels = [.. StoredLabels, TransferLabel];

    /// <summary>Bit of a blob's flags that marks LocalMachine scope (CRYPTPROTECT_LOCAL_MACHINE).</summary>
    const uint LocalMachineFlag = 0x4;
    /// <summary>dwVersion (4), provider GUID (16), master key version (4), master key GUID (16), then dwFlags.</summary>
    const int FlagsOffset = 40;
    static readonly Guid Provider = new("df9d8cd0-1501-11d1-8c7a-00c04fc297eb");

    /// <summary>Protects for the current user only.</summary>
    public static byte[] Protect(byte[] data, string label) =>
        ProtectedData.Protect(data, Entropy(label), DataProtectionScope.CurrentUser);

    /// <summary>Protects for every account of this machine (the service runs as LocalSystem).</summary>
    public static byte[] ProtectMachine(byte[] data, string label) =>
        ProtectedData.Protect(data, Entropy(label), DataProtectionScope.LocalMachine);

    /// <summary>Unprotects a blob this client stored under one of its own labels, in either scope.</summary>
    /// <exception cref="CryptographicException">No stored label opens the blob.</exception>
    public static byte[] Unprotect(byte[] data) => UnprotectWith(data, StoredLabels);

    /// <summary>Like <see cref="Unprotect"/>, and also accepts the installer's transfer label.</summary>
    public static byte[] UnprotectAny(byte[] data) => UnprotectWith(data, AllLabels);

    /// <summary>Whether a blob was protected in LocalMachine scope (read from the blob, no decryption).</summary>
    public static bool IsMachineProtected(byte[] data) =>
        data.Length >= FlagsOffset + 4
        && new Guid(data.AsSpan(4, 16)) == Provider
        && (BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(FlagsOffset)) & LocalMachineFlag) != 0;

    static byte[] UnprotectWith(byte[] data, string[] labels)
    {
        // The scope is written in the blob; the scope argument only matters when protecting.
        var scope = IsMachineProtected(data) ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
        CryptographicException? last = null;
        foreach (var label in labels)
        {
            try { return ProtectedData.Unprotect(data, Entropy(label), scope); }
            catch (CryptographicException ex) { last = ex; }
        }
        throw last!;
    }

    static byte[] Entropy(string label) => Encoding.UTF8.GetBytes(label);
}
