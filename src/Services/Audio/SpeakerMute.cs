using Shared;

namespace RemoteClient.Services.Audio;

/// <summary>
/// Mutes the host's default speakers while at least one session asks for it ("Mute host") and
/// restores them when the last such session releases them. Several hosts (one per group) share one
/// instance. Before muting it writes the endpoint id to a marker file, so speakers left muted by a
/// crash are unmuted by RestoreAfterCrash on the next start. Speakers the user had muted already
/// are left as they are, and are not unmuted afterwards.
/// </summary>
public sealed class SpeakerMute : IDisposable
{
    readonly IVolumeEndpoints _endpoints;
    readonly string _markerPath;
    readonly Action<string> _log;
    readonly bool _restoreOnDispose;
    readonly object _lock = new();
    readonly HashSet<object> _owners = new(ReferenceEqualityComparer.Instance);
    /// <summary>The endpoint held muted, and whether this instance muted it (and so must unmute it).</summary>
    string? _heldId;
    bool _mutedByUs;
    volatile bool _muted;
    bool _disposed;

    /// <param name="restoreOnDispose">Dispose unmutes what is still held and removes the marker;
    /// otherwise the marker stays for RestoreAfterCrash.</param>
    public SpeakerMute(IVolumeEndpoints endpoints, string markerPath, Action<string> log, bool restoreOnDispose)
    {
        _endpoints = endpoints;
        _markerPath = markerPath;
        _log = log;
        _restoreOnDispose = restoreOnDispose;
    }

    /// <summary>True while the speakers are held muted for a session; read by the audio loop.</summary>
    public bool IsMuted => _muted;

    /// <summary>
    /// Unmutes the endpoint named in a marker left by a run that ended while muting, then removes
    /// the marker. Failures are logged, never thrown: this runs at start-up.
    /// </summary>
    public static void RestoreAfterCrash(IVolumeEndpoints endpoints, string markerPath, Action<string> log)
    {
        string id;
        try
        {
            if (!File.Exists(markerPath)) return;
            id = File.ReadAllText(markerPath).Trim();
        }
        catch (Exception ex)
        {
            log(L.T("client.audio.muteFailed", ("error", ex.Message)));
            return;
        }
        try
        {
            if (id.Length > 0 && endpoints.GetMute(id))
            {
                endpoints.SetMute(id, false);
                log(L.T("client.audio.muteRestored"));
            }
        }
        catch (Exception ex)
        {
            // The endpoint may be gone; the marker is removed all the same, as nothing is left to undo.
            log(L.T("client.audio.muteFailed", ("error", ex.Message)));
        }
        DeleteMarker(markerPath, log);
    }

    /// <summary>Records what the session owner wants and mutes or restores the speakers to match.</summary>
    public void Set(object owner, bool mute)
    {
        lock (_lock)
        {
            if (_disposed) return;
            if (mute) _owners.Add(owner);
            else _owners.Remove(owner);
            Apply();
        }
    }

    /// <summary>The session ended: its wish no longer counts.</summary>
    public void Release(object owner) => Set(owner, false);

    void Apply()
    {
        if (_owners.Count > 0 && _heldId is null) Mute();
        else if (_owners.Count == 0 && _heldId is not null) Restore();
    }

    void Mute()
    {
        bool markerWritten = false;
        try
        {
            string? id = _endpoints.DefaultRenderId();
            if (id is null) return;
            bool mutedByUs = !_endpoints.GetMute(id);
            if (mutedByUs)
            {
                // The marker comes first: a crash right after SetMute must still find it.
                if (Path.GetDirectoryName(_markerPath) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
                File.WriteAllText(_markerPath, id);
                markerWritten = true;
                _endpoints.SetMute(id, true);
            }
            _heldId = id;
            _mutedByUs = mutedByUs;
            _muted = true;
        }
        catch (Exception ex)
        {
            // Not muted: the next Set tries again.
            _log(L.T("client.audio.muteFailed", ("error", ex.Message)));
            if (markerWritten) DeleteMarker(_markerPath, _log);
        }
    }

    void Restore()
    {
        string id = _heldId!;
        bool mutedByUs = _mutedByUs;
        _heldId = null;
        _mutedByUs = false;
        _muted = false;
        if (!mutedByUs) return;
        try
        {
            _endpoints.SetMute(id, false);
        }
        catch (Exception ex)
        {
            // Kept: the next start tries again from the marker.
            _log(L.T("client.audio.muteFailed", ("error", ex.Message)));
            return;
        }
        DeleteMarker(_markerPath, _log);
    }

    static void DeleteMarker(string path, Action<string> log)
    {
        try { File.Delete(path); }
        catch (Exception ex) { log(L.T("client.audio.muteFailed", ("error", ex.Message))); }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _owners.Clear();
            if (_restoreOnDispose && _heldId is not null) Restore();
            _muted = false;
        }
    }
}
