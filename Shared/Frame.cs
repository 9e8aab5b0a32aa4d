using System.Buffers.Binary;
using System.Text.Json;

namespace Shared;

/// <summary>What a frame carries (the first header byte). Binary layouts are little-endian.</summary>
public enum FrameType : byte
{
    /// <summary>JSON with a <c>kind</c>: relay traffic and session control, both directions.</summary>
    Control = 1,
    /// <summary>JSON replies of the host's file transfer, kept apart from control so the viewer can route them to the transfer window.</summary>
    Json = 2,
    /// <summary>Viewer → host: InputCodec bytes.</summary>
    Input = 3,
    /// <summary>Viewer → host: int32 count of pictures consumed.</summary>
    FrameAck = 4,
    /// <summary>Viewer → host: int32 upload request id + data.</summary>
    FileChunk = 5,
    /// <summary>Host → viewer: int32 download request id + data (≤ 64 KiB).</summary>
    HostFileChunk = 6,
    /// <summary>Both: tunnel id + data.</summary>
    Tunnel = 7,
    /// <summary>Host → viewer: CursorCodec bytes.</summary>
    Cursor = 8,
    /// <summary>Host → viewer: uint32 sequence, int64 capture ticks, Opus packet.</summary>
    Audio = 9,
    /// <summary>Host → viewer: int32 request id + PNG; the id alone means failure.</summary>
    ScreenshotResult = 10,
    /// <summary>Host → viewer: whole picture, int32 width, int32 height, int64 ticks, JPEG.</summary>
    Screen = 11,
    /// <summary>Host → viewer: TileCodec frame of changed tiles.</summary>
    Tiles = 12,
    /// <summary>Host → viewer: TileCodec frame of refined still tiles.</summary>
    Sharpen = 13,
    /// <summary>Host → viewer: VideoFrameCodec frame (H.264).</summary>
    VideoDelta = 14,
}

/// <summary>
/// Frames on a stream: one type byte, a uint32 little-endian payload length, the payload.
/// Writers sharing a stream must serialize their calls; each frame goes out in one write.
/// </summary>
public static class Frame
{
    public const int HeaderSize = 5;
    /// <summary>Largest payload accepted; above the 32 MiB screenshot with room to spare, far below what would exhaust memory.</summary>
    public const int MaxPayload = 48 * 1024 * 1024;

    public static async Task WriteAsync(Stream stream, FrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        if (payload.Length > MaxPayload)
            throw new InvalidDataException(L.T("shared.frame.tooLarge", ("size", payload.Length), ("max", MaxPayload)));
        var buffer = new byte[HeaderSize + payload.Length];
        buffer[0] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(1), (uint)payload.Length);
        payload.Span.CopyTo(buffer.AsSpan(HeaderSize));
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Writes a message record as a <see cref="FrameType.Control"/> frame.</summary>
    public static Task WriteJsonAsync<T>(Stream stream, T message, CancellationToken ct) =>
        WriteAsync(stream, FrameType.Control, Json.Serialize(message), ct);

    /// <summary>
    /// Reads one frame. A stream that ends inside a frame throws <see cref="EndOfStreamException"/>;
    /// a length above <see cref="MaxPayload"/> throws <see cref="InvalidDataException"/> before anything is allocated.
    /// </summary>
    public static async Task<(FrameType Type, byte[] Payload)> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1));
        if (length > MaxPayload)
            throw new InvalidDataException(L.T("shared.frame.tooLarge", ("size", length), ("max", MaxPayload)));
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return ((FrameType)header[0], payload);
    }

    /// <summary>The top-level <c>kind</c> of a JSON payload, or "" when there is none or the payload is not JSON.</summary>
    public static string PeekKind(byte[] payload)
    {
        try
        {
            var reader = new Utf8JsonReader(payload);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return "";
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var isKind = reader.ValueTextEquals("kind");
                if (!reader.Read()) return "";
                if (isKind) return reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : "";
                reader.Skip();
            }
        }
        catch (JsonException) { }
        return "";
    }
}
