namespace RemoteClient.Services;

/// <summary>
/// The host's send window for pictures the viewer has to confirm.
///
/// <para>No picture carries a number: both sides count every picture frame of the session,
/// starting at 1, and the viewer acknowledges the count it has
/// consumed. An acknowledgement is cumulative, so <c>Acknowledge(n)</c> frees every frame up to
/// n; a picture the viewer dropped undrawn therefore never holds its place.</para>
/// </summary>
public sealed class FrameWindow
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private int _sent;
    private int _acknowledged;
    // Completed (and replaced) whenever a place may have become free.
    private TaskCompletionSource _changed = NewSignal();

    public FrameWindow(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
    }

    /// <summary>
    /// Waits until fewer than the capacity are unacknowledged. Returns false when
    /// <paramref name="timeout"/> passes first; the caller then decides how to go on.
    /// </summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            Task signal;
            lock (_gate)
            {
                if (_sent - _acknowledged < _capacity) return true;
                signal = _changed.Task;
            }
            var left = deadline - Environment.TickCount64;
            if (left <= 0) return false;
            try { await signal.WaitAsync(TimeSpan.FromMilliseconds(left), ct).ConfigureAwait(false); }
            catch (TimeoutException) { return false; }
        }
    }

    /// <summary>Counts one more picture as sent and returns its number (1 for the first).</summary>
    public int Sent()
    {
        lock (_gate) return ++_sent;
    }

    /// <summary>Frees every picture up to and including <paramref name="frameId"/>. Numbers past
    /// the last one sent, or below an earlier acknowledgement, change nothing beyond that.</summary>
    public void Acknowledge(int frameId)
    {
        lock (_gate)
        {
            var upTo = Math.Min(frameId, _sent);
            if (upTo <= _acknowledged) return;
            _acknowledged = upTo;
            Signal();
        }
    }

    /// <summary>Treats every picture sent so far as acknowledged (after a timeout or when the
    /// viewer's features change). The count goes on, so later numbers still match the viewer's.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _acknowledged = _sent;
            Signal();
        }
    }

    private void Signal()
    {
        var done = _changed;
        _changed = NewSignal();
        done.TrySetResult();
    }

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
