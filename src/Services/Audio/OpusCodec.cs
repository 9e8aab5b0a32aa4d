using Concentus;
using Concentus.Enums;

namespace RemoteClient.Services.Audio;

/// <summary>
/// Opus encoder for the host's sound: 48 kHz stereo, one 20 ms frame (960 samples per channel)
/// per packet. One instance is used from one thread at a time.
/// </summary>
public sealed class AudioEncoder : IDisposable
{
    /// <summary>Music and system sounds, not speech only: full band at a moderate rate.</summary>
    const int Bitrate = 96_000;
    /// <summary>The Opus limit for one frame in one packet.</summary>
    const int MaxPacketBytes = 1275;
    readonly IOpusEncoder _encoder;
    readonly byte[] _packet = new byte[MaxPacketBytes];

    public AudioEncoder()
    {
        _encoder = OpusCodecFactory.CreateEncoder(AudioCodec.SampleRate, AudioCodec.OutputChannels,
            OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = Bitrate;
    }

    /// <summary>Encodes one interleaved stereo frame of exactly FrameSamples per channel.</summary>
    public byte[] Encode(short[] frame)
    {
        if (frame.Length != AudioCodec.FrameSamples * AudioCodec.OutputChannels)
            throw new ArgumentException(null, nameof(frame));
        int length = _encoder.Encode(frame, AudioCodec.FrameSamples, _packet, _packet.Length);
        return _packet.AsSpan(0, length).ToArray();
    }

    public void Dispose() => (_encoder as IDisposable)?.Dispose();
}

/// <summary>
/// Opus decoder for the viewer: decodes to 48 kHz interleaved stereo and conceals lost frames.
/// Used only from the playback thread.
/// </summary>
public sealed class AudioDecoder : IDisposable
{
    readonly IOpusDecoder _decoder =
        OpusCodecFactory.CreateDecoder(AudioCodec.SampleRate, AudioCodec.OutputChannels);

    /// <summary>Decodes one packet into output; returns samples per channel.</summary>
    public int Decode(byte[] opus, Span<short> output) =>
        _decoder.Decode(opus, output, output.Length / AudioCodec.OutputChannels, false);

    /// <summary>
    /// Makes up one frame in place of a lost packet from the decoder's state; returns samples per
    /// channel. Opus needs the exact missing duration here, one 20 ms frame.
    /// </summary>
    public int Conceal(Span<short> output) =>
        _decoder.Decode(ReadOnlySpan<byte>.Empty, output, AudioCodec.FrameSamples, false);

    public void Dispose() => (_decoder as IDisposable)?.Dispose();
}
