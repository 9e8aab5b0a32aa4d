namespace RemoteClient.Services;

/// <summary>
/// Dirty-tile detection: compares two BGRA frames tile by tile, row by row,
/// and merges the dirty tiles into rectangles.
/// </summary>
public static class TileDiff
{
    /// <summary>Dirty flag per tile, tiles ordered top-to-bottom, left-to-right.</summary>
    public static bool[] FindDirty(byte[] previous, byte[] current, int width, int height, int tileSize)
    {
        // Ceiling division, so a partial tile at the right or bottom edge still counts. Width 1920
        // with 64-pixel tiles gives 30 columns, and 1930 gives 31.
        var columns = (width + tileSize - 1) / tileSize;
        var rows = (height + tileSize - 1) / tileSize;
        var dirty = new bool[columns * rows];
        // Four bytes per BGRA pixel. Both buffers must hold at least width * height * 4 bytes, or
        // the slices below throw.
        var stride = width * 4;

        for (var tileY = 0; tileY < rows; tileY++)
        {
            var bandTop = tileY * tileSize;
            var bandEnd = Math.Min(height, bandTop + tileSize);

            for (var tileX = 0; tileX < columns; tileX++)
            {
                var offset = tileX * tileSize * 4;
                // Edge tiles compare only pixels that exist. At width 1930 the last column is 10
                // pixels wide, so 40 bytes.
                var rowBytes = Math.Min(width - tileX * tileSize, tileSize) * 4;

                for (var y = bandTop; y < bandEnd; y++)
                {
                    var rowStart = y * stride + offset;
                    // The first differing row marks the tile and skips the rest of its rows.
                    if (!previous.AsSpan(rowStart, rowBytes).SequenceEqual(current.AsSpan(rowStart, rowBytes))) { dirty[tileY * columns + tileX] = true; break; }
                }
            }
        }
        return dirty;
    }

    /// <summary>
    /// Merges dirty tiles into rectangles: each horizontal run is extended
    /// downward while the run directly below covers the same columns, so
    /// large areas collapse into single rectangles.
    /// </summary>
    public static List<TileRect> Merge(bool[] dirty, int width, int height, int tileSize)
    {
        var columns = (width + tileSize - 1) / tileSize;
        var rows = (height + tileSize - 1) / tileSize;
        var rects = new List<TileRect>();
        // Maps each run of the previous tile row, as (first column, end column exclusive), to the
        // index of its rectangle in rects.
        var above = new Dictionary<(int Start, int End), int>();

        for (var tileY = 0; tileY < rows; tileY++)
        {
            var below = new Dictionary<(int Start, int End), int>();

            for (var tileX = 0; tileX < columns;)
            {
                if (!dirty[tileY * columns + tileX]) { tileX++; continue; }

                var startX = tileX;
                while (tileX < columns && dirty[tileY * columns + tileX]) tileX++;

                var run = (startX, tileX);
                var top = tileY * tileSize;
                var bottom = Math.Min(height, top + tileSize);

                // A run extends a rectangle only when the row above has a run with exactly the
                // same columns. A wider or narrower run starts a new rectangle.
                if (above.TryGetValue(run, out var index))
                {
                    var rect = rects[index];
                    rects[index] = rect with { Height = bottom - rect.Y };
                }
                else
                {
                    var x = startX * tileSize;
                    // Clamped so rectangles in the last column stop at the frame edge.
                    var right = Math.Min(width, tileX * tileSize);
                    index = rects.Count;
                    rects.Add(new TileRect(x, top, right - x, bottom - top));
                }
                below[run] = index;
            }
            // Runs not continued in this row drop out, so a rectangle only grows through
            // consecutive rows.
            above = below;
        }
        return rects;
    }
}
