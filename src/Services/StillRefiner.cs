namespace RemoteClient.Services;

/// <summary>
/// Decides when tiles last sent as JPEG should be refined.
///
/// <para>Once no tile has changed for <see cref="Delay"/>, every tile that has
/// changed since the last refinement pass is due. Tiles that change again
/// before they are taken stay pending, and the next pass sends their
/// up-to-date pixels.</para>
/// </summary>
public sealed class StillRefiner
{
    /// <summary>How long the image must be unchanged before being refined.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(400);

    private bool[] _pending = Array.Empty<bool>();
    private long _lastChange;

    /// <summary>Forgets any pending tiles and sizes the tracker to the new frame.</summary>
    public void Reset(int tiles) => _pending = new bool[tiles];

    /// <summary>Records that the image has just changed.</summary>
    public void Changed(bool[] dirty)
    {
        // Each change restarts the still timer, so a pass comes Delay after the latest change.
        _lastChange = Environment.TickCount64;
        // Flags for a different grid size are dropped, not mapped.
        if (_pending.Length != dirty.Length)
            _pending = new bool[dirty.Length];

        for (var i = 0; i < dirty.Length; i++)
            if (dirty[i]) _pending[i] = true;
    }

    /// <summary>The tiles to refine now, or null until the image has been still for <see cref="Delay"/>.</summary>
    public bool[]? TakeDue()
    {
        // With nothing pending this returns null however long the screen has been still, so each
        // burst of changes yields at most one pass.
        if (Array.IndexOf(_pending, true) < 0 || Environment.TickCount64 - _lastChange < (long)Delay.TotalMilliseconds)
            return null;

        // Hands the array to the caller and starts a fresh one.
        var due = _pending;
        _pending = new bool[due.Length];
        return due;
    }
}
