namespace RemoteClient.Services.Video;

/// <summary>An H.264 frame with the regions that changed since the previous frame.</summary>
public sealed record VideoFrame(
    int Width,
    int Height,
    long Ticks,
    bool Keyframe,
    byte[] Packet,
    IReadOnlyList<TileRect> Regions);

/// <summary>The encoded form of the screen chosen by the sender.</summary>
public sealed record EncodedScreen(Shared.FrameType Type, byte[] Payload);
