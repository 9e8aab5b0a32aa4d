using Shared;

namespace RemoteClient.Services;

/// <summary>What a renewal check did.</summary>
public enum RenewalOutcome
{
    /// <summary>Nothing due, or waiting (in session, or after a failed attempt).</summary>
    None,
    /// <summary>The group has a new device certificate; no host ran on the old one.</summary>
    Renewed,
    /// <summary>The group has a new device certificate and its host was restarted on it.</summary>
    Restarted,
    /// <summary>A renewal was due but did not succeed; it is tried again later.</summary>
    Failed,
}

/// <summary>A running host whose certificate may be renewed under it.</summary>
public interface IRenewableHost
{
    /// <summary>Connects the relay refused in a row (TLS authentication failures).</summary>
    int RejectedConnects { get; }
    /// <summary>Whether a viewer is connected: a restart would end the session.</summary>
    bool InSession { get; }
}

/// <summary>
/// Keeps each group's device certificate fresh: a certificate inside the renewal margin is renewed
/// through the device certificate, one the relay keeps refusing is forgotten and registered anew
/// with the group certificate. A host running on the old certificate is restarted on the new one.
/// Replaced identities stay alive until their group is untracked or this is disposed, because a
/// host or connection may still hold them.
/// </summary>
public sealed class DeviceCertificateRenewal : IDisposable
{
    /// <summary>The relay refused this many connects in a row: the certificate is no longer accepted.</summary>
    const int RefusedConnects = 3;
    /// <summary>A failed or fruitless renewal is tried again after this long, like a failed registration.</summary>
    static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    readonly Func<GroupMember, bool, CancellationToken, Task<GroupMember>> _renew;
    readonly Action<string> _log;
    readonly TimeProvider _time;
    readonly TimeSpan _renewBefore;
    readonly CancellationTokenSource _cts = new();
    readonly Dictionary<string, Tracked> _tracked = new(StringComparer.Ordinal);

    sealed class Tracked(GroupMember member, IRenewableHost? host)
    {
        public GroupMember Member = member;
        public IRenewableHost? Host = host;
        public DateTimeOffset NextAttempt;
        public readonly List<ClientIdentity> Retired = [];
    }

    /// <param name="renew">Asks for a better certificate (member, forget the cached one); null when nothing better came.</param>
    /// <param name="time">The clock; null for the system clock.</param>
    /// <param name="renewBefore">The renewal margin; null for the enrollment's.</param>
    public DeviceCertificateRenewal(Func<GroupMember, bool, CancellationToken, Task<GroupMember>> renew, Action<string> log,
        TimeProvider? time, TimeSpan? renewBefore)
    {
        _renew = renew;
        _log = log;
        _time = time ?? TimeProvider.System;
        _renewBefore = renewBefore ?? DeviceEnrollment.RenewBefore;
    }

    /// <summary>A snapshot of the tracked groups.</summary>
    public IReadOnlyList<string> GroupIds
    {
        get { lock (_tracked) return [.. _tracked.Keys]; }
    }

    public bool IsTracked(string groupId)
    {
        lock (_tracked) return _tracked.ContainsKey(groupId);
    }

    /// <summary>Tracks a group's member, with the host running on it if any; tracking again replaces both.</summary>
    public void Track(GroupMember member, IRenewableHost? host)
    {
        lock (_tracked)
        {
            if (_tracked.TryGetValue(member.GroupId, out var tracked))
            {
                tracked.Member = member;
                tracked.Host = host;
            }
            else _tracked[member.GroupId] = new Tracked(member, host);
        }
    }

    /// <summary>Stops tracking a group. Returns its replaced identities, to be disposed once its host has stopped.</summary>
    public IDisposable? Untrack(string groupId)
    {
        lock (_tracked)
        {
            if (!_tracked.Remove(groupId, out var tracked) || tracked.Retired.Count == 0) return null;
            return new RetiredIdentities([.. tracked.Retired]);
        }
    }

    /// <summary>
    /// Renews the group's device certificate when due and hands the renewed member to
    /// <paramref name="restart"/>, which returns the host now running on it.
    /// </summary>
    public async Task<RenewalOutcome> CheckAsync(string groupId, Func<GroupMember, Task<IRenewableHost?>>? restart)
    {
        GroupMember member;
        IRenewableHost? host;
        Tracked? tracked;
        lock (_tracked)
        {
            if (!_tracked.TryGetValue(groupId, out tracked)) return RenewalOutcome.None;
            member = tracked.Member;
            host = tracked.Host;
        }
        var info = member.Identity.Info;
        // Group and legacy certificates are not this device's to renew.
        if (info.Kind != CertKind.DeviceClient) return RenewalOutcome.None;
        var now = _time.GetUtcNow();
        if (now < tracked.NextAttempt) return RenewalOutcome.None;

        bool refused = host is not null && host.RejectedConnects >= RefusedConnects;
        bool expiring = new DateTimeOffset(member.Identity.Certificate.NotAfter) - now <= _renewBefore;
        if (!refused && !expiring) return RenewalOutcome.None;
        // A running session keeps its connection; the renewal waits until it ends.
        if (host is { InSession: true }) return RenewalOutcome.None;

        _log(refused
            ? L.T("client.renew.log.refused", ("group", member.GroupName), ("count", host!.RejectedConnects))
            : L.T("client.renew.log.expiring", ("group", member.GroupName), ("date", info.NotAfter.ToString("yyyy-MM-dd"))));
        GroupMember? renewed;
        try
        {
            // A refused certificate is forgotten, so the group certificate registers this device again.
            // No ConfigureAwait(false): restart runs on the caller's (UI) thread, where hosts are managed.
            renewed = await _renew(member, refused, _cts.Token);
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _log(L.T("client.renew.log.failed", ("group", member.GroupName), ("error", ex.Message)));
            tracked.NextAttempt = _time.GetUtcNow() + RetryAfter;
            return RenewalOutcome.Failed;
        }
        catch (OperationCanceledException) { return RenewalOutcome.None; }
        if (renewed is null)
        {
            tracked.NextAttempt = _time.GetUtcNow() + RetryAfter;
            return RenewalOutcome.Failed;
        }

        lock (_tracked)
        {
            tracked.Member = renewed;
            tracked.Retired.Add(member.Identity);
        }
        _log(L.T("client.renew.log.renewed", ("group", renewed.GroupName), ("date", renewed.Identity.Info.NotAfter.ToString("yyyy-MM-dd"))));
        if (restart is null) return RenewalOutcome.Renewed;
        var restarted = await restart(renewed);
        lock (_tracked) tracked.Host = restarted;
        return RenewalOutcome.Restarted;
    }

    public void Dispose()
    {
        _cts.Cancel();
        lock (_tracked)
        {
            foreach (var tracked in _tracked.Values)
                foreach (var identity in tracked.Retired) identity.Dispose();
            _tracked.Clear();
        }
    }

    sealed class RetiredIdentities(IReadOnlyList<ClientIdentity> identities) : IDisposable
    {
        public void Dispose()
        {
            foreach (var identity in identities) identity.Dispose();
        }
    }
}
