using System.Runtime.InteropServices;

namespace RemoteClient.Services;

/// <summary>
/// Follows the desktop that currently receives input. Run as the service's agent (SYSTEM in the
/// user's session), the host can then capture and control the login screen, the lock screen and
/// UAC prompts, which live on the secure desktop "Winlogon" rather than on "Default".
/// </summary>
public static class DesktopAccess
{
    /// <summary>The desktop of the login screen, the lock screen and elevation prompts.</summary>
    private const string SecureDesktop = "Winlogon";

    /// <summary>The desktop this thread was last moved to; closed when it moves on.</summary>
    [ThreadStatic] private static nint _threadDesktop;

    /// <summary>
    /// Moves the calling thread onto the input desktop when it is elsewhere. Called before every
    /// capture and injection, since pool threads differ from call to call. Without the right to
    /// open that desktop (any account but SYSTEM, for Winlogon), the thread stays where it is.
    /// </summary>
    public static void EnsureInputDesktop()
    {
        var input = OpenInputDesktop(0, false, DesktopRights);
        if (input == 0) return;
        var keep = false;
        try
        {
            var current = GetThreadDesktop(GetCurrentThreadId());
            if (current != 0 && string.Equals(NameOf(current), NameOf(input), StringComparison.OrdinalIgnoreCase)) return;
            // Fails while the thread owns windows or hooks; pool threads own neither.
            if (!SetThreadDesktop(input)) return;
            keep = true;
            if (_threadDesktop != 0) CloseDesktop(_threadDesktop);
            _threadDesktop = input;
        }
        finally
        {
            if (!keep) CloseDesktop(input);
        }
    }

    /// <summary>
    /// The name of the desktop receiving input ("Default", "Winlogon", ...). Where that desktop
    /// cannot be opened, the calling thread's own desktop; null when neither can be read.
    /// </summary>
    public static string? CurrentName
    {
        get
        {
            var input = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
            if (input != 0)
            {
                try
                {
                    if (NameOf(input) is { } name) return name;
                }
                finally { CloseDesktop(input); }
            }
            var own = GetThreadDesktop(GetCurrentThreadId());
            return own == 0 ? null : NameOf(own);
        }
    }

    public static bool IsSecureName(string? name) =>
        string.Equals(name, SecureDesktop, StringComparison.OrdinalIgnoreCase);

    private static string? NameOf(nint desktop)
    {
        GetUserObjectInformationW(desktop, UOI_NAME, null, 0, out var needed);
        if (needed <= 0) return null;
        var buffer = new char[needed / 2 + 1];
        if (!GetUserObjectInformationW(desktop, UOI_NAME, buffer, needed, out _)) return null;
        return new string(buffer).TrimEnd('\0');
    }

    private const int UOI_NAME = 2;
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const uint DESKTOP_CREATEWINDOW = 0x0002;
    private const uint DESKTOP_CREATEMENU = 0x0004;
    private const uint DESKTOP_HOOKCONTROL = 0x0008;
    private const uint DESKTOP_JOURNALRECORD = 0x0010;
    private const uint DESKTOP_JOURNALPLAYBACK = 0x0020;
    private const uint DESKTOP_ENUMERATE = 0x0040;
    private const uint DESKTOP_WRITEOBJECTS = 0x0080;
    private const uint DESKTOP_SWITCHDESKTOP = 0x0100;

    /// <summary>What capture (read), injection (journal playback, write) and clipboard need.</summary>
    private const uint DesktopRights = DESKTOP_READOBJECTS | DESKTOP_CREATEWINDOW | DESKTOP_CREATEMENU
        | DESKTOP_HOOKCONTROL | DESKTOP_JOURNALRECORD | DESKTOP_JOURNALPLAYBACK | DESKTOP_ENUMERATE
        | DESKTOP_WRITEOBJECTS | DESKTOP_SWITCHDESKTOP;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern nint GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetUserObjectInformationW(nint obj, int index, [Out] char[]? info, int length, out int needed);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
