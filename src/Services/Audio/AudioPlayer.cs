/*
 * Plays received audio packets through a renderer that pulls samples on its own thread. Enqueue
 * feeds AvSync and the current jitter buffer, and the renderer's callback, Fill, decodes frames
 * through Tick and resamples them with AudioConverter to the device's rate and channel count. Each
 * change of Enabled swaps in a fresh jitter buffer and AvSync, flags the decoder for recreation,
 * and bumps a generation counter. OpenRenderer uses that counter to discard a renderer that
 * finishes opening after a later toggle or Dispose. _lock guards the enable and dispose state and
 * the handoff of the renderer.
 */
namespace RemoteClient.Services.Audio;

public sealed class AudioPlayer : IDisposable
{
    /// <summary>
    /// This is the floor passed to AvSync.AudioDelayMs, so the jitter target never drops below 60
    /// ms.
    /// </summary>
    const int MinimumDelayMs = 60;
    readonly Func<AudioRenderer?> _openRenderer;
    volatile JitterBuffer _jitter = new();
    volatile AvSync _sync = new();
    volatile bool _enabled;
    /// <summary>
    /// It starts true so that the first Tick creates the decoder and the first Fill builds a fresh
    /// converter.
    /// </summary>
    volatile bool _resetDecoder = true;
    bool _disposed;
    /// <summary>
    /// Incremented on every Enabled change and on Dispose, so an older OpenRenderer call can tell
    /// that its renderer is stale.
    /// </summary>
    int _generation;
    AudioRenderer? _renderer;
    AudioDecoder? _decoder;
    AudioConverter? _converter;
    int _converterRate, _converterChannels;
    readonly short[] _frame = new short[AudioCodec.FrameSamples * AudioCodec.OutputChannels];
    readonly object _lock = new();

    public AudioPlayer(Func<AudioRenderer?> openRenderer) => _openRenderer = openRenderer;
    public int BufferedMs => _jitter.BufferedMs;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            int generation;
            AudioRenderer? old;
            lock (_lock)
            {
                // Setting the current value is a no-op, so a repeated set does not restart
                // playback.
                if (_disposed || _enabled == value) return;
                _enabled = value;
                _jitter = new();
                _sync = new();
                _resetDecoder = true;
                generation = ++_generation;
                old = _renderer;
                _renderer = null;
            }
            // Disposal happens outside the lock because AudioRenderer.Dispose may block for up to
            // its join timeout.
            old?.Dispose();
            if (value)
                Task.Run(() => OpenRenderer(generation));
        }
    }

    void OpenRenderer(int generation)
    {
        AudioRenderer? renderer;
        // A factory that throws or returns null leaves playback silent until Enabled is turned off
        // and on again.
        try { renderer = _openRenderer(); }
        catch { renderer = null; }
        if (renderer is null) return;
        lock (_lock)
            if (generation == _generation && _enabled && !_disposed)
            {
                _renderer = renderer;
                renderer.Start(buffer => Fill(renderer, buffer));
                return;
            }
        renderer.Dispose();
    }

    public void Enqueue(AudioPacket p)
    {
        if (!_enabled) return;
        _sync.OnAudio(p.CaptureTicks, DateTime.UtcNow.Ticks);
        _jitter.Push(p);
    }

    public void OnVideoFrame(long hostTicks)
    {
        if (_enabled) _sync.OnVideo(hostTicks, DateTime.UtcNow.Ticks);
    }

    int Fill(AudioRenderer renderer, Span<float> buffer)
    {
        int rate = renderer.SampleRate, channels = renderer.Channels;
        // After a reset, the converter is rebuilt so that samples buffered from the previous
        // stream are dropped; Tick clears the flag afterwards.
        if (_resetDecoder) _converter = null;
        // The converter is also rebuilt when a reopened device reports a different rate or channel
        // count.
        if (_converter is null || rate != _converterRate || channels != _converterChannels)
        {
            _converter = new(AudioCodec.SampleRate, AudioCodec.OutputChannels, rate, channels);
            _converterRate = rate;
            _converterChannels = channels;
        }

        int produced = 0;
        while (true)
        {
            produced += _converter.Read(buffer[produced..]);
            // The method returns once less than one sample per channel of space is left; otherwise
            // it decodes one more frame and loops. The result counts floats, not frames.
            if (buffer.Length - produced < channels) return produced;
            Tick(_frame);
            _converter.Write(_frame);
        }
    }

    internal int Tick(Span<short> output)
    {
        var frame = output[..(AudioCodec.FrameSamples * AudioCodec.OutputChannels)];
        // The decoder is recreated here, on the thread that calls Tick, rather than in the Enabled
        // setter.
        if (_resetDecoder)
        {
            _resetDecoder = false;
            _decoder?.Dispose();
            _decoder = new();
        }

        // The volatile field is read once, so a concurrent toggle cannot split this frame between
        // two buffers.
        var jitter = _jitter;
        if (!_enabled)
        {
            frame.Clear();
            return 0;
        }
        // The target delay is re-derived for every frame from the latest audio/video offsets.
        jitter.TargetMs = _sync.AudioDelayMs(MinimumDelayMs);

        var item = jitter.Next();
        int samples;
        try
        {
            samples = item.Kind switch
            {
                JitterKind.Packet => _decoder!.Decode(item.Packet!.Opus, frame),
                JitterKind.Lost => _decoder!.Conceal(frame),
                _ => 0
            };
        }
        catch (Exception) { samples = 0; }
        // Decoder results are clamped, and the unused tail is zeroed. For example, a decode that
        // throws gives 0 samples, and the whole frame becomes silence.
        samples = Math.Clamp(samples, 0, AudioCodec.FrameSamples);
        frame[(samples * AudioCodec.OutputChannels)..].Clear();
        return samples;
    }

    public void Dispose()
    {
        AudioRenderer? r;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _enabled = false;
            // Bumping the generation makes any OpenRenderer still in flight dispose the renderer
            // it opened.
            _generation++;
            _jitter = new();
            r = _renderer;
            _renderer = null;
        }
        r?.Dispose();
        // The playback thread has stopped, so the decoder it used is released here.
        _decoder?.Dispose();
    }
}
