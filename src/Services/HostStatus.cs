using Shared;

namespace RemoteClient.Services;

/// <summary>Live status line of the host side.</summary>
public sealed record HostStatus(string Phase, string Text);
