/*
 * Mirrors clipboard text between this machine and a remote peer on one background STA thread.
 * Apply queues remote text, which the thread writes to the clipboard while enabled. Between items
 * it polls the clipboard sequence number every 300 ms and reports new local text through the
 * callback. After writing remote text it records that text and the new sequence number, so its own
 * write is not reported back.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;

namespace RemoteClient.Services;

/// <summary>Keeps local clipboard text in step with the remote side on a dedicated STA thread.</summary>
public sealed class ClipboardSync : IDisposable
{
    /// <summary>
    /// Limit in characters, 1,048,576; longer text is dropped in both directions.
    /// </summary>
    public const int MaxText = 1024 * 1024;
    readonly Action<string> _changed;
    readonly Thread _thread;
    readonly BlockingCollection<string> _incoming = new();
    volatile bool _enabled;
    volatile bool _resync;
    uint _sequence;
    string? _last;

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();

    public ClipboardSync(Action<string> changed)
    {
        _changed = changed;
        _thread = new Thread(Run) { IsBackground = true, Name = "ZENMEVEL clipboard" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public bool Enabled
    {
        get => _enabled;
        // Switching from off to on requests a resync, so the next poll reads the clipboard even if
        // the sequence number is unchanged and reports it even if it equals the last text.
        set { if (value && !_enabled) _resync = true; _enabled = value; }
    }

    public void Apply(string text)
    {
        // Text over the limit is dropped silently, as is text arriving after Dispose has completed
        // the queue.
        if (text.Length <= MaxText && !_incoming.IsAddingCompleted) _incoming.Add(text);
    }

    /// <summary>
    /// Any unexpected exception ends the loop and clears _enabled, leaving the thread stopped for
    /// the rest of the object's life.
    /// </summary>
    void Run()
    {
        try
        {
            // The loop ends once the queue is completed and empty; Dispose clears _enabled first,
            // so items still queued are dequeued without being written.
            while (!_incoming.IsCompleted)
            {
                if (_incoming.TryTake(out var text, 300))
                {
                    // Items taken while disabled are discarded, not held for later.
                    if (_enabled && TrySet(text)) { _last = text; _sequence = GetClipboardSequenceNumber(); }
                    continue;
                }
                if (!_enabled) continue;
                var current = GetClipboardSequenceNumber();
                if (_resync) { _resync = false; _last = null; }
                else if (current == _sequence) continue;
                _sequence = current;
                var local = TryGet();
                if (!string.IsNullOrEmpty(local) && local.Length <= MaxText && local != _last)
                {
                    _last = local;
                    try { _changed(local); } catch { }
                }
            }
        }
        catch (InvalidOperationException) when (_incoming.IsAddingCompleted)
        {
            // Normal shutdown race with a pending background clipboard add.
        }
        catch { _enabled = false; }
    }

    /// <summary>
    /// Makes up to five attempts 30 ms apart while the clipboard is busy; the other listed
    /// exceptions return null at once, as does running out of attempts.
    /// </summary>
    static string? TryGet()
    {
        // Windows clipboard locks are owned by another process and can be transient.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (COMException) { Thread.Sleep(30); }
            catch (ExternalException) { Thread.Sleep(30); }
            catch (Exception ex) when (ex is InvalidOperationException or OutOfMemoryException or System.Threading.ThreadStateException) { return null; }
        }
        return null;
    }

    static bool TrySet(string text)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Passing true asks for the text to stay on the clipboard after this process exits.
            try { Clipboard.SetDataObject(text, true); return true; }
            catch (COMException) { Thread.Sleep(30); }
            catch (ExternalException) { Thread.Sleep(30); }
            catch (Exception ex) when (ex is InvalidOperationException or OutOfMemoryException or System.Threading.ThreadStateException) { return false; }
        }
        return false;
    }

    /// <summary>
    /// Join waits at most one second, so Dispose can return while a clipboard retry is still
    /// running.
    /// </summary>
    public void Dispose()
    {
        _enabled = false;
        _incoming.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(1));
    }
}
