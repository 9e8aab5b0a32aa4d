namespace RemoteClient.Services.Audio;

/// <summary>
/// Detects a long silence of the host capture that begins when mute is turned on
/// while sound was being produced. Pure logic, easily tested.
/// </summary>
internal sealed class MuteSilenceWatch(long ticksPerSecond)
{
    /// <summary>If the host was producing a signal within this window of the moment
    /// mute was entered, what follows is suspect if it is silent for a long time.</summary>
    readonly long _before = 2 * ticksPerSecond;
    /// <summary>How long the following silence must last to be reported.</summary>
    readonly long _after = 5 * ticksPerSecond;

    long? _lastSound;
    long _mutedAt;
    bool _wasMuted, _armed;

    /// <returns><c>true</c> exactly once when a suspicious silence period has been detected.</returns>
    public bool Observe(long now, bool muted, bool sound)
    {
        // Entering mute arms the watch only if sound was seen within 2 s before it.
        if (muted && !_wasMuted)
        {
            _mutedAt = now;
            _armed = _lastSound is { } last && now - last <= _before;
        }
        _wasMuted = muted;
        if (sound) _lastSound = now;

        // Unmuting pauses the check, and entering mute again re-evaluates the arming.
        if (!muted || !_armed) return false;
        if (sound) // sound despite mute - not what is being detected
        {
            _armed = false;
            return false;
        }
        // Reports once after 5 s of unbroken silence since mute began.
        if (now - _mutedAt < _after) return false;
        _armed = false;
        return true;
    }
}
