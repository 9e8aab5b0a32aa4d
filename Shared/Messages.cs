using Args = System.Collections.Generic.IReadOnlyDictionary<string, string>;

namespace Shared;

// Relay traffic: connection set-up, registration, hosting, device passwords, peer lists, viewer connects.
// Every record travels as a FrameType.Control frame with its kind (Json.Serialize).

/// <summary>Client → relay, first frame after TLS: what this connection is for ("register", "host", "password-get", "password-set", "peer-list", "connect").</summary>
[MessageKind("client-hello")]
public sealed record ClientHelloMessage(string Purpose, string MachineName);

/// <summary>Relay → client: the greeting after a <see cref="ClientHelloMessage"/>, with this device's id at the relay.</summary>
[MessageKind("hello")]
public sealed record HelloMessage(string PeerId);

/// <summary>Relay → client: a refused request. <c>Error</c> is the relay's text; <c>ErrorKey</c> re-localizes it (e.g. "reason.notConnected").</summary>
[MessageKind("failed")]
public sealed record FailedMessage(string Error, string? ErrorKey = null, Args? ErrorArgs = null);

/// <summary>Relay ↔ host keep-alive; the host answers a relay ping with its own.</summary>
[MessageKind("ping")]
public sealed record PingMessage(long Ticks);

/// <summary>Client → relay ("register"): asks for a device certificate for the key (base64 SubjectPublicKeyInfo); <c>LegacyCertificate</c> (base64 DER) carries a legacy device over.</summary>
[MessageKind("register-device")]
public sealed record RegisterDeviceMessage(string PublicKey, string MachineName, string? LegacyCertificate);

/// <summary>Relay → client: the issued certificate (base64 DER), or <c>Ok</c> false with a rejection text.</summary>
[MessageKind("register-device-response")]
public sealed record RegisterDeviceResponseMessage(bool Ok, string? Certificate, string? Display);

/// <summary>Relay → host: a viewer asks for a session.</summary>
[MessageKind("incoming")]
public sealed record IncomingMessage(string SessionId, string ViewerId, string ViewerName, string? GroupName, bool AllowInput);

/// <summary>Host → relay: the answer to <see cref="IncomingMessage"/>; a refusal carries its reason.</summary>
[MessageKind("incoming-response")]
public sealed record IncomingResponseMessage(string SessionId, bool Accepted, string? Error, string? ErrorKey, Args? ErrorArgs);

/// <summary>Relay → host: the group's password policy ("none", "own", "auto"); <c>Password</c> null means "ask via the device password".</summary>
[MessageKind("host-policy")]
public sealed record HostPolicyMessage(string PasswordMode, string? Password);

/// <summary>Client → relay ("password-get"): asks for this device's password state.</summary>
[MessageKind("device-password-get")]
public sealed record DevicePasswordRequestMessage;

/// <summary>Client → relay ("password-set"): sets this device's password (4–128 chars), or null for none (legacy group only).</summary>
[MessageKind("device-password-set")]
public sealed record DevicePasswordSetMessage(string? Password);

/// <summary>Relay → client: the device password state, the answer to a get or a set; <c>Password</c> null when the relay cannot reveal it.</summary>
[MessageKind("device-password")]
public sealed record DevicePasswordResponseMessage(string PasswordMode, bool RequiresPassword, string? Password);

/// <summary>Client → relay ("peer-list"): asks for the devices of the identity's group.</summary>
[MessageKind("peer-list-request")]
public sealed record PeerListRequestMessage;

/// <summary>Relay → client: the group's devices, or <c>ListDisabled</c> when the group's policy hides them.</summary>
[MessageKind("peer-list")]
public sealed record PeerList(bool ListDisabled, IReadOnlyList<PeerListItem> Peers);

/// <summary>One device of a <see cref="PeerList"/>, with ready-to-show texts.</summary>
public sealed record PeerListItem(string DisplayId, string Name, string AccessText, string StateText, bool RequiresPassword);

/// <summary>Viewer → relay ("connect"): asks for a session with the device <c>Target</c> (canonical id) of the same group.</summary>
[MessageKind("connect")]
public sealed record ConnectMessage(string Target, bool AllowInput, string? Password);

/// <summary>
/// Relay → viewer: the host accepted; from here the connection carries the end-to-end handshake.
/// A refusal comes as <see cref="FailedMessage"/> with the host's reason.
/// </summary>
[MessageKind("connected")]
public sealed record ConnectedMessage(string SessionId, string PeerId, string PeerName);
