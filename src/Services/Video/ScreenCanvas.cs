using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Shared;

namespace RemoteClient.Services.Video;

/// <summary>
/// The viewer's copy of the remote screen for the tile and video paths. The session thread
/// draws tiles and decoded video regions into a BGRA buffer; the UI thread copies what changed
/// into a <see cref="WriteableBitmap"/> in <see cref="Render"/>.
/// </summary>
public sealed class ScreenCanvas
{
    /// <summary>Turns one tile's image bytes (JPEG or PNG) into BGRA pixels.</summary>
    internal delegate (byte[] Bgra, int Width, int Height) TileDecoder(byte[] image);

    private readonly object _gate = new();
    private readonly TileDecoder _decode;
    private byte[] _pixels = [];
    private int _width, _height;
    // Union of the areas changed since the last render; empty when nothing is pending.
    private int _dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom;

    public ScreenCanvas() : this(DecodeImage) { }

    internal ScreenCanvas(TileDecoder decode) => _decode = decode;

    /// <summary>Draws every tile of a tile or refinement frame at its place. A new frame size
    /// starts a fresh (black) canvas of that size.</summary>
    public void ApplyTiles(TileFrame frame)
    {
        // Decoding happens outside the lock so rendering is not held up by it.
        var decoded = new List<(TileRect Rect, byte[] Bgra, int Width, int Height)>(frame.Tiles.Count);
        foreach (var tile in frame.Tiles)
        {
            var (bgra, w, h) = _decode(tile.Jpeg);
            decoded.Add((tile.Rect, bgra, w, h));
        }
        lock (_gate)
        {
            EnsureSize(frame.Width, frame.Height);
            foreach (var (rect, bgra, w, h) in decoded)
            {
                // A picture of another size than its rectangle is drawn as far as both reach.
                var width = Math.Min(w, rect.Width);
                var height = Math.Min(h, rect.Height);
                CopyRect(bgra, w, 0, 0, rect.X, rect.Y, width, height);
                MarkDirty(rect.X, rect.Y, width, height);
            }
        }
    }

    /// <summary>
    /// Copies the listed rectangles of a decoded video frame into the canvas. An empty list means
    /// the whole frame: the host sends no regions with a reset frame.
    /// </summary>
    public void ApplyRegions(byte[] bgra, int width, int height, IReadOnlyList<TileRect> regions)
    {
        if (bgra.Length < width * height * 4)
            throw new InvalidDataException(L.T("client.frame.videoSize"));
        lock (_gate)
        {
            EnsureSize(width, height);
            if (regions.Count == 0)
            {
                Buffer.BlockCopy(bgra, 0, _pixels, 0, width * height * 4);
                MarkDirty(0, 0, width, height);
                return;
            }
            foreach (var r in regions)
            {
                // Clipped to the frame, although the codec has already checked the bounds.
                var x = Math.Clamp(r.X, 0, width);
                var y = Math.Clamp(r.Y, 0, height);
                var w = Math.Min(r.Width, width - x);
                var h = Math.Min(r.Height, height - y);
                if (w <= 0 || h <= 0) continue;
                CopyRect(bgra, width, x, y, x, y, w, h);
                MarkDirty(x, y, w, h);
            }
        }
    }

    /// <summary>A copy of the current pixels (BGRA, width × height × 4) and their size.</summary>
    internal (byte[] Bgra, int Width, int Height) Snapshot()
    {
        lock (_gate) return ((byte[])_pixels.Clone(), _width, _height);
    }

    /// <summary>
    /// Copies what changed since the last call into <paramref name="bitmap"/>, on the UI thread.
    /// A missing bitmap or one of another size is replaced by a new instance
    /// (<paramref name="replaced"/> true). Returns false when there is nothing to draw.
    /// </summary>
    public bool Render(ref WriteableBitmap? bitmap, out bool replaced)
    {
        replaced = false;
        lock (_gate)
        {
            if (_width == 0 || _height == 0) return false;
            if (bitmap is null || bitmap.PixelWidth != _width || bitmap.PixelHeight != _height)
            {
                bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgr32, null);
                replaced = true;
                MarkDirty(0, 0, _width, _height);
            }
            if (_dirtyRight <= _dirtyLeft || _dirtyBottom <= _dirtyTop) return replaced;

            var rect = new Int32Rect(_dirtyLeft, _dirtyTop, _dirtyRight - _dirtyLeft, _dirtyBottom - _dirtyTop);
            var stride = _width * 4;
            // The source array is the whole canvas; the offset picks the rectangle's first pixel.
            bitmap.WritePixels(rect, _pixels, stride, rect.Y * stride + rect.X * 4);
            _dirtyLeft = _dirtyTop = _dirtyRight = _dirtyBottom = 0;
            return true;
        }
    }

    private void EnsureSize(int width, int height)
    {
        if (width == _width && height == _height && _pixels.Length == width * height * 4) return;
        _width = width;
        _height = height;
        _pixels = new byte[width * height * 4];
        MarkDirty(0, 0, width, height);
    }

    private void CopyRect(byte[] source, int sourceWidth, int sourceX, int sourceY, int x, int y, int width, int height)
    {
        var rowBytes = width * 4;
        for (var row = 0; row < height; row++)
        {
            Buffer.BlockCopy(source, ((sourceY + row) * sourceWidth + sourceX) * 4,
                _pixels, ((y + row) * _width + x) * 4, rowBytes);
        }
    }

    private void MarkDirty(int x, int y, int width, int height)
    {
        if (_dirtyRight <= _dirtyLeft || _dirtyBottom <= _dirtyTop)
        {
            (_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom) = (x, y, x + width, y + height);
            return;
        }
        _dirtyLeft = Math.Min(_dirtyLeft, x);
        _dirtyTop = Math.Min(_dirtyTop, y);
        _dirtyRight = Math.Max(_dirtyRight, x + width);
        _dirtyBottom = Math.Max(_dirtyBottom, y + height);
    }

    /// <summary>Decodes a tile with WPF. Refinement tiles may be PNG, all others are JPEG; the
    /// format is told by its signature.</summary>
    private static (byte[] Bgra, int Width, int Height) DecodeImage(byte[] image)
    {
        using var stream = new MemoryStream(image, writable: false);
        const BitmapCreateOptions Options = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.PreservePixelFormat;
        BitmapDecoder decoder;
        if (image.Length >= 8 && image[0] == 0x89 && image[1] == (byte)'P' && image[2] == (byte)'N' && image[3] == (byte)'G')
            decoder = new PngBitmapDecoder(stream, Options, BitmapCacheOption.OnLoad);
        else if (image.Length >= 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
            decoder = new JpegBitmapDecoder(stream, Options, BitmapCacheOption.OnLoad);
        else
            throw new InvalidDataException(L.T("client.frame.imageTile"));

        BitmapSource frame = decoder.Frames[0];
        if (frame.Format != PixelFormats.Bgra32 && frame.Format != PixelFormats.Bgr32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        var stride = frame.PixelWidth * 4;
        var pixels = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(pixels, stride, 0);
        return (pixels, frame.PixelWidth, frame.PixelHeight);
    }
}
