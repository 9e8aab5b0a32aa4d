using Shared;

namespace RemoteClient;

/// <summary>Picks the host display mode that best matches the viewer's picture area.</summary>
public static class ResolutionFit
{
    /// <summary>
    /// The largest mode that fits inside <paramref name="width"/> × <paramref name="height"/>
    /// device pixels, so the picture shows whole at 1:1; of equal areas the one whose shape is
    /// closer to the area's. When none fits, the smallest mode, which is the nearest. Null for an
    /// empty list or an empty area.
    /// </summary>
    public static DisplayMode? Choose(IReadOnlyList<DisplayMode> supported, int width, int height)
    {
        if (width <= 0 || height <= 0) return null;
        var usable = supported.Where(m => m.Width > 0 && m.Height > 0).ToList();
        if (usable.Count == 0) return null;

        var aspect = Math.Log((double)width / height);
        double AspectError(DisplayMode m) => Math.Abs(Math.Log((double)m.Width / m.Height) - aspect);

        var fitting = usable.Where(m => m.Width <= width && m.Height <= height).ToList();
        if (fitting.Count > 0)
            return fitting.OrderByDescending(m => (long)m.Width * m.Height).ThenBy(AspectError).First();
        return usable.OrderBy(m => (long)m.Width * m.Height).ThenBy(AspectError).First();
    }
}
