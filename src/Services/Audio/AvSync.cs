namespace RemoteClient.Services.Audio;

/// <summary>
/// Aligns audio with video by comparing, for each stream, the local arrival time
/// with the host capture time. No clocks are synchronized: the clock difference
/// cancels out when the two offsets are compared. An EMA smooths the jitter.
/// </summary>
public sealed class AvSync
{
    const double Alpha = 0.1;
    const int MaxDelayMs = 400;
    readonly object _lock = new();
    double _video, _audio;
    bool _hasVideo, _hasAudio;

    public void OnVideo(long hostTicks, long localTicks)
    {
        lock (_lock) Update(ref _video, ref _hasVideo, hostTicks, localTicks);
    }

    public void OnAudio(long hostTicks, long localTicks)
    {
        lock (_lock) Update(ref _audio, ref _hasAudio, hostTicks, localTicks);
    }

    static void Update(ref double offset, ref bool has, long hostTicks, long localTicks)
    {
        double sample = localTicks - hostTicks;
        // EMA with alpha 0.1, and the first sample is taken as-is. For example, offset 100 and
        // sample 200 give 110.
        offset = has ? offset + Alpha * (sample - offset) : sample;
        has = true;
    }

    /// <summary>
    /// Audio queue delay able to re-align audio with current video.
    /// Always at least minimumMs, at most 400 ms; minimumMs before measurements.
    /// </summary>
    public int AudioDelayMs(int minimumMs)
    {
        lock (_lock)
        {
            if (!_hasVideo || !_hasAudio) return minimumMs;
            // A larger video offset means video arrives later than audio after capture, so audio
            // waits the difference. For example, 150 ms and 30 ms give 120 ms.
            double diffMs = (_video - _audio) / TimeSpan.TicksPerMillisecond;
            return Math.Clamp((int)Math.Round(diffMs), minimumMs, Math.Max(minimumMs, MaxDelayMs));
        }
    }
}
