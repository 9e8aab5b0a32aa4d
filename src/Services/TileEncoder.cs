using System.Drawing;
using System.Drawing.Imaging;

namespace RemoteClient.Services;

/// <summary>
/// Turns successive BGRA frames into tile payloads.
///
/// Changed tiles are sent as JPEG. Once the image has been still for a
/// while, the tiles changed since the last refinement are sent again at
/// higher quality, as PNG where that is not much larger than the JPEG.
/// </summary>
public sealed class TileEncoder
{
    public const int TileSize = 64;
    public const int RefineQuality = 95;

    /// <summary>
    /// Merged area at which one full-frame rectangle is sent instead. For 1920 by 1080 that is
    /// 1,244,160 pixels.
    /// </summary>
    private const double FullFrameCoverage = 0.6;
    /// <summary>
    /// Refinement splits rectangles into pieces of at most 256 by 256 pixels.
    /// </summary>
    private const int RefineChunk = 256;

    /// <summary>A PNG is used only when it is at most this many times the matching JPEG.</summary>
    private const double LosslessAllowance = 1.5;

    private byte[] _previous = Array.Empty<byte>();
    private byte[] _current = Array.Empty<byte>();
    private int _width, _height;
    private readonly StillRefiner _refiner = new();

    /// <summary>
    /// Encodes dirty tiles as JPEG. Returns null when nothing changed and no
    /// refinement is due, so the caller can skip the frame.
    /// </summary>
    public byte[]? Encode(Bitmap frame, int quality, bool keyframe)
    {
        var width = frame.Width;
        var height = frame.Height;

        // A new size makes diffing meaningless; send a full frame.
        var resized = width != _width || height != _height;

        // _current is reused while the frame size stays the same.
        var bytes = width * height * 4;
        if (_current.Length != bytes)
            _current = new byte[bytes];

        ScreenCapture.CopyPixels(frame, _current);

        bool[] dirty;
        // A keyframe, a resize or a missing previous frame marks every tile dirty and clears stale
        // pending flags. Changed then marks all tiles pending, so the whole frame is refined once
        // the screen is still.
        if (keyframe || resized || _previous.Length != bytes)
        {
            dirty = AllTiles(width, height);
            _refiner.Reset(dirty.Length);
        }
        else
        {
            dirty = TileDiff.FindDirty(_previous, _current, width, height, TileSize);
        }

        _width = width;
        _height = height;
        (_previous, _current) = (_current, _previous);

        // Refinement runs only on frames with no change, so frame already matches the last image
        // sent.
        if (Array.IndexOf(dirty, true) < 0)
        {
            var refine = _refiner.TakeDue();
            return refine == null
                ? null
                : TileCodec.Encode(new TileFrame(width, height, DateTime.UtcNow.Ticks, EncodeRefined(frame, refine)));
        }

        // Recorded before the full-frame substitution, so every dirty tile is still refined later.
        _refiner.Changed(dirty);
        var rects = TileDiff.Merge(dirty, width, height, TileSize);

        // When most of the frame changed, send it as a single rectangle.
        if (rects.Sum(r => (long)r.Width * r.Height) >= FullFrameCoverage * width * height)
            rects = [new TileRect(0, 0, width, height)];

        var tiles = new List<ScreenTile>(rects.Count);
        foreach (var rect in rects)
        {
            // The whole frame is encoded directly, without a clone.
            if (rect.X == 0 && rect.Y == 0 && rect.Width == width && rect.Height == height)
            {
                tiles.Add(new ScreenTile(rect, ScreenCapture.EncodeJpeg(frame, quality)));
                continue;
            }

            using var tile = frame.Clone(new Rectangle(rect.X, rect.Y, rect.Width, rect.Height), PixelFormat.Format32bppArgb);
            tiles.Add(new ScreenTile(rect, ScreenCapture.EncodeJpeg(tile, quality)));
        }

        return TileCodec.Encode(new TileFrame(width, height, DateTime.UtcNow.Ticks, tiles));
    }

    /// <summary>Every tile of a frame of the given size, in tile-grid order.</summary>
    public static bool[] AllTiles(int width, int height)
    {
        var tiles = new bool[((width + TileSize - 1) / TileSize) * ((height + TileSize - 1) / TileSize)];
        Array.Fill(tiles, true);
        return tiles;
    }

    /// <summary>Refinement tiles for every tile flagged in <paramref name="tiles"/>.</summary>
    public static List<ScreenTile> EncodeRefined(Bitmap frame, bool[] tiles)
    {
        var encoded = new List<ScreenTile>();
        foreach (var rect in TileDiff.Merge(tiles, frame.Width, frame.Height, TileSize))
        {
            for (var y = rect.Y; y < rect.Y + rect.Height; y += RefineChunk)
            for (var x = rect.X; x < rect.X + rect.Width; x += RefineChunk)
            {
                var chunk = new TileRect(x, y, Math.Min(RefineChunk, rect.X + rect.Width - x),
                                                Math.Min(RefineChunk, rect.Y + rect.Height - y));
                // Cloned as 24-bit RGB, so neither encoding carries an alpha channel.
                using var tile = frame.Clone(new Rectangle(chunk.X, chunk.Y, chunk.Width, chunk.Height),
                                             PixelFormat.Format24bppRgb);
                var jpeg = ScreenCapture.EncodeJpeg(tile, RefineQuality);
                var png = EncodePng(tile);
                // PNG is kept when at most 1.5 times the JPEG. A 30 KB JPEG allows a 45 KB PNG, so
                // Jpeg may hold PNG bytes.
                encoded.Add(new ScreenTile(chunk,
                    png.Length <= jpeg.Length * LosslessAllowance ? png : jpeg));
            }
        }
        return encoded;
    }

    private static byte[] EncodePng(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
