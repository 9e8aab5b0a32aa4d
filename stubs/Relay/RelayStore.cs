// Part of the stand-in for the relay server: its folder with the CA, groups, devices and passwords.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace Relay;

/// <summary>A group the relay serves: its name and the policies its devices follow.</summary>
public sealed class GroupRecord
{
    public string Name { get; set; } = "";
    /// <summary>"none" (no device password), "own" (set by the device, kept) or "auto" (drawn by the relay, new after each session).</summary>
    public string PasswordMode { get; set; } = "auto";
    /// <summary>Hides the peer list from the group's members.</summary>
    public bool ListDisabled { get; set; }
}

/// <summary>A device known to the relay: registered, or a legacy certificate seen hosting.</summary>
public sealed class DeviceRecord
{
    public string GroupId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Fingerprint of the registered key, so a device registering again keeps its id.</summary>
    public string? KeyFingerprint { get; set; }
    /// <summary>The device's own mode: the group's, or "own" after it set a password.</summary>
    public string PasswordMode { get; set; } = "auto";
    public string? Password { get; set; }
}

/// <summary>
/// The relay's folder: its CA and server certificate, and <c>relay.json</c> with the groups and
/// devices. Every member is thread-safe; state changes are written at once.
/// </summary>
public sealed class RelayStore
{
    public const string LegacyGroupId = "legacy";
    const string StateFile = "relay.json";
    const string CaFile = "ca.pfx";
    const string ServerFile = "server.pfx";
    /// <summary>How long an issued device certificate is valid; the client renews 7 days before.</summary>
    static readonly TimeSpan DeviceValidity = TimeSpan.FromDays(90);

    sealed class State
    {
        public Dictionary<string, GroupRecord> Groups { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, DeviceRecord> Devices { get; set; } = new(StringComparer.Ordinal);
    }

    readonly object _gate = new();
    readonly State _state;

    public string Folder { get; }
    public X509Certificate2 Ca { get; }
    public X509Certificate2 ServerCertificate { get; }

    RelayStore(string folder, X509Certificate2 ca, X509Certificate2 server, State state)
    {
        Folder = folder;
        Ca = ca;
        ServerCertificate = server;
        _state = state;
    }

    /// <summary>Opens a folder made by <see cref="Create"/>.</summary>
    public static RelayStore Open(string folder)
    {
        var caPath = Path.Combine(folder, CaFile);
        if (!File.Exists(caPath)) throw new InvalidOperationException($"No relay folder at {folder}: run \"init\" first.");
        var ca = X509CertificateLoader.LoadPkcs12FromFile(caPath, null, X509KeyStorageFlags.Exportable);
        var server = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(folder, ServerFile), null, X509KeyStorageFlags.Exportable);
        var statePath = Path.Combine(folder, StateFile);
        var state = File.Exists(statePath) ? Json.Deserialize<State>(File.ReadAllBytes(statePath)) : new State();
        return new RelayStore(folder, ca, server, state);
    }

    /// <summary>Makes a new CA and a server certificate named <paramref name="serverName"/> in <paramref name="folder"/>.</summary>
    public static RelayStore Create(string folder, string caName, string serverName)
    {
        Directory.CreateDirectory(folder);
        if (File.Exists(Path.Combine(folder, CaFile)))
            throw new InvalidOperationException($"{folder} already holds a relay CA.");
        using var ca = CertificateIssuer.CreateCa(caName, TimeSpan.FromDays(3650));
        var now = DateTimeOffset.UtcNow;
        using var server = CertificateIssuer.Issue(ca, serverName, CertificateUsage.Server, now.AddHours(-1), now.AddYears(5));
        File.WriteAllBytes(Path.Combine(folder, CaFile), ca.Export(X509ContentType.Pkcs12));
        File.WriteAllBytes(Path.Combine(folder, ServerFile), server.Export(X509ContentType.Pkcs12));
        File.WriteAllBytes(Path.Combine(folder, "ca.cer"), ca.RawData);
        var store = Open(folder);
        store.Save();
        return store;
    }

    void Save()
    {
        lock (_gate)
        {
            var path = Path.Combine(Folder, StateFile);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, Json.Serialize(_state));
            File.Move(temp, path, overwrite: true);
        }
    }

    public GroupRecord? Group(string groupId)
    {
        lock (_gate) return _state.Groups.GetValueOrDefault(groupId);
    }

    /// <summary>Adds a group, or updates the one with that id.</summary>
    public void PutGroup(string groupId, GroupRecord group)
    {
        if (group.PasswordMode is not ("none" or "own" or "auto"))
            throw new ArgumentException($"Unknown password mode \"{group.PasswordMode}\" (none, own, auto).");
        lock (_gate) { _state.Groups[groupId] = group; Save(); }
    }

    public DeviceRecord? Device(string id)
    {
        lock (_gate) return _state.Devices.GetValueOrDefault(id) is { } d ? Copy(d) : null;
    }

    /// <summary>The devices of a group, as copies.</summary>
    public IReadOnlyList<(string Id, DeviceRecord Device)> DevicesOf(string groupId)
    {
        lock (_gate)
            return _state.Devices.Where(d => d.Value.GroupId == groupId)
                .OrderBy(d => d.Value.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => (d.Key, Copy(d.Value))).ToList();
    }

    static DeviceRecord Copy(DeviceRecord d) => new()
    {
        GroupId = d.GroupId, Name = d.Name, KeyFingerprint = d.KeyFingerprint,
        PasswordMode = d.PasswordMode, Password = d.Password,
    };

    /// <summary>
    /// The record of a device that connects with a valid certificate, created on first sight (a
    /// legacy device never registers). A new device takes its group's mode, with a drawn password
    /// unless the mode is "none".
    /// </summary>
    public DeviceRecord Touch(string id, string groupId, string name)
    {
        lock (_gate)
        {
            if (!_state.Devices.TryGetValue(id, out var device))
            {
                var mode = _state.Groups.GetValueOrDefault(groupId)?.PasswordMode ?? "auto";
                device = new DeviceRecord { GroupId = groupId, Name = name, PasswordMode = mode, Password = mode == "none" ? null : NewPassword() };
                _state.Devices[id] = device;
                Save();
            }
            return Copy(device);
        }
    }

    static string NewPassword() => DevicePassword.Generate(8);

    /// <summary>
    /// The id for a device registering <paramref name="key"/> in a group: the renewing device's own
    /// (<paramref name="renewingId"/>), a proven legacy id not yet carried into another group, the id
    /// this key already has there, its key-derived id, or a random free one. Records the device.
    /// </summary>
    public string AssignDevice(string groupId, PublicKey key, string machineName, string? renewingId, string? legacyId)
    {
        var fingerprint = Certificates.KeyFingerprint(key);
        lock (_gate)
        {
            bool Free(string id) => !_state.Devices.TryGetValue(id, out var d) || d.GroupId == groupId
                || (d.GroupId == LegacyGroupId && id == legacyId);
            var id = renewingId
                ?? (legacyId != null && Free(legacyId) ? legacyId : null)
                ?? _state.Devices.FirstOrDefault(d => d.Value.GroupId == groupId
                    && string.Equals(d.Value.KeyFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)).Key;
            if (id is null)
            {
                id = CertificateProfile.IdFromKey(key);
                while (_state.Devices.ContainsKey(id)) id = RandomNumberGenerator.GetString("0123456789", Format.PeerIdLength);
            }
            var mode = _state.Groups.GetValueOrDefault(groupId)?.PasswordMode ?? "auto";
            if (!_state.Devices.TryGetValue(id, out var device))
            {
                device = new DeviceRecord { PasswordMode = mode, Password = mode == "none" ? null : NewPassword() };
                _state.Devices[id] = device;
            }
            // A carried-over legacy device keeps its password state as it moves into the group.
            device.GroupId = groupId;
            device.Name = machineName;
            device.KeyFingerprint = fingerprint;
            if (mode == "none") { device.PasswordMode = "none"; device.Password = null; }
            else if (device.PasswordMode == "none" || device.Password is null) { device.PasswordMode = mode; device.Password = NewPassword(); }
            Save();
            return id;
        }
    }

    /// <summary>The password state a device sees for itself; own and auto passwords are revealed to it.</summary>
    public DevicePasswordResponseMessage PasswordState(string id)
    {
        lock (_gate)
        {
            var d = _state.Devices[id];
            return new DevicePasswordResponseMessage(d.PasswordMode, RequiresPassword(d), d.Password);
        }
    }

    static bool RequiresPassword(DeviceRecord d) => d.PasswordMode != "none" && d.Password != null;

    public bool RequiresPassword(string id)
    {
        lock (_gate) return _state.Devices.TryGetValue(id, out var d) && RequiresPassword(d);
    }

    /// <summary>
    /// Sets a device's own password; null (no password) only in the legacy group. Returns the reason
    /// key of a refusal, or null when set.
    /// </summary>
    public string? SetPassword(string id, string? password)
    {
        lock (_gate)
        {
            var d = _state.Devices[id];
            var groupMode = _state.Groups.GetValueOrDefault(d.GroupId)?.PasswordMode ?? "auto";
            if (groupMode == "none") return "reason.passwordsOff";
            password = password?.Trim();
            if (password is null)
            {
                if (d.GroupId != LegacyGroupId) return "reason.passwordRequired";
            }
            else if (password.Length is < 4 or > 128) return "reason.passwordLength";
            d.PasswordMode = "own";
            d.Password = password;
            Save();
            return null;
        }
    }

    /// <summary>Whether <paramref name="supplied"/> opens the device: always when it needs none.</summary>
    public bool CheckPassword(string id, string? supplied)
    {
        lock (_gate)
        {
            if (!_state.Devices.TryGetValue(id, out var d) || !RequiresPassword(d)) return true;
            return supplied == d.Password;
        }
    }

    /// <summary>After a session an "auto" device gets a new password. Returns whether it changed.</summary>
    public bool RotateAfterSession(string id)
    {
        lock (_gate)
        {
            if (!_state.Devices.TryGetValue(id, out var d) || d.PasswordMode != "auto") return false;
            d.Password = NewPassword();
            Save();
            return true;
        }
    }

    public HostPolicyMessage Policy(string id)
    {
        lock (_gate)
        {
            var d = _state.Devices[id];
            return new HostPolicyMessage(d.PasswordMode, d.Password);
        }
    }

    /// <summary>
    /// A new group with its client certificate (with key and the group id, name and relay address
    /// extensions), valid for <paramref name="validity"/>.
    /// </summary>
    public (string GroupId, X509Certificate2 Certificate) MakeGroup(GroupRecord group, string? relayAddress, TimeSpan validity)
    {
        var groupId = "g" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        PutGroup(groupId, group);
        var now = DateTimeOffset.UtcNow;
        var certificate = CertificateIssuer.Issue(Ca, group.Name, CertificateUsage.Client, now.AddHours(-1), now + validity,
            CertificateIssuer.Extensions(CertKind.GroupClient, groupId, group.Name, relayAddress: relayAddress));
        return (groupId, certificate);
    }

    /// <summary>A legacy client certificate (with key) for one device of the legacy group; its id comes from its key.</summary>
    public X509Certificate2 MakeLegacy(string name, TimeSpan validity)
    {
        lock (_gate)
            if (!_state.Groups.ContainsKey(LegacyGroupId))
            {
                _state.Groups[LegacyGroupId] = new GroupRecord { Name = L.T("relay.legacyGroup"), PasswordMode = "own" };
                Save();
            }
        using var key = RSA.Create(2048);
        var id = CertificateProfile.IdFromKey(new PublicKey(key));
        var now = DateTimeOffset.UtcNow;
        using var issued = CertificateIssuer.Issue(Ca, name, new PublicKey(key), CertificateUsage.Client, now.AddHours(-1), now + validity,
            CertificateIssuer.Extensions(CertKind.Legacy, deviceId: id));
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>A device certificate of a group for a registered key.</summary>
    public X509Certificate2 IssueDevice(string groupId, string deviceId, string machineName, PublicKey key)
    {
        var groupName = Group(groupId)?.Name ?? groupId;
        var now = DateTimeOffset.UtcNow;
        return CertificateIssuer.Issue(Ca, machineName, key, CertificateUsage.Client, now.AddMinutes(-5), now + DeviceValidity,
            CertificateIssuer.Extensions(CertKind.DeviceClient, groupId, groupName, deviceId));
    }
}
