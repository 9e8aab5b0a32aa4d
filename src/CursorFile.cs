using System.Buffers.Binary;
using RemoteClient.Services;

namespace RemoteClient;

/// <summary>
/// Writes a received cursor shape as a Windows .cur file, so WPF can make a real cursor of it.
///
///   ICONDIR (6)          reserved 0, type 2 (cursor), one image
///   ICONDIRENTRY (16)    width, height (0 = 256), hotspot x, y, image size, image offset 22
///   BITMAPINFOHEADER (40), then the 32-bit colour rows and the 1-bit AND mask, both bottom-up
/// </summary>
public static class CursorFile
{
    private const int DirectorySize = 6 + 16;
    private const int InfoHeaderSize = 40;

    public static byte[] Build(CursorShape shape)
    {
        int width = shape.Width, height = shape.Height;
        if (width is < 1 or > CursorCodec.MaxSize || height is < 1 or > CursorCodec.MaxSize
            || shape.Pixels.Length != width * height * 4)
            throw new ArgumentException(Shared.L.T("client.frame.cursorInvalid"), nameof(shape));

        var colorSize = width * height * 4;
        // Mask rows are padded to whole 32-bit words.
        var maskStride = (width + 31) / 32 * 4;
        var maskSize = maskStride * height;
        var imageSize = InfoHeaderSize + colorSize + maskSize;
        var file = new byte[DirectorySize + imageSize];
        var span = file.AsSpan();

        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], 1);
        span[6] = (byte)(width == 256 ? 0 : width);
        span[7] = (byte)(height == 256 ? 0 : height);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], (ushort)shape.HotspotX);
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], (ushort)shape.HotspotY);
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], imageSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], DirectorySize);

        var info = span[DirectorySize..];
        BinaryPrimitives.WriteInt32LittleEndian(info, InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(info[4..], width);
        // An icon's height counts the colour image and the mask together.
        BinaryPrimitives.WriteInt32LittleEndian(info[8..], height * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(info[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(info[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(info[20..], colorSize + maskSize);

        var color = info[InfoHeaderSize..];
        var mask = color[colorSize..];
        for (var y = 0; y < height; y++)
        {
            // Shapes are top-down, bitmap rows bottom-up.
            var row = height - 1 - y;
            shape.Pixels.AsSpan(y * width * 4, width * 4).CopyTo(color[(row * width * 4)..]);
            for (var x = 0; x < width; x++)
            {
                // Fully transparent pixels also get their mask bit, for drawing that ignores alpha.
                if (shape.Pixels[(y * width + x) * 4 + 3] == 0)
                    mask[row * maskStride + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        }
        return file;
    }
}
