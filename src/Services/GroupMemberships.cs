/*
 * Resolves each identity in a certificate set through this device's enrollment into group members,
 * then uses those members to connect to targets, list peers and read or set device passwords
 * through the relay. ResolveAsync and RenewAsync are serialized by one semaphore and publish
 * results by swapping in a whole new member list, so readers such as OrderedFor and HostingMembers
 * work on a snapshot without locking. Resolution failures and groups with disabled peer lists are
 * kept in separate locked lists and handed out as copies. ConnectAsync and ListAsync call
 * ResolveAsync first, so entries that failed before are retried on each call.
 */
using Shared;

namespace RemoteClient.Services;

/// <summary>One verified identity from the set.</summary>
public sealed record GroupMember(CertificateEntry Entry, ClientIdentity Identity, string GroupId, string GroupName);

/// <summary>
/// Every identity in a <see cref="CertificateSet"/>, resolved through this device's enrollment.
/// </summary>
  public sealed class GroupMemberships : IAsyncDisposable
  {
      /// <summary>
      /// Items pair an entry with its identity; RenewAsync finds a member's source identity by
      /// matching the entry reference here.
      /// </summary>
      private readonly CertificateSet _set;
      private readonly DeviceEnrollment _enrollment;
      /// <summary>
      /// Host and port are read through delegates on every request, so each call uses whatever
      /// values they return at that moment.
      /// </summary>
      private readonly Func<string> _relayHost;
      private readonly Func<int> _relayPort;
      private readonly Action<string> _log;
      /// <summary>
      /// One permit: ResolveAsync and RenewAsync cannot both copy the same member list and then
      /// overwrite each other's result.
      /// </summary>
      private readonly SemaphoreSlim _gate = new(1, 1);
      /// <summary>
      /// Holds at most one failure per entry, because each add first removes that entry's earlier
      /// failure; a later successful resolve removes it.
      /// </summary>
      private readonly List<(CertificateEntry Entry, string Reason)> _failures = [];
      private readonly List<string> _disabledGroups = [];
      /// <summary>
      /// Replaced as a whole and never changed after it is published; null before the first resolve
      /// and after disposal.
      /// </summary>
      private volatile List<GroupMember> _members;

      public GroupMemberships(CertificateSet set, DeviceEnrollment enrollment,
          Func<string> relayHost, Func<int> relayPort, Action<string> log)
      {
          _set = set;
          _enrollment = enrollment;
          _relayHost = relayHost;
          _relayPort = relayPort;
          _log = log;
      }

      /// <summary>Called with target and group whenever a connection succeeds through a group.</summary>
      public Action<string, string> RememberGroup { get; set; }

      /// <summary>The id of the first device identity, or of the first identity if there is none.</summary>
      public string DeviceId =>
          (Members.FirstOrDefault(m => m.Identity.Info.Kind == CertKind.DeviceClient) ?? Members.FirstOrDefault())?.Identity.Info.Id;

      /// <summary>Groups this device has its own host certificate for.</summary>
      public IEnumerable<GroupMember> HostingMembers =>
          Members.Where(m => !m.Entry.OutgoingOnly).DistinctBy(m => m.GroupId, StringComparer.Ordinal);

      public IReadOnlyList<(CertificateEntry Entry, string Reason)> Failures
      {
          get { lock (_failures) return _failures.ToArray(); }
      }

      public IReadOnlyList<string> DisabledGroups
      {
          get { lock (_disabledGroups) return _disabledGroups.ToArray(); }
      }

      /// <summary>
      /// Null is read as an empty list, so readers never need a null check.
      /// </summary>
      private IReadOnlyList<GroupMember> Members => _members ?? new List<GroupMember>();

      /// <summary>Resolve every not-yet-resolved identity. Unresolvable ones are reported, not fatal.</summary>
      public async Task<IReadOnlyList<GroupMember>> ResolveAsync(CancellationToken ct)
      {
          await _gate.WaitAsync(ct).ConfigureAwait(false);
          try
          {
              // Starts from the previous members, so entries already resolved are kept rather than
              // requested again.
              var members = new List<GroupMember>(_members ?? []);
              var done = members.Select(m => m.Entry).ToHashSet();
              foreach (var (entry, identity) in _set.Items)
              {
                  if (done.Contains(entry)) continue;
                  try
                  {
                      var resolved = await _enrollment.GetIdentityAsync(identity, _relayHost(), _relayPort(),
                          _log, ct).ConfigureAwait(false);
                      // Identities without a group id all share the "legacy" group, which decides
                      // ordering in OrderedFor and the grouping in HostingMembers.
                      var groupId = resolved.Info.GroupId ?? "legacy";
                      // The entry's own group name wins; a blank or whitespace name falls back to
                      // the name from the resolved identity.
                      var groupName = string.IsNullOrWhiteSpace(entry.GroupName) ? resolved.Info.Name : entry.GroupName;
                      members.Add(new GroupMember(entry, resolved, groupId, groupName));
                      lock (_failures) _failures.RemoveAll(f => ReferenceEquals(f.Entry, entry));
                  }
                  catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                  {
                      // Any failure is recorded and the loop moves on, except cancellation of ct
                      // itself, which propagates and leaves _members as it was.
                      var name = entry.GroupName ?? identity.Info.Name;
                      _log(L.T("client.certs.log.registerFailed", ("group", name), ("error", ex.Message)));
                      lock (_failures)
                      {
                          _failures.RemoveAll(f => ReferenceEquals(f.Entry, entry));
                          _failures.Add((entry, ex.Message));
                      }
                  }
              }
              // Published only after the whole pass, so failed entries stay out until a later call
              // resolves them.
              _members = members;
              return members;
          }
          finally
          {
              _gate.Release();
          }
      }

      /// <summary>
      /// Replace one device member whose certificate has been refused by asking the enrollment again,
      /// optionally forgetting the cached identity first. Returns null when nothing better came back.
      /// </summary>
      public async Task<GroupMember> RenewAsync(GroupMember member, bool forgetCached, CancellationToken ct)
      {
          await _gate.WaitAsync(ct).ConfigureAwait(false);
          try
          {
              // Only device client members are renewed; any other kind returns null straight away.
              if (member.Identity.Info.Kind != CertKind.DeviceClient) return null;
              var current = _members ?? new List<GroupMember>();
              // The match is by entry, so a group with several entries keeps its other members.
              var index = current.FindIndex(m => ReferenceEquals(m.Entry, member.Entry));
              if (index < 0) return null;
              var source = _set.Items.First(i => ReferenceEquals(i.Entry, member.Entry)).Identity;

              // Dropping the cached identity for this group makes the enrollment fetch a new one
              // rather than return the cached one.
              if (forgetCached) _enrollment.Forget(member.GroupId);
              var fresh = await _enrollment.GetIdentityAsync(source, _relayHost(), _relayPort(),
                  _log, ct).ConfigureAwait(false);
              // Rejects a result with the same thumbprint. Without forgetCached it also rejects a
              // certificate that does not expire later: an equal NotAfter returns null. With
              // forgetCached, any different thumbprint is accepted, even one that expires earlier.
              if (string.Equals(fresh.Info.Thumbprint, member.Identity.Info.Thumbprint, StringComparison.OrdinalIgnoreCase)
                  || (!forgetCached && fresh.Certificate.NotAfter <= member.Identity.Certificate.NotAfter))
              {
                  // The enrollment may hand back the set's own identity, which must not be
                  // disposed here.
                  if (!ReferenceEquals(fresh, source)) fresh.Dispose();
                  return null;
              }
              var renewed = member with { Identity = fresh };
              // Copies the list and replaces only this slot, so a reader holding the old list is
              // unaffected.
              var next = new List<GroupMember>(current) { [index] = renewed };
              _members = next;
              return renewed;
          }
          finally
          {
              _gate.Release();
          }
      }

      /// <summary>
      /// Identities to try: those of the preferred group first, then all others.
      /// </summary>
      public IReadOnlyList<GroupMember> OrderedFor(string preferredGroupId)
      {
          var result = new List<GroupMember>();
          // Example: with preferred "g2" and members g1, g2, g1 in that order, the result is g2,
          // g1, g1; a null preference keeps the original order.
          result.AddRange(Members.Where(m => preferredGroupId != null && m.GroupId == preferredGroupId));
          result.AddRange(Members.Where(m => preferredGroupId == null || m.GroupId != preferredGroupId));
          return result;
      }

      /// <summary>
      /// Connect to a target through every identity until one is accepted. Only an unknown device ID
      /// moves on to the next group; a refused connection or wrong password does not.
      /// </summary>
      public async Task<ViewerSession> ConnectAsync(string target, string preferredGroupId, bool allowInput,
          string password, CancellationToken ct, bool allowDirect = true, bool onlyPreferred = false)
      {
          await ResolveAsync(ct).ConfigureAwait(false);
          var members = OrderedFor(preferredGroupId);
          // A null preferred group ignores onlyPreferred and tries every member.
          if (onlyPreferred && preferredGroupId != null)
          {
              var subset = new List<GroupMember>();
              subset.AddRange(members.Where(m => m.GroupId == preferredGroupId));
              members = subset;
          }
          if (members.Count == 0)
          {
              var failure = Failures.FirstOrDefault();
              // An empty failure list yields a default tuple, whose null Reason selects the generic
              // message.
              throw new RemoteException(failure.Reason ?? L.T("client.certs.noUsable"), null);
          }
          // Relays that send no reason key report "not connected" as plain text, so the message is
          // compared against both the raw and the normalized target id.
          var legacyNotConnected = new[] { RelayTexts.LegacyNotConnected(target),
              RelayTexts.LegacyNotConnected(Format.NormalizePeerId(target)) };
          RemoteException lastNotConnected = null;
          // Any exception other than "not connected" leaves the loop at once and reaches the
          // caller.
          foreach (var member in members)
          {
              try
              {
                  var session = await ViewerSession.ConnectAsync(member.Identity, _relayHost(), _relayPort(),
                      target, allowInput, password, _log, ct, allowDirect, DirectTransports.All).ConfigureAwait(false);
                  RememberGroup?.Invoke(target, member.GroupId);
                  return session;
              }
              catch (RemoteException re) when (re.Key == "reason.notConnected"
                  || (re.Key == null && legacyNotConnected.Contains(re.Message, StringComparer.Ordinal)))
              {
                  // This group can't see the target; another group may.
                  lastNotConnected = re;
              }
          }
          // The list is not empty and every attempt failed with "not connected", so this holds the
          // last such error.
          throw lastNotConnected;
      }

      /// <summary>Every usable group's recipients; groups that cannot be queried are reported once.</summary>
      public async Task<IReadOnlyList<(GroupMember Member, PeerListItem Peer)>> ListAsync(CancellationToken ct)
      {
          await ResolveAsync(ct).ConfigureAwait(false);
          var result = new List<(GroupMember, PeerListItem)>();
          var disabled = new List<string>();
          // Uses the snapshot published by the ResolveAsync call just above.
          foreach (var member in Members)
          {
              try
              {
                  var list = await PeerDirectory.LoadListAsync(member.Identity, _relayHost(), _relayPort(),
                      _log, ct).ConfigureAwait(false);
                  // A group whose list is disabled adds no peers and is reported by its group
                  // name.
                  if (list.ListDisabled) { disabled.Add(member.GroupName); continue; }
                  result.AddRange(list.Peers.Select(p => (member, p)));
              }
              catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
              {
                  _log(L.T("client.certs.log.peersFailed", ("group", member.GroupName), ("error", ex.Message)));
              }
          }
          // Replaced as a whole on each call, so it reflects only the most recent listing; a
          // cancelled call throws before this point and keeps the previous list.
          lock (_disabledGroups)
          {
              _disabledGroups.Clear();
              _disabledGroups.AddRange(disabled);
          }
          return result;
      }

      /// <summary>
      /// Authenticates with the member's own identity, so the password belongs to the device
      /// enrolled in that member's group.
      /// </summary>
      public Task<DevicePasswordResponseMessage> GetPasswordAsync(GroupMember member, CancellationToken ct) =>
          PeerDirectory.GetPasswordAsync(member.Identity, _relayHost(), _relayPort(), _log, ct);

      public Task SetPasswordAsync(GroupMember member, string password, CancellationToken ct) =>
          PeerDirectory.SetPasswordAsync(member.Identity, _relayHost(), _relayPort(), password, _log, ct);

      public ValueTask DisposeAsync()
      {
          // Identities from the set belong to the set; only identities produced by enrollment or
          // renewal are disposed here.
          var setIdentities = _set.Items.Select(i => i.Identity).ToHashSet();
          foreach (var member in Members)
          {
              if (!setIdentities.Contains(member.Identity)) member.Identity.Dispose();
          }
          // After this, Members reads as empty.
          _members = null;
          _gate.Dispose();
          return ValueTask.CompletedTask;
      }
  }
