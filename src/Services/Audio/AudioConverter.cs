/*
 * Downmixes interleaved PCM of any channel count to stereo, resamples it by linear interpolation
 * into a stereo queue, and hands it out in the requested output channel layout. Each Write appends
 * to the source history and resamples at once, and TryReadFrame or Read then drain the queue. The
 * last source frame is kept between writes, so interpolation carries on across write boundaries
 * without a gap.
 */
namespace RemoteClient.Services.Audio;

/// <summary>
/// Converts decoded PCM to the output format without discarding old samples on every write.
/// </summary>
public sealed class AudioConverter
{
    readonly int _inputChannels;
    readonly int _outputChannels;
    /// <summary>
    /// Source frames advanced per output frame: 24 kHz in and 48 kHz out gives 0.5, so each input
    /// frame yields two output frames.
    /// </summary>
    readonly double _step;
    int _sourceCount;
    bool _started;
    /// <summary>
    /// Fractional read position in _source, in frames, kept relative to the first retained frame
    /// across writes.
    /// </summary>
    double _position;
    int _queueHead;
    int _queueLength;
    /// <summary>
    /// Source history as interleaved left/right pairs; AppendSource doubles it when full.
    /// </summary>
    float[] _source = new float[1024];
    float[] _shorts = [];
    /// <summary>
    /// Resampled stereo output; the live values are the _queueLength floats starting at _queueHead.
    /// </summary>
    float[] _queue = new float[4096];

    public AudioConverter(int inputRate, int inputChannels, int outputRate, int outputChannels)
    {
        if (inputRate <= 0 || outputRate <= 0) throw new ArgumentOutOfRangeException(nameof(inputRate), "Częstotliwość musi być dodatnia.");
        if (inputChannels <= 0 || outputChannels <= 0) throw new ArgumentOutOfRangeException(nameof(inputChannels), "Liczba kanałów musi być dodatnia.");
        _inputChannels = inputChannels;
        _outputChannels = outputChannels;
        _step = inputRate / (double)outputRate;
    }

    public int Available => _queueLength / 2; // the internal queue is stereo

    /// <summary>No made-up frames: for separate inputs, left and right go to their own side; mono goes to both outputs.</summary>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        // Trailing values that do not fill a whole frame are dropped, and an empty write returns
        // before resampling.
        var frames = interleaved.Length / _inputChannels;
        if (frames == 0) return;
        for (var i = 0; i < frames; i++)
        {
            var source = interleaved.Slice(i * _inputChannels, _inputChannels);
            float left, right;
            if (_inputChannels == 1) left = right = source[0];
            else { left = source[0]; right = source[1]; if (_inputChannels >= 3) { var center = source[2] * 0.707f; left += center; right += center; } }
            AppendSource(Clip(left), Clip(right));
        }
        Resample();
    }

    public void Write(ReadOnlySpan<short> interleaved)
    {
        // The scratch buffer only grows; dividing by 32768 maps -32768 to exactly -1.
        if (_shorts.Length < interleaved.Length) _shorts = new float[interleaved.Length];
        for (var i = 0; i < interleaved.Length; i++) _shorts[i] = interleaved[i] / 32768f;
        Write(_shorts.AsSpan(0, interleaved.Length));
    }

    public bool TryReadFrame(Span<short> frame)
    {
        var frames = frame.Length / _outputChannels;
        // All or nothing: on false nothing is consumed.
        if (frames == 0 || Available < frames) return false;
        for (var i = 0; i < frames; i++)
        {
            var left = _queue[_queueHead + i * 2];
            var right = _queue[_queueHead + i * 2 + 1];
            for (var ch = 0; ch < _outputChannels; ch++)
                frame[i * _outputChannels + ch] = ToShort(OutputValue(ch, left, right));
        }
        Consume(frames);
        return true;
    }

    public int Read(Span<float> output)
    {
        // Partial reads are allowed; the return value counts floats written, not frames.
        var frames = Math.Min(Available, output.Length / _outputChannels);
        for (var i = 0; i < frames; i++)
        {
            var left = _queue[_queueHead + i * 2];
            var right = _queue[_queueHead + i * 2 + 1];
            for (var ch = 0; ch < _outputChannels; ch++)
                output[i * _outputChannels + ch] = OutputValue(ch, left, right);
        }
        Consume(frames);
        return frames * _outputChannels;
    }

    /// <summary>
    /// Mono output averages left and right; output channels past the second get silence.
    /// </summary>
    float OutputValue(int channel, float left, float right) => _outputChannels == 1 ? (left + right) * 0.5f
        : channel == 0 ? left : channel == 1 ? right : 0f;

    /// <summary>New samples are computed by linear interpolation. Array.Copy removes the used history.</summary>
    void Resample()
    {
        // Upper bound on output frames for this pass, plus a margin of two, so the loop never
        // writes past the queue.
        var estimated = (int)((_sourceCount - _position) / _step) + 2;
        EnsureQueue(_queueLength + estimated * 2);
        // Interpolation needs frame index+1, so the last frame waits for the next write; with step
        // 0.5 and three frames, positions 0, 0.5, 1 and 1.5 are produced, frames 0 and 1 are
        // dropped and frame 2 becomes frame 0.
        while (_position + 1 < _sourceCount)
        {
            var index = (int)_position;
            var x = (float)(_position - index);
            var leftA = _source[index * 2]; var rightA = _source[index * 2 + 1];
            var leftB = _source[index * 2 + 2]; var rightB = _source[index * 2 + 3];
            var output = _queueHead + _queueLength;
            _queue[output] = leftA + (leftB - leftA) * x;
            _queue[output + 1] = rightA + (rightB - rightA) * x;
            _queueLength += 2;
            _position += _step;
        }
        var consumed = (int)_position;
        if (consumed == 0) return;
        // Downsampling can overshoot all frames: five frames with step 2 stop at position 5.5, so
        // everything is discarded and position becomes 0.5.
        if (consumed >= _sourceCount) { _position -= _sourceCount; _sourceCount = 0; return; }
        Array.Copy(_source, consumed * 2, _source, 0, (_sourceCount - consumed) * 2);
        _sourceCount -= consumed;
        _position -= consumed;
    }

    void AppendSource(float left, float right)
    {
        if (!_started) { _started = true; _source[0] = left; _source[1] = right; _sourceCount = 1; return; }
        if (_source.Length < (_sourceCount + 1) * 2)
            Array.Resize(ref _source, _source.Length * 2);
        _source[_sourceCount * 2] = left;
        _source[_sourceCount * 2 + 1] = right;
        _sourceCount++;
    }

    void EnsureQueue(int totalValues)
    {
        if (_queueHead + totalValues + 2 <= _queue.Length) return;
        // Live data is first moved to the start, and the array grows only if that still leaves too
        // little room.
        if (_queueHead > 0) { Array.Copy(_queue, _queueHead, _queue, 0, _queueLength); _queueHead = 0; }
        if (totalValues + 2 > _queue.Length) Array.Resize(ref _queue, Math.Max(_queue.Length * 2, totalValues + 2));
    }

    /// <summary>
    /// An empty queue restarts at index 0 so later writes rarely need compaction.
    /// </summary>
    void Consume(int frames) { _queueHead += frames * 2; _queueLength -= frames * 2; if (_queueLength == 0) _queueHead = 0; }
    static float Clip(float v) => v > 1 ? 1 : v < -1 ? -1 : v;
    /// <summary>
    /// Clipped first, then scaled by 32767, so -1 gives -32767 rather than -32768.
    /// </summary>
    static short ToShort(float v) => (short)Math.Round(Clip(v) * short.MaxValue);
}
