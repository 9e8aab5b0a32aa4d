namespace RemoteClient.Services;

/// <summary>
/// Keys that went down and have not come up yet, so they can be released when input stops
/// (the viewer on deactivate or close, the host when the session's input loop ends). Safe to
/// use from several threads.
/// </summary>
public sealed class PressedKeys
{
    // A list rather than a set: TakeAll hands the keys back newest first, so a held chord such
    // as Ctrl+Shift+X lets go of X before its modifiers.
    private readonly List<ushort> _keys = new();

    /// <summary>Host side: follows the key events of one input payload; other events are ignored.</summary>
    public void Observe(byte[] inputPayload)
    {
        var input = InputCodec.Decode(inputPayload);
        if (input.Kind != InputKind.Key) return;
        if (input.Down) Press(input.Key);
        else Release(input.Key);
    }

    public void Press(ushort virtualKey)
    {
        lock (_keys)
        {
            // Auto-repeat sends the same key down again; it stays one entry.
            if (!_keys.Contains(virtualKey)) _keys.Add(virtualKey);
        }
    }

    public void Release(ushort virtualKey)
    {
        lock (_keys) _keys.Remove(virtualKey);
    }

    /// <summary>Every held key, newest first, and forgets them, so each is released once.</summary>
    public ushort[] TakeAll()
    {
        lock (_keys)
        {
            var keys = _keys.ToArray();
            _keys.Clear();
            Array.Reverse(keys);
            return keys;
        }
    }
}
