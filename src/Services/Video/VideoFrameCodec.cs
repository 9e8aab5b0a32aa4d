/*
 * Serializes a VideoFrame as a 19-byte little-endian header, one 8-byte record per changed region,
 * then the H.264 packet. Decode reads the same layout back and rejects payloads whose length,
 * dimensions or regions are out of range.
 */
using System.Buffers.Binary;
using System.IO;
using Shared;

namespace RemoteClient.Services.Video;

/// <summary>
/// Binary format of a video frame: a header of numbers, a list of regions and the H.264 packet.
/// The picture stays <c>byte[]</c>.
/// </summary>
public static class VideoFrameCodec
{
    /// <summary>
    /// Width, height, ticks, a keyframe flag byte at offset 16 and a 16-bit region count at offset
    /// 17.
    /// </summary>
    const int HeaderSize = 4 + 4 + 8 + 1 + 2;
    const int RegionSize = 8;

    public static byte[] Encode(VideoFrame frame)
    {
        // With three regions the packet starts at 19 + 24 = 43.
        var headerSize = HeaderSize + frame.Regions.Count * RegionSize;
        var output = new byte[headerSize + frame.Packet.Length];
        var span = output.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, frame.Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], frame.Height);
        BinaryPrimitives.WriteInt64LittleEndian(span[8..], frame.Ticks);
        output[16] = frame.Keyframe ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(span[17..], (ushort)frame.Regions.Count);
        var offset = HeaderSize;
        foreach (var region in frame.Regions)
        {
            // Each region is written as X, Y, Width and Height, 16 bits each.
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)region.X);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 2)..], (ushort)region.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 4)..], (ushort)region.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 6)..], (ushort)region.Height);
            offset += RegionSize;
        }
        frame.Packet.CopyTo(output, offset);
        return output;
    }

    public static VideoFrame Decode(byte[] payload)
    {
        // Even with no regions the payload must outgrow the header, since an empty packet is not
        // accepted.
        if (payload.Length <= HeaderSize) throw new InvalidDataException(L.T("client.frame.videoShort"));
        var input = payload.AsSpan();
        var width = BinaryPrimitives.ReadInt32LittleEndian(input);
        var height = BinaryPrimitives.ReadInt32LittleEndian(input[4..]);
        if (width is < 1 or > 8192 || height is < 1 or > 8192) throw new InvalidDataException(L.T("client.frame.videoSize"));
        var regionCount = BinaryPrimitives.ReadUInt16LittleEndian(input[17..]);
        var packetOffset = HeaderSize + regionCount * RegionSize;
        // With two regions the packet starts at 35, so a 35-byte payload is rejected and a 36-byte
        // one carries a one-byte packet.
        if (packetOffset >= payload.Length) throw new InvalidDataException(L.T("client.frame.videoTruncated"));
        var regions = new List<TileRect>(regionCount);
        var offset = HeaderSize;
        for (var i = 0; i < regionCount; i++, offset += RegionSize)
        {
            var region = new TileRect(
                BinaryPrimitives.ReadUInt16LittleEndian(input[offset..]),
                BinaryPrimitives.ReadUInt16LittleEndian(input[(offset + 2)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(input[(offset + 4)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(input[(offset + 6)..]));
            // Regions must be non-empty and lie inside the frame: in a 100-pixel-wide frame, X 90
            // with Width 20 reaches 110 and is rejected.
            if (region.Width < 1 || region.Height < 1 || region.X + region.Width > width || region.Y + region.Height > height)
                throw new InvalidDataException(L.T("client.frame.videoArea"));
            regions.Add(region);
        }
        // Only the lowest bit of the flag byte counts; the range slice copies the packet bytes
        // into a new array.
        return new VideoFrame(width, height, BinaryPrimitives.ReadInt64LittleEndian(input[8..]),
            (payload[16] & 1) != 0, payload[packetOffset..], regions);
    }
}
