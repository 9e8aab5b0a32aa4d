namespace RemoteClient.Services.Audio;

/// <summary>What the playback thread does with the next 20 ms.</summary>
public enum JitterKind
{
    /// <summary>Decode the packet.</summary>
    Packet,
    /// <summary>The packet due now is missing but later ones are here: conceal it.</summary>
    Lost,
    /// <summary>Nothing to play yet (filling, an underrun, or waiting to reach the target delay).</summary>
    Silence
}

/// <summary>
/// Orders received audio packets by sequence and hands one 20 ms frame per Next. It holds back
/// about TargetMs of audio, conceals gaps, drops late and duplicate packets, and drops the oldest
/// frame when it holds too much. Push runs on the network thread, Next on the playback thread.
/// </summary>
public sealed class JitterBuffer
{
    const int FrameMs = AudioCodec.FrameSamples * 1000 / AudioCodec.SampleRate;
    /// <summary>Tolerance around the target before a frame is dropped or silence is inserted.</summary>
    const int SlackMs = 3 * FrameMs;
    /// <summary>A longer gap is skipped instead of concealed frame by frame.</summary>
    const int MaxConcealFrames = 5;
    /// <summary>Held at most (one second); more means nobody is playing.</summary>
    const int MaxFrames = 50;
    /// <summary>A sequence this far from the expected one means a new stream: start over.</summary>
    const int ResyncFrames = 500;

    readonly object _lock = new();
    // Sequences are unwrapped to 64 bits so ordering survives the 32-bit wrap.
    readonly SortedDictionary<long, AudioPacket> _packets = new();
    long _lastSeen;
    bool _hasLastSeen;
    /// <summary>The sequence due next; valid once something has played.</summary>
    long _expected;
    bool _played;
    /// <summary>False while filling up to TargetMs (at the start and after an underrun).</summary>
    bool _playing;
    volatile int _targetMs = 60;

    /// <summary>The delay to hold back, set by the player from AvSync before every Next.</summary>
    public int TargetMs
    {
        get => _targetMs;
        set => _targetMs = Math.Max(FrameMs, value);
    }

    public int BufferedMs
    {
        get { lock (_lock) return _packets.Count * FrameMs; }
    }

    public void Push(AudioPacket packet)
    {
        lock (_lock)
        {
            long sequence = Unwrap(packet.Sequence);
            if (_played)
            {
                long ahead = sequence - _expected;
                if (Math.Abs(ahead) > ResyncFrames) Restart();
                // Its turn has passed: it was played, concealed or skipped.
                else if (ahead < 0) return;
            }
            // A duplicate keeps the first copy.
            if (!_packets.TryAdd(sequence, packet)) return;
            while (_packets.Count > MaxFrames) RemoveFirst();
        }
    }

    public JitterItem Next()
    {
        lock (_lock)
        {
            int target = _targetMs;
            if (!_playing)
            {
                if (_packets.Count == 0 || _packets.Count * FrameMs < target) return new(JitterKind.Silence, null);
                _playing = true;
                // After a fill the oldest held packet plays first; the host sends no numbers for
                // silent frames, so a gap here is quiet time, not loss.
                _expected = _packets.Keys.First();
                _played = true;
            }
            if (_packets.Count == 0)
            {
                // Underrun: fill up to the target again before playing on.
                _playing = false;
                return new(JitterKind.Silence, null);
            }

            int buffered = _packets.Count * FrameMs;
            // Too far behind (the target fell or the host clock runs fast): drop one frame.
            if (buffered > target + SlackMs) RemoveFirst();
            // Too far ahead (the target rose): wait one frame so the buffer grows.
            else if (buffered < target - SlackMs) return new(JitterKind.Silence, null);

            long first = _packets.Keys.First();
            if (first - _expected > MaxConcealFrames) _expected = first;
            if (first == _expected)
            {
                var packet = _packets[first];
                _packets.Remove(first);
                _expected++;
                return new(JitterKind.Packet, packet);
            }
            _expected++;
            return new(JitterKind.Lost, null);
        }
    }

    long Unwrap(uint sequence)
    {
        // The nearest 64-bit value with these low 32 bits, seen from the last sequence.
        _lastSeen = _hasLastSeen ? _lastSeen + (int)(sequence - (uint)_lastSeen) : sequence;
        _hasLastSeen = true;
        return _lastSeen;
    }

    void RemoveFirst()
    {
        long first = _packets.Keys.First();
        _packets.Remove(first);
        if (_played && _expected <= first) _expected = first + 1;
    }

    void Restart()
    {
        _packets.Clear();
        _played = false;
        _playing = false;
    }
}
