using Args = System.Collections.Generic.IReadOnlyDictionary<string, string>;

namespace Shared;

// End-to-end session control between viewer and host (FrameType.Control); the relay does not read these.

[MessageKind("session-end")]
public sealed record SessionEndMessage;

/// <summary>Viewer → host: Ctrl+Alt+Del.</summary>
[MessageKind("secure-attention")]
public sealed record SecureAttentionMessage;

/// <summary>Viewer → host: the monitor to stream, −1 for all.</summary>
[MessageKind("select-monitor")]
public sealed record SelectMonitorMessage(int Index);

/// <summary>Viewer → host: 0 quality/width = host default, −1 width = native, <c>Video</c> = prefer H.264.</summary>
[MessageKind("stream-settings")]
public sealed record StreamSettingsMessage(int Fps, int Quality, int MaxWidth, bool Video);

/// <summary>Viewer → host: what the viewer understands ("frame-ack", "cursor", "tiles", "h264", "audio").</summary>
[MessageKind("viewer-features")]
public sealed record ViewerFeaturesMessage(string[]? Features);

[MessageKind("viewer-options")]
public sealed record ViewerOptionsMessage(bool Clipboard, bool LockOnEnd, bool Audio, bool MuteHost);

/// <summary>Viewer → host: "restart" or "logoff".</summary>
[MessageKind("power-action")]
public sealed record PowerActionMessage(string Action);

/// <summary>Viewer → host: answered with a FrameType.ScreenshotResult frame.</summary>
[MessageKind("screenshot-request")]
public sealed record ScreenshotRequestMessage(int RequestId);

/// <summary>Viewer → host: width or height ≤ 0 restores the monitor's own mode.</summary>
[MessageKind("set-resolution")]
public sealed record SetResolutionMessage(int Monitor, int Width, int Height);

/// <summary>Both ways: clipboard text.</summary>
[MessageKind("clipboard")]
public sealed record ClipboardMessage(string Text);

/// <summary>Host → viewer: a toast; <c>Key</c>/<c>Args</c> let the viewer show it in its own language.</summary>
[MessageKind("host-notice")]
public sealed record HostNoticeMessage(string Text, string? Key, Args? Args, bool Error)
{
    public static HostNoticeMessage Of(LocalizedText text, bool error) => new(text.Text, text.Key, text.Args, error);
}

/// <summary>Host → viewer: the streamed area, its monitors and what the host allows.</summary>
[MessageKind("screen-info")]
public sealed record ScreenInfoMessage(int Width, int Height, int X, int Y, string MachineName,
    IReadOnlyList<MonitorInfo> Monitors, int ActiveMonitor, string? Desktop,
    bool Clipboard, bool Control, bool Terminal, bool Tunnels, bool Audio);

/// <summary>A host monitor in virtual-screen coordinates. <c>Name</c> is the display device name, <c>Label</c> the text shown.</summary>
public sealed record MonitorInfo(int Index, string Name, string Label, int X, int Y, int Width, int Height, bool Primary,
    IReadOnlyList<DisplayMode>? Modes = null, bool ResolutionChanged = false);

/// <summary>A resolution a monitor supports.</summary>
public sealed record DisplayMode(int Width, int Height)
{
    public override string ToString() => $"{Width} × {Height}";
}

/// <summary>Viewer → host: forward a new connection to <c>Host</c>:<c>Port</c> as tunnel <c>Id</c>.</summary>
[MessageKind("tunnel-open")]
public sealed record TunnelOpenMessage(int Id, string Host, int Port);

/// <summary>Host → viewer: the tunnel is connected, or refused with a reason.</summary>
[MessageKind("tunnel-opened")]
public sealed record TunnelOpenedMessage(int Id, string? Error, string? ErrorKey, Args? ErrorArgs);

/// <summary>Both ways: flow-control credit, <c>Bytes</c> of tunnel data consumed since the last ack.</summary>
[MessageKind("tunnel-ack")]
public sealed record TunnelAckMessage(int Id, long Bytes);

/// <summary>Both ways: one side's socket closed.</summary>
[MessageKind("tunnel-close")]
public sealed record TunnelCloseMessage(int Id);

/// <summary>Viewer → host: start a shell ("cmd" or "powershell") as terminal <c>Id</c>.</summary>
[MessageKind("terminal-open")]
public sealed record TerminalOpenMessage(int Id, string Shell);

/// <summary>Host → viewer: the terminal started (<c>Shell</c> = what runs) or was refused (<c>Error</c>).</summary>
[MessageKind("terminal-opened")]
public sealed record TerminalOpenedMessage(int Id, string? Error, string? Shell, string? ErrorKey, Args? ErrorArgs);

/// <summary>Viewer → host: text for the shell's input.</summary>
[MessageKind("terminal-input")]
public sealed record TerminalInputMessage(int Id, string Text);

/// <summary>Host → viewer: shell output.</summary>
[MessageKind("terminal-output")]
public sealed record TerminalOutputMessage(int Id, string Text);

/// <summary>Viewer → host: Ctrl+C.</summary>
[MessageKind("terminal-interrupt")]
public sealed record TerminalInterruptMessage(int Id);

/// <summary>Viewer → host: end the shell.</summary>
[MessageKind("terminal-close")]
public sealed record TerminalCloseMessage(int Id);

/// <summary>Host → viewer: the shell ended.</summary>
[MessageKind("terminal-exited")]
public sealed record TerminalExitedMessage(int Id, int ExitCode);
