using System.Buffers.Binary;

namespace RemoteClient.Services;

/// <summary>Union of all monitors in virtual-screen pixels.</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Bounds come from InputInjector.VirtualScreen, passed through unchanged.
    /// </summary>
    public static ScreenRegion VirtualScreen()
    {
        var (x, y, width, height) = InputInjector.VirtualScreen();
        return new(x, y, width, height);
    }
}
