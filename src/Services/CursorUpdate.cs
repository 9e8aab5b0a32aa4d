/*
 * Immutable records for a cursor image with its hotspot, and cursor position updates.
 */
namespace RemoteClient.Services;

public sealed record CursorShape(int Width, int Height, int HotspotX, int HotspotY, byte[] Pixels);
public sealed record CursorUpdate(bool Visible, int ShapeId, int X, int Y, int RegionWidth, int RegionHeight, CursorShape? Shape = null);
