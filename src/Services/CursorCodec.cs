using System.Buffers.Binary;
using Shared;

namespace RemoteClient.Services;

/// <summary>
/// Wire format of FrameType.Cursor payloads (host → viewer), little-endian.
///
/// Header (21 bytes)
///   uint8  flags    bit 0 visible, bit 1 a shape follows
///   int32  shape id, x, y, region width, region height
///
/// Shape (8 bytes, then width * height * 4 bytes of BGRA, straight alpha, rows top-down)
///   uint16 width, height, hotspot x, hotspot y
/// </summary>
public static class CursorCodec
{
    /// <summary>Windows draws no cursor larger than 256 × 256, the .cur limit too.</summary>
    public const int MaxSize = 256;

    private const int HeaderSize = 21;
    private const int ShapeHeaderSize = 8;
    private const byte VisibleFlag = 1;
    private const byte ShapeFlag = 2;

    public static byte[] Encode(CursorUpdate update)
    {
        var shape = update.Shape;
        var payload = new byte[HeaderSize + (shape == null ? 0 : ShapeHeaderSize + shape.Pixels.Length)];
        var span = payload.AsSpan();
        span[0] = (byte)((update.Visible ? VisibleFlag : 0) | (shape != null ? ShapeFlag : 0));
        BinaryPrimitives.WriteInt32LittleEndian(span[1..], update.ShapeId);
        BinaryPrimitives.WriteInt32LittleEndian(span[5..], update.X);
        BinaryPrimitives.WriteInt32LittleEndian(span[9..], update.Y);
        BinaryPrimitives.WriteInt32LittleEndian(span[13..], update.RegionWidth);
        BinaryPrimitives.WriteInt32LittleEndian(span[17..], update.RegionHeight);
        if (shape != null)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[21..], (ushort)shape.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(span[23..], (ushort)shape.Height);
            BinaryPrimitives.WriteUInt16LittleEndian(span[25..], (ushort)shape.HotspotX);
            BinaryPrimitives.WriteUInt16LittleEndian(span[27..], (ushort)shape.HotspotY);
            shape.Pixels.CopyTo(span[(HeaderSize + ShapeHeaderSize)..]);
        }
        return payload;
    }

    /// <summary>
    /// Reads one payload. A short payload, a shape outside 1..256 pixels, a hotspot outside the
    /// shape or a pixel block of the wrong length is a protocol error.
    /// </summary>
    public static CursorUpdate Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < HeaderSize) throw Bad();
        var flags = payload[0];
        var update = new CursorUpdate(
            (flags & VisibleFlag) != 0,
            BinaryPrimitives.ReadInt32LittleEndian(payload[1..]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[5..]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[9..]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[13..]),
            BinaryPrimitives.ReadInt32LittleEndian(payload[17..]));
        if ((flags & ShapeFlag) == 0)
            return payload.Length == HeaderSize ? update : throw Bad();

        var shape = payload[HeaderSize..];
        if (shape.Length < ShapeHeaderSize) throw Bad();
        int width = BinaryPrimitives.ReadUInt16LittleEndian(shape);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(shape[2..]);
        int hotX = BinaryPrimitives.ReadUInt16LittleEndian(shape[4..]);
        int hotY = BinaryPrimitives.ReadUInt16LittleEndian(shape[6..]);
        if (width is < 1 or > MaxSize || height is < 1 or > MaxSize || hotX >= width || hotY >= height
            || shape.Length - ShapeHeaderSize != width * height * 4)
            throw Bad();
        return update with { Shape = new CursorShape(width, height, hotX, hotY, shape[ShapeHeaderSize..].ToArray()) };
    }

    /// <summary>
    /// A 64-bit FNV-1a hash of size, hotspot and pixels. Equal shapes give equal values, so a
    /// cursor handle that comes back with a known picture reuses its shape id.
    /// </summary>
    public static long Fingerprint(CursorShape shape)
    {
        const ulong Prime = 1099511628211;
        var hash = 14695981039346656037;
        Span<byte> header = stackalloc byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(header, shape.Width);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], shape.Height);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], shape.HotspotX);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], shape.HotspotY);
        foreach (var b in header) hash = (hash ^ b) * Prime;
        foreach (var b in shape.Pixels) hash = (hash ^ b) * Prime;
        return unchecked((long)hash);
    }

    static InvalidDataException Bad() => new(L.T("client.frame.cursorInvalid"));
}
