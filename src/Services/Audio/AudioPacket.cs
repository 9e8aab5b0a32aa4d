namespace RemoteClient.Services.Audio;

/// <summary>
/// An audio packet: sequence number, capture time and Opus data.
/// </summary>
public sealed record AudioPacket(uint Sequence, long CaptureTicks, byte[] Opus);
