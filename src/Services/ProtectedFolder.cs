using System.Security.AccessControl;
using System.Security.Principal;

namespace RemoteClient.Services;

/// <summary>Who may be trusted with the service's files.</summary>
public static class ProtectedFolder
{
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>True when running as SYSTEM or elevated.</summary>
    public static bool IsPrivilegedProcess
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>The folder exists, is a plain directory (no link or junction) and belongs to the
    /// administrators or SYSTEM.</summary>
    public static bool IsAdminOwnedRealFolder(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || !OperatingSystem.IsWindows())
            {
                return false;
            }

            return IsTrustedOwner(info.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    public static bool IsTrustedOwner(SecurityIdentifier? owner) =>
        owner is not null && (owner.Equals(Administrators) || owner.Equals(LocalSystem));
}
