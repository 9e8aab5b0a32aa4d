namespace RemoteClient.Services.Audio;

/// <summary>
/// A source of interleaved float samples (the host's loopback capture). Read may throw
/// AudioDeviceLostException, after which the caller reopens a fresh source.
/// </summary>
public interface IAudioSource : IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    /// <summary>The device name for the log.</summary>
    string Description { get; }
    /// <summary>Copies whole frames of what is ready into buffer; returns the number of floats, 0 when nothing is ready.</summary>
    int Read(float[] buffer);
}
