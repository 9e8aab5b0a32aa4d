namespace RemoteClient.Services.Audio;

/// <summary>
/// Pakiet audio: numer sekwencji, czas przechwycenia i dane Opus.
/// </summary>
public sealed record AudioPacket(uint Sequence, long CaptureTicks, byte[] Opus);
