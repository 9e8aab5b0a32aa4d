using System.Buffers.Binary;

namespace RemoteClient.Services;

/// <summary>
/// Wire format for a tile frame.
///
/// Frame header (20 bytes)
///   int32  width
///   int32  height
///   int64  capture ticks (UTC)
///   int32  tile count
///
/// Tile header (12 bytes, followed by the image bytes)
///   uint16 x, y, width, height
///   int32  image length
/// </summary>
public static class TileCodec
{
    private const int HeaderSize = 20;
    private const int TileHeaderSize = 12;

    public static byte[] Encode(TileFrame frame)
    {
        // Exact payload size. Two tiles of 1000 and 500 image bytes give 20 + 1012 + 512 = 1544.
        var size = HeaderSize + frame.Tiles.Sum(t => TileHeaderSize + t.Jpeg.Length);
        var payload = new byte[size];
        var span = payload.AsSpan();

        BinaryPrimitives.WriteInt32LittleEndian(span, frame.Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], frame.Height);
        BinaryPrimitives.WriteInt64LittleEndian(span[8..], frame.Ticks);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], frame.Tiles.Count);

        var offset = HeaderSize;
        foreach (var tile in frame.Tiles)
        {
            var r = tile.Rect;
            // Stored as uint16. Decode rejects any rectangle that reaches past the frame's width
            // or height.
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)r.X);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 2)..], (ushort)r.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 4)..], (ushort)r.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 6)..], (ushort)r.Height);
            BinaryPrimitives.WriteInt32LittleEndian(span[(offset + 8)..], tile.Jpeg.Length);
            tile.Jpeg.CopyTo(span[(offset + TileHeaderSize)..]);
            offset += TileHeaderSize + tile.Jpeg.Length;
        }
        return payload;
    }

    /// <summary>Parses a tile payload, bounds-checking every field.</summary>
    public static TileFrame Decode(byte[] payload)
    {
        if (payload.Length < HeaderSize)
            throw new InvalidDataException(Shared.L.T("client.frame.imageShort"));

        var span = payload.AsSpan();
        var width = BinaryPrimitives.ReadInt32LittleEndian(span);
        var height = BinaryPrimitives.ReadInt32LittleEndian(span[4..]);
        var ticks = BinaryPrimitives.ReadInt64LittleEndian(span[8..]);
        var count = BinaryPrimitives.ReadInt32LittleEndian(span[16..]);

        // Every tile needs at least a 12-byte header, so a count above payload length / 12 cannot
        // fit. Rejecting it here also bounds the list capacity below.
        if (width is < 1 or > 16384 || height is < 1 or > 16384 || count < 0 || count > payload.Length / TileHeaderSize)
            throw new InvalidDataException(Shared.L.T("client.frame.imageHeader"));

        var tiles = new List<ScreenTile>(count);
        var offset = HeaderSize;

        for (var i = 0; i < count; i++)
        {
            // Checked per tile, because the count alone doesn't prove the tile headers are
            // present.
            if (offset + TileHeaderSize > payload.Length)
                throw new InvalidDataException(Shared.L.T("client.frame.imageTruncated"));

            var rect = new TileRect(
                BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]),
                BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 2)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 4)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 6)..]));
            var jpegSize = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 8)..]);
            offset += TileHeaderSize;

            // Rejects negative or overrunning image lengths and rectangles that are empty or
            // extend past the frame, so every decoded tile lies within width by height.
            if (jpegSize < 0 || jpegSize > payload.Length - offset ||
                rect.Width < 1 || rect.Height < 1 || rect.X + rect.Width > width || rect.Y + rect.Height > height)
                throw new InvalidDataException(Shared.L.T("client.frame.imageTile"));

            // The range copies the bytes, so tiles don't share the payload buffer.
            tiles.Add(new ScreenTile(rect, payload[offset..(offset + jpegSize)]));
            offset += jpegSize;
        }
        return new TileFrame(width, height, ticks, tiles);
    }
}
