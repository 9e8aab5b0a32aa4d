using System.Runtime.InteropServices;
using Shared;

namespace RemoteClient.Services;

/// <summary>
/// Changes a monitor's resolution for the session and puts the stored one back. Changes are
/// dynamic only (never written to the registry), so a crash or a restart also ends them.
/// </summary>
public static class DisplaySettings
{
    /// <summary>
    /// Switches <paramref name="device"/> (e.g. <c>\\.\DISPLAY1</c>) to a mode of that size,
    /// keeping the colour depth and, where the mode offers it, the refresh rate. Returns null on
    /// success, otherwise the reason.
    /// </summary>
    public static string? Set(string device, int width, int height)
    {
        var current = NewDevMode();
        if (!EnumDisplaySettingsW(device, EnumCurrentSettings, ref current))
            return L.T("client.display.unknownMonitor", ("monitor", device));

        DEVMODE? best = null;
        foreach (var mode in EnumerateModes(device))
        {
            if (mode.dmPelsWidth != width || mode.dmPelsHeight != height || mode.dmBitsPerPel != current.dmBitsPerPel)
                continue;
            // The current refresh rate wins; otherwise the highest on offer.
            if (best is not { } chosen
                || mode.dmDisplayFrequency == current.dmDisplayFrequency
                || (chosen.dmDisplayFrequency != current.dmDisplayFrequency && mode.dmDisplayFrequency > chosen.dmDisplayFrequency))
                best = mode;
        }
        if (best is not { } target)
            return L.T("client.display.modeUnsupported", ("width", width), ("height", height));

        var change = current;
        change.dmPelsWidth = target.dmPelsWidth;
        change.dmPelsHeight = target.dmPelsHeight;
        change.dmDisplayFrequency = target.dmDisplayFrequency;
        change.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
        // Flags 0: a dynamic change that lasts until restored, not saved for the next logon.
        var result = ChangeDisplaySettingsExW(device, ref change, 0, 0, 0);
        return result == DISP_CHANGE_SUCCESSFUL ? null : Describe(result);
    }

    /// <summary>Returns <paramref name="device"/> to the mode stored in the registry.</summary>
    public static bool Restore(string device) =>
        // A null mode with flags 0 is the documented way back after a dynamic change.
        ChangeDisplaySettingsExW(device, 0, 0, 0, 0) == DISP_CHANGE_SUCCESSFUL;

    /// <summary>The distinct sizes <paramref name="device"/> offers at its current colour depth, largest first.</summary>
    internal static IReadOnlyList<DisplayMode> Modes(string device)
    {
        var current = NewDevMode();
        if (!EnumDisplaySettingsW(device, EnumCurrentSettings, ref current)) return Array.Empty<DisplayMode>();
        return EnumerateModes(device)
            .Where(m => m.dmBitsPerPel == current.dmBitsPerPel)
            .Select(m => new DisplayMode((int)m.dmPelsWidth, (int)m.dmPelsHeight))
            .Distinct()
            .OrderByDescending(m => (long)m.Width * m.Height)
            .ThenByDescending(m => m.Width)
            .ToList();
    }

    private static IEnumerable<DEVMODE> EnumerateModes(string device)
    {
        for (var i = 0; ; i++)
        {
            var mode = NewDevMode();
            if (!EnumDisplaySettingsW(device, i, ref mode)) yield break;
            yield return mode;
        }
    }

    private static string Describe(int result) => L.T("client.display.changeFailed", ("error", result switch
    {
        DISP_CHANGE_RESTART => "DISP_CHANGE_RESTART",
        DISP_CHANGE_FAILED => "DISP_CHANGE_FAILED",
        DISP_CHANGE_BADMODE => "DISP_CHANGE_BADMODE",
        DISP_CHANGE_NOTUPDATED => "DISP_CHANGE_NOTUPDATED",
        DISP_CHANGE_BADFLAGS => "DISP_CHANGE_BADFLAGS",
        DISP_CHANGE_BADPARAM => "DISP_CHANGE_BADPARAM",
        DISP_CHANGE_BADDUALVIEW => "DISP_CHANGE_BADDUALVIEW",
        _ => result.ToString(),
    }));

    private static DEVMODE NewDevMode() => new() { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };

    private const int EnumCurrentSettings = -1;
    private const uint DM_PELSWIDTH = 0x80000;
    private const uint DM_PELSHEIGHT = 0x100000;
    private const uint DM_DISPLAYFREQUENCY = 0x400000;
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const int DISP_CHANGE_RESTART = 1;
    private const int DISP_CHANGE_FAILED = -1;
    private const int DISP_CHANGE_BADMODE = -2;
    private const int DISP_CHANGE_NOTUPDATED = -3;
    private const int DISP_CHANGE_BADFLAGS = -4;
    private const int DISP_CHANGE_BADPARAM = -5;
    private const int DISP_CHANGE_BADDUALVIEW = -6;

    /// <summary>DEVMODEW with the display arm of its unions.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string deviceName, ref DEVMODE devMode, nint hwnd, uint flags, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string deviceName, nint devMode, nint hwnd, uint flags, nint lParam);
}
