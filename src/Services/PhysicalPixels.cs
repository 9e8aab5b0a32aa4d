using System.Runtime.InteropServices;

namespace RemoteClient.Services;

/// <summary>
/// Puts the calling thread into per-monitor DPI awareness until disposed. Monitor bounds,
/// cursor positions, screen copies and injected mouse positions then all speak physical pixels,
/// whatever awareness the process itself declares. Thread-bound: never hold it across an await.
/// </summary>
internal readonly struct PhysicalPixels : IDisposable
{
    private static readonly nint PerMonitorAwareV2 = -4;
    private readonly nint _previous;

    private PhysicalPixels(nint previous) => _previous = previous;

    public static PhysicalPixels Enter() => new(SetThreadDpiAwarenessContext(PerMonitorAwareV2));

    public void Dispose()
    {
        // A zero previous context means the switch itself failed, so there is nothing to undo.
        if (_previous != 0) SetThreadDpiAwarenessContext(_previous);
    }

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint dpiContext);
}
