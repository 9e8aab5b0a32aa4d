namespace RemoteClient.Services.Video;

/// <summary>Klatka H.264 z obszarami, które zmieniły się od poprzedniej klatki.</summary>
public sealed record VideoFrame(
    int Width,
    int Height,
    long Ticks,
    bool Keyframe,
    byte[] Packet,
    IReadOnlyList<TileRect> Regions);

/// <summary>Zakodowana odmiana ekranu wybrana przez sender.</summary>
public sealed record EncodedScreen(Shared.FrameType Type, byte[] Payload);
