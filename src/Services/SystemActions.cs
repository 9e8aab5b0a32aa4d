using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RemoteClient.Services;

/// <summary>
/// Restart, log off and lock on the viewer's behalf. Each works both in the user's own process
/// and in the service's agent, which runs as SYSTEM inside the user's session.
/// </summary>
public static class SystemActions
{
    /// <summary>
    /// Restarts the machine. Other users' sessions are closed by force; the user here gets the
    /// usual prompt for programs that hold unsaved work, which the viewer sees and can answer.
    /// Returns null once the restart has started, otherwise the system's reason.
    /// </summary>
    public static string? Restart()
    {
        // The shutdown privilege is held but disabled by default; it must be switched on.
        if (!EnablePrivilege(SE_SHUTDOWN_NAME, out var refusal)) return refusal;
        var error = InitiateShutdownW(null, null, 0, SHUTDOWN_RESTART | SHUTDOWN_FORCE_OTHERS,
            SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_MINOR_OTHER | SHTDN_REASON_FLAG_PLANNED);
        return error == 0 ? null : new Win32Exception((int)error).Message;
    }

    /// <summary>
    /// Logs off the session this process runs in. The Terminal Services call ends that session
    /// whether the caller is its user or the SYSTEM agent, where ExitWindowsEx would only log off
    /// the caller's own account.
    /// </summary>
    public static string? LogOff()
    {
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var session))
            return new Win32Exception().Message;
        return WTSLogoffSession(0, session, false) ? null : new Win32Exception().Message;
    }

    /// <summary>Locks the workstation; false when the system refuses (no one logged on, or not on the interactive desktop).</summary>
    public static bool Lock() => LockWorkStation();

    private static bool EnablePrivilege(string name, out string? refusal)
    {
        refusal = null;
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            refusal = new Win32Exception().Message;
            return false;
        }
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid))
            {
                refusal = new Win32Exception().Message;
                return false;
            }
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // AdjustTokenPrivileges succeeds even when the token lacks the privilege; only the
            // last error tells.
            var adjusted = AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0);
            var error = Marshal.GetLastPInvokeError();
            if (adjusted && error == 0) return true;
            refusal = new Win32Exception(error).Message;
            return false;
        }
        finally { CloseHandle(token); }
    }

    private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x0002;
    private const uint SHUTDOWN_FORCE_OTHERS = 0x0001;
    private const uint SHUTDOWN_RESTART = 0x0004;
    private const uint SHTDN_REASON_MAJOR_OTHER = 0x00000000;
    private const uint SHTDN_REASON_MINOR_OTHER = 0x00000000;
    private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES with room for exactly one entry.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        ref TOKEN_PRIVILEGES newState, uint length, nint previous, nint returnLength);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint InitiateShutdownW(string? machine, string? message, uint gracePeriod, uint flags, uint reason);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSLogoffSession(nint server, uint sessionId, [MarshalAs(UnmanagedType.Bool)] bool wait);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();
}
