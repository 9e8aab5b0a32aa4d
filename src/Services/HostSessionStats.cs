namespace RemoteClient.Services;

/// <summary>Live statistics of a running host session (rendering fps +
/// sent bitrate + screen size).</summary>
public sealed record HostSessionStats(
    double Fps,             // rendered frames per second
    long BytesPerSecond,    // sent bitrate in bytes/sec
    long TotalBytes,        // total bytes sent
    int ScreenWidth,
    int ScreenHeight);
