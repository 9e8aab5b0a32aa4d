using System.Buffers.Binary;

namespace RemoteClient.Services;

/// <summary>A tile's rectangle within a frame, in frame pixels.</summary>
public readonly record struct TileRect(int X, int Y, int Width, int Height);

/// <summary>One updated rectangle: where it goes and its encoded image bytes.</summary>
public sealed record ScreenTile(TileRect Rect, byte[] Jpeg);

/// <summary>One video frame's worth of updated rectangles.</summary>
public sealed record TileFrame(int Width, int Height, long Ticks, IReadOnlyList<ScreenTile> Tiles);
