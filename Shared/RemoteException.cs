namespace Shared;

/// <summary>A failure reported by the other side (relay or host), with the reason key it sent if any.</summary>
public sealed class RemoteException(string message, string? key) : Exception(message)
{
    /// <summary>The sender's reason key (e.g. "reason.notConnected"); null from older relays.</summary>
    public string? Key { get; } = key;

    /// <summary>The exception for a <c>failed</c> reply, in this side's language when the key is known.</summary>
    public static RemoteException From(FailedMessage failed) =>
        new(L.Localize(failed.Error, failed.ErrorKey, failed.ErrorArgs), failed.ErrorKey);
}

/// <summary>Texts older relays send without a key, matched verbatim.</summary>
public static class RelayTexts
{
    /// <summary>An older relay's "not connected" reply; a fixed protocol text, so it is not localized.</summary>
    public static string LegacyNotConnected(string target) => $"Peer {target} is not connected.";
}
