using Shared;

namespace RemoteClient.Services;

/// <summary>The outcome of the host admission dialog for one incoming client.</summary>
public sealed record SessionApproval(bool Accepted, bool AllowFiles, LocalizedText? Reason = null);
