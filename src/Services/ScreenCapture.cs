using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;

namespace RemoteClient.Services;

/// <summary>
/// Screen pictures through GDI: a BitBlt of the region into a DIB section, the cursor drawn in
/// on request, then copied into a 32-bit <see cref="Bitmap"/>. Also the pointer's position and
/// shape for the separate cursor stream, and the JPEG, PNG and BGRA conversions of frames.
/// All coordinates are physical virtual-screen pixels.
/// </summary>
public static class ScreenCapture
{
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>
    /// One picture of <paramref name="region"/> as 32bppArgb (alpha 255). A region wider than
    /// <paramref name="maxWidth"/> is scaled down to that width, keeping its shape, with both
    /// sides rounded down to even numbers as video encoders want; 0 or less keeps the native size.
    /// </summary>
    public static Bitmap CaptureBitmap(ScreenRegion region, int maxWidth, bool includeCursor)
    {
        var native = CaptureNative(region, includeCursor);
        if (maxWidth <= 0 || region.Width <= maxWidth) return native;

        var width = Math.Max(2, maxWidth & ~1);
        var height = Math.Max(2, (int)((long)region.Height * maxWidth / region.Width) & ~1);
        try
        {
            var scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(scaled);
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Mirrored edges keep the filter from pulling a dark seam in from outside the image.
            using var attributes = new ImageAttributes();
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            graphics.DrawImage(native, new Rectangle(0, 0, width, height), 0, 0, native.Width, native.Height,
                GraphicsUnit.Pixel, attributes);
            return scaled;
        }
        finally { native.Dispose(); }
    }

    /// <summary>A picture as for <see cref="CaptureBitmap"/>, encoded as one JPEG, with its size.</summary>
    public static CapturedFrame CaptureJpeg(ScreenRegion region, int maxWidth, int quality, bool includeCursor)
    {
        using var bitmap = CaptureBitmap(region, maxWidth, includeCursor);
        return new CapturedFrame(EncodeJpeg(bitmap, quality), bitmap.Width, bitmap.Height);
    }

    /// <summary>The region at full resolution as a PNG, without an alpha channel.</summary>
    public static byte[] CapturePng(ScreenRegion region, bool includeCursor)
    {
        using var bitmap = CaptureNative(region, includeCursor);
        using var opaque = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format24bppRgb);
        using var stream = new MemoryStream();
        opaque.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>Copies <paramref name="frame"/> into <paramref name="bgra"/>, rows top-down, 4 bytes a pixel.</summary>
    public static void CopyPixels(Bitmap frame, byte[] bgra)
    {
        int width = frame.Width, height = frame.Height, row = width * 4;
        if (bgra.Length < row * height)
            throw new ArgumentException(Shared.L.T("client.capture.bufferSmall"), nameof(bgra));
        // Locking as 32bppArgb converts any other format on the way.
        var data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            if (data.Stride == row)
            {
                Marshal.Copy(data.Scan0, bgra, 0, row * height);
                return;
            }
            for (var y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * row, row);
        }
        finally { frame.UnlockBits(data); }
    }

    public static byte[] EncodeJpeg(Bitmap bitmap, int quality)
    {
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
        using var stream = new MemoryStream();
        bitmap.Save(stream, JpegCodec, parameters);
        return stream.ToArray();
    }

    /// <summary>
    /// The pointer's handle and hotspot position on the virtual desktop. False while it is hidden
    /// (a program hid it, or touch input suppresses it) or cannot be read.
    /// </summary>
    public static bool TryGetCursor(out nint handle, out int x, out int y)
    {
        using (PhysicalPixels.Enter())
        {
            var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (GetCursorInfo(ref info) && (info.flags & CURSOR_SHOWING) != 0 && info.hCursor != 0)
            {
                (handle, x, y) = (info.hCursor, info.ptScreenPos.X, info.ptScreenPos.Y);
                return true;
            }
        }
        (handle, x, y) = (0, 0, 0);
        return false;
    }

    /// <summary>
    /// The picture of a cursor as straight-alpha BGRA with its hotspot, or null when it cannot be
    /// read or is larger than <see cref="CursorCodec.MaxSize"/>.
    /// </summary>
    public static CursorShape? CaptureCursorShape(nint handle)
    {
        if (!GetIconInfo(handle, out var icon)) return null;
        try
        {
            byte[]? pixels;
            int width, height;
            if (icon.hbmColor != 0)
            {
                var color = ReadBits(icon.hbmColor, out width, out height);
                var mask = ReadBits(icon.hbmMask, out var maskWidth, out var maskHeight);
                if (color == null || mask == null || maskWidth != width || maskHeight < height) return null;
                pixels = ColorCursor(color, mask);
            }
            else
            {
                // A monochrome cursor keeps both masks in one bitmap: AND on top, XOR below.
                var masks = ReadBits(icon.hbmMask, out width, out var both);
                height = both / 2;
                if (masks == null || height == 0) return null;
                pixels = MonochromeCursor(masks, width * height * 4);
            }
            if (width is < 1 or > CursorCodec.MaxSize || height is < 1 or > CursorCodec.MaxSize) return null;
            return new CursorShape(width, height, Math.Min(icon.xHotspot, width - 1), Math.Min(icon.yHotspot, height - 1), pixels);
        }
        finally
        {
            // GetIconInfo hands out copies the caller must free.
            if (icon.hbmColor != 0) DeleteObject(icon.hbmColor);
            if (icon.hbmMask != 0) DeleteObject(icon.hbmMask);
        }
    }

    /// <summary>
    /// A colour cursor carries its own alpha; an old one without any uses the AND mask instead,
    /// where white means "screen shows through".
    /// </summary>
    private static byte[] ColorCursor(byte[] color, byte[] mask)
    {
        var hasAlpha = false;
        for (var i = 3; i < color.Length && !hasAlpha; i += 4) hasAlpha = color[i] != 0;
        if (hasAlpha) return color;
        for (var i = 0; i < color.Length; i += 4)
        {
            var transparent = mask[i] != 0;
            // A see-through pixel with colour would XOR the screen; shown opaque, it stays visible.
            var colored = color[i] != 0 || color[i + 1] != 0 || color[i + 2] != 0;
            color[i + 3] = transparent && !colored ? (byte)0 : (byte)255;
        }
        return color;
    }

    /// <summary>
    /// AND 0 / XOR 0 is black, AND 0 / XOR 1 white, AND 1 / XOR 0 transparent. AND 1 / XOR 1
    /// inverts the screen, which a picture cannot do; it becomes black, as on the light
    /// backgrounds text cursors usually sit on.
    /// </summary>
    private static byte[] MonochromeCursor(byte[] masks, int size)
    {
        var pixels = new byte[size];
        for (var i = 0; i < size; i += 4)
        {
            bool and = masks[i] != 0, xor = masks[size + i] != 0;
            if (and && !xor) continue;
            var value = !and && xor ? (byte)255 : (byte)0;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = value;
            pixels[i + 3] = 255;
        }
        return pixels;
    }

    /// <summary>A GDI bitmap's pixels as 32-bit top-down rows, or null when GDI refuses.</summary>
    private static unsafe byte[]? ReadBits(nint bitmap, out int width, out int height)
    {
        width = height = 0;
        if (GetObjectW(bitmap, Marshal.SizeOf<BITMAP>(), out var info) == 0) return null;
        (width, height) = (info.bmWidth, Math.Abs(info.bmHeight));
        if (width <= 0 || height <= 0) return null;

        var header = new BITMAPINFO();
        header.bmiHeader = Header(width, height);
        var bits = new byte[width * height * 4];
        var dc = CreateCompatibleDC(0);
        try
        {
            fixed (byte* target = bits)
                return GetDIBits(dc, bitmap, 0, (uint)height, (nint)target, ref header, DIB_RGB_COLORS) == height ? bits : null;
        }
        finally { DeleteDC(dc); }
    }

    /// <summary>The region at full size, every pixel opaque.</summary>
    private static unsafe Bitmap CaptureNative(ScreenRegion region, bool includeCursor)
    {
        int width = region.Width, height = region.Height;
        if (width <= 0 || height <= 0)
            throw new ArgumentException(Shared.L.T("client.capture.emptyRegion"), nameof(region));

        using var physical = PhysicalPixels.Enter();
        var screen = GetDC(0);
        if (screen == 0) throw new Win32Exception();
        var memory = CreateCompatibleDC(screen);
        nint section = 0, previous = 0;
        try
        {
            var header = new BITMAPINFO();
            header.bmiHeader = Header(width, height);
            section = CreateDIBSection(screen, ref header, DIB_RGB_COLORS, out var bits, 0, 0);
            if (memory == 0 || section == 0) throw new Win32Exception();
            previous = SelectObject(memory, section);
            // CAPTUREBLT also takes layered windows (tooltips, menus with shadows).
            if (!BitBlt(memory, 0, 0, width, height, screen, region.X, region.Y, SRCCOPY | CAPTUREBLT))
                throw new Win32Exception();
            if (includeCursor) DrawCursor(memory, region);
            GdiFlush();

            // GDI leaves the alpha byte undefined; a frame is opaque everywhere.
            var pixels = new Span<uint>((void*)bits, width * height);
            var opaque = new Vector<uint>(0xFF000000);
            var i = 0;
            for (; i <= pixels.Length - Vector<uint>.Count; i += Vector<uint>.Count)
                (new Vector<uint>(pixels[i..]) | opaque).CopyTo(pixels[i..]);
            for (; i < pixels.Length; i++) pixels[i] |= 0xFF000000;

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var y = 0; y < height; y++)
                    Buffer.MemoryCopy((byte*)bits + (long)y * width * 4, (byte*)data.Scan0 + (long)y * data.Stride,
                        data.Stride, width * 4L);
            }
            finally { bitmap.UnlockBits(data); }
            return bitmap;
        }
        finally
        {
            if (previous != 0) SelectObject(memory, previous);
            if (section != 0) DeleteObject(section);
            if (memory != 0) DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>Draws the pointer, if shown, where it sits inside <paramref name="region"/>.</summary>
    private static void DrawCursor(nint dc, ScreenRegion region)
    {
        if (!TryGetCursor(out var cursor, out var x, out var y) || !GetIconInfo(cursor, out var icon)) return;
        if (icon.hbmColor != 0) DeleteObject(icon.hbmColor);
        if (icon.hbmMask != 0) DeleteObject(icon.hbmMask);
        DrawIconEx(dc, x - region.X - icon.xHotspot, y - region.Y - icon.yHotspot, cursor, 0, 0, 0, 0, DI_NORMAL);
    }

    private static BITMAPINFOHEADER Header(int width, int height) => new()
    {
        biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
        biWidth = width,
        // Negative: rows top-down.
        biHeight = -height,
        biPlanes = 1,
        biBitCount = 32,
        biCompression = BI_RGB,
    };

    private const int SRCCOPY = 0x00CC0020;
    private const int CAPTUREBLT = 0x40000000;
    private const uint DIB_RGB_COLORS = 0;
    private const uint BI_RGB = 0;
    private const int CURSOR_SHOWING = 1;
    private const uint DI_NORMAL = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public POINT ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>Room for a full colour table, which GetDIBits may write for low-depth sources.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        public fixed uint bmiColors[256];
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorInfo(ref CURSORINFO info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFO info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int rop);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetObjectW(nint obj, int size, out BITMAP bitmap);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, nint bits, ref BITMAPINFO info, uint usage);
}
