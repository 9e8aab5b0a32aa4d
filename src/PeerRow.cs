/*
 * Immutable row data for one peer in the list, compared by value.
 */
namespace RemoteClient;

public sealed record PeerRow(string DisplayId, string Name, string AccessText, string StateText, string GroupName,
    string GroupId, bool RequiresPassword);
