using System.Buffers.Binary;
using System.IO;

namespace RemoteClient.Services.Audio;

/// <summary>Encodes and decodes the format the current sender uses: UInt32 sequence + Int64 time + Opus.</summary>
public static class AudioCodec
{
    /// <summary>
    /// Sequence UInt32 at 0, capture ticks Int64 at 4, Opus data from byte 12, all little-endian.
    /// </summary>
    public const int HeaderSize = 4 + 8;

    /// <summary>Opus runs at 48 kHz stereo in 20 ms frames.</summary>
    public const int SampleRate = 48000, OutputChannels = 2, FrameSamples = 960;

    public static byte[] Encode(AudioPacket packet)
    {
        var output = new byte[HeaderSize + packet.Opus.Length];
        var span = output.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, packet.Sequence);
        BinaryPrimitives.WriteInt64LittleEndian(span[4..], packet.CaptureTicks);
        packet.Opus.CopyTo(span[HeaderSize..]);
        return output;
    }

    public static AudioPacket Decode(ReadOnlySpan<byte> payload)
    {
        // A payload with no Opus bytes after the header is rejected.
        if (payload.Length <= HeaderSize) throw new InvalidDataException(Shared.L.T("client.frame.audioShort"));
        return new AudioPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(payload),
            BinaryPrimitives.ReadInt64LittleEndian(payload[4..]),
            payload[HeaderSize..].ToArray());
    }
}
