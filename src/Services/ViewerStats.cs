namespace RemoteClient.Services;

/// <summary>Live statistics of a viewer session: pictures per second, received bytes per second
/// and all bytes received so far.</summary>
public sealed record ViewerStats(double Fps, long BytesPerSecond, long TotalBytes);
