namespace RemoteClient.Services;

/// <summary>How a host's key compares with the one pinned for it.</summary>
public enum KnownHostResult
{
    /// <summary>Nothing was pinned; the key is pinned now.</summary>
    New,
    /// <summary>The pin held the host's certificate thumbprint (an older pin form); the key replaces it.</summary>
    Upgraded,
    /// <summary>The pinned key is the host's key.</summary>
    Match,
    /// <summary>Another key is pinned: ask before accepting this one.</summary>
    Changed,
}

/// <summary>Host-key pinning (trust on first use), keyed by the normalized device id.</summary>
public static class KnownHostCheck
{
    /// <summary>
    /// Compares the host's key fingerprint with the pin for <paramref name="target"/>. New and
    /// Upgraded write the key into <paramref name="knownHosts"/>; the caller saves. Changed leaves the
    /// pin alone.
    /// </summary>
    public static KnownHostResult Check(IDictionary<string, string> knownHosts, string target, string keyFingerprint,
        string thumbprint, string? legacyThumbprint)
    {
        if (!knownHosts.TryGetValue(target, out var pinned) || string.IsNullOrWhiteSpace(pinned))
        {
            knownHosts[target] = keyFingerprint;
            return KnownHostResult.New;
        }
        if (string.Equals(pinned, keyFingerprint, StringComparison.OrdinalIgnoreCase)) return KnownHostResult.Match;
        // A thumbprint pin names the certificate the host showed before; the same certificate (or
        // the legacy one the host's key was adopted from) proves the same host, so pin its key instead.
        if (string.Equals(pinned, thumbprint, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrEmpty(legacyThumbprint) && string.Equals(pinned, legacyThumbprint, StringComparison.OrdinalIgnoreCase)))
        {
            knownHosts[target] = keyFingerprint;
            return KnownHostResult.Upgraded;
        }
        return KnownHostResult.Changed;
    }
}
