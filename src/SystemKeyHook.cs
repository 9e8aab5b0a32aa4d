using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RemoteClient;

/// <summary>
/// A low-level keyboard hook for the viewer: the keys Windows keeps for itself before WPF sees them
/// (the Windows keys, Alt+Tab, Alt+Esc, Ctrl+Esc, Print Screen) go to the remote instead, and only
/// while <c>shouldCapture</c> says so.
/// </summary>
public sealed class SystemKeyHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int LlkhfAltDown = 0x20;
    private const ushort VkTab = 0x09;
    private const ushort VkEscape = 0x1B;
    private const ushort VkSnapshot = 0x2C;
    private const ushort VkLWin = 0x5B;
    private const ushort VkRWin = 0x5C;
    private const ushort VkControl = 0x11;

    private readonly Func<bool> _shouldCapture;
    private readonly Action<ushort, bool> _sendKey;
    // Kept in a field: the hook calls it for as long as it is installed.
    private readonly HookProc _proc;
    // Keys whose down went to the remote: their up goes there too, even once capture ended.
    private readonly HashSet<ushort> _held = [];
    private IntPtr _hook;

    public SystemKeyHook(Func<bool> shouldCapture, Action<ushort, bool> sendKey)
    {
        _shouldCapture = shouldCapture;
        _sendKey = sendKey;
        _proc = OnKey;
    }

    public void Install()
    {
        if (_hook != IntPtr.Zero)
        {
            return;
        }

        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void Uninstall()
    {
        if (_hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }

        _held.Clear();
    }

    /// <summary>Forgets held keys; the window releases them on the remote itself.</summary>
    public void Reset() => _held.Clear();

    public void Dispose() => Uninstall();

    private IntPtr OnKey(int code, IntPtr message, ref KeyboardHookData data)
    {
        if (code >= 0)
        {
            int msg = message.ToInt32();
            bool down = msg is WmKeyDown or WmSysKeyDown;
            bool up = msg is WmKeyUp or WmSysKeyUp;
            ushort vk = (ushort)data.VirtualKey;
            if (up && _held.Remove(vk))
            {
                _sendKey(vk, false);
                return 1;
            }

            if (down && IsSystemKey(vk, data.Flags) && _shouldCapture())
            {
                _held.Add(vk);
                _sendKey(vk, true);
                return 1;
            }
        }

        return CallNextHookEx(_hook, code, message, ref data);
    }

    private static bool IsSystemKey(ushort vk, int flags)
    {
        bool alt = (flags & LlkhfAltDown) != 0;
        bool ctrl = (GetAsyncKeyState(VkControl) & 0x8000) != 0;
        return vk switch
        {
            VkLWin or VkRWin or VkSnapshot => true,
            VkTab => alt,
            VkEscape => alt || ctrl,
            _ => false
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public int VirtualKey;
        public int ScanCode;
        public int Flags;
        public int Time;
        public IntPtr ExtraInfo;
    }

    private delegate IntPtr HookProc(int code, IntPtr message, ref KeyboardHookData data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, ref KeyboardHookData data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);
}
