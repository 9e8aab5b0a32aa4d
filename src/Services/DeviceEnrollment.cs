using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace RemoteClient.Services;

/// Obtains a client certificate bound to this device's key for a group identity. Identities of any other
/// kind are returned unchanged. On first use, or when the cached certificate is about to expire, the device
/// key's public key is registered at the relay, together with the adopted legacy certificate as proof while
/// that is still valid. The issued certificate is cached at devices/<id>.cer.
public sealed class DeviceEnrollment
{
	/// Client certificates renew this early.
	internal static readonly TimeSpan RenewBefore = TimeSpan.FromDays(7);

	private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(30);

	private readonly DeviceKey _key;
	private readonly string _folder;
	private readonly X509KeyStorageFlags _keyFlags;
	private readonly string? _fallbackFolder;
	/// <summary>
	/// Serialises enrollment so that concurrent calls for a group cannot both register and race on
	/// the cached file.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// Groups forgotten in this run — their cached certificate is not used again. Cleared when the same
	/// group registers anew.
	private readonly HashSet<string> _forgotten = new(StringComparer.Ordinal);

	public DeviceEnrollment(DeviceKey key, string folder, X509KeyStorageFlags keyFlags, string? fallbackFolder = null)
	{
		_key = key;
		_folder = folder;
		_keyFlags = keyFlags;
		_fallbackFolder = fallbackFolder;
	}

	private string CachePath(string groupId) => CachePath(_folder, groupId);

	private static string CachePath(string folder, string groupId)
	{
		// The group id becomes a file name. Only non-empty ASCII letters, digits, '-' and '_'
		// pass, so separators or ".." cannot leave the devices folder. For example, "a/b" is
		// rejected.
		if (groupId.Length == 0 || !groupId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
			throw new InvalidDataException(L.T("client.certs.badGroupId"));
		return Path.Combine(folder, "devices", groupId + ".cer");
	}

	public async Task<ClientIdentity> GetIdentityAsync(ClientIdentity groupOrLegacy,
		string relayHost, int port, Action<string>? log, CancellationToken ct)
	{
		if (groupOrLegacy.Info.Kind != CertKind.GroupClient)
			return groupOrLegacy;
		var groupId = groupOrLegacy.Info.GroupId ?? throw new InvalidDataException(L.T("client.certs.noGroupId"));
		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// BuildIdentity makes its own copy of the certificate, so disposing the cached one
			// here is fine.
			using var cached = LoadCached(groupId, groupOrLegacy.Ca);
			if (cached is not null)
			{
				// With NotAfter 10 days away the cached certificate is reused. With 5 days left it
				// is under the 7-day margin and gets renewed.
				if (cached.NotAfter - DateTime.Now > RenewBefore) return BuildIdentity(cached, groupOrLegacy, groupId);
				log?.Invoke(L.T("client.certs.log.expiringSoon"));
				try
				{
					// Renew with the current device certificate as the registrar.
					using var deviceIdentity = BuildIdentity(cached, groupOrLegacy, groupId);
					return await RegisterAsync(deviceIdentity, groupOrLegacy, groupId, relayHost, port, log, ct).ConfigureAwait(false);
				}
				catch (Exception ex) when (!ct.IsCancellationRequested)
				{
					// A failed renewal falls back to registering with the group certificate.
					log?.Invoke(L.T("client.certs.log.renewFallback", ("error", ex.Message)));
				}
			}
			// Reached when nothing valid is cached, the group was forgotten, or renewal failed
			// without cancellation.
			return await RegisterAsync(groupOrLegacy, groupOrLegacy, groupId, relayHost, port, log, ct).ConfigureAwait(false);
		}
		finally { _gate.Release(); }
	}

	/// Never use the cached certificate of a group forgotten earlier in this run.
	public void Forget(string groupId) { lock (_forgotten) _forgotten.Add(groupId); }

	/// The certificate path gets overwritten with a client certificate. Refuse link targets
	/// anywhere in its chain: the devices directory must not become an overwrite
	/// primitive with a validly signed certificate as payload.
	private void EnsureNoReparsePoints(string path)
	{
		var parent = Path.GetDirectoryName(path);
		foreach (var item in new[] { _folder, parent, path })
			if ((File.Exists(item) || Directory.Exists(item))
				&& (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
				throw new InvalidDataException(L.T("client.certs.isLink", ("item", item!)));
	}

	private async Task<ClientIdentity> RegisterAsync(ClientIdentity registrar, ClientIdentity group, string groupId,
		string host, int port, Action<string>? log, CancellationToken ct)
	{
		// One linked token bounds the connect, the request and the response together at 30
		// seconds. Caller cancellation still ends it at once.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(ExchangeTimeout);
		RegisterDeviceResponseMessage response;
		using (var connection = await RelayClient.ConnectAsync(registrar, host, port, "register", log, timeout.Token).ConfigureAwait(false))
		{
			X509Certificate2? proof = _key.AdoptedLegacy;
			// An expired legacy certificate is not sent as proof. When there is no legacy
			// certificate the comparison is false and proof stays null.
			if (proof?.NotAfter <= DateTime.Now) proof = null;
			var request = new RegisterDeviceMessage(Convert.ToBase64String(_key.PublicKey.ExportSubjectPublicKeyInfo()),
				Environment.MachineName, proof is null ? null : Convert.ToBase64String(proof.RawData));
			await Frame.WriteJsonAsync(connection.Ssl, request, timeout.Token).ConfigureAwait(false);
			var (_, body) = await Frame.ReadAsync(connection.Ssl, timeout.Token).ConfigureAwait(false);
			var kind = Frame.PeekKind(body);
			if (kind == "failed") throw RemoteException.From(Json.Deserialize<FailedMessage>(body));
			if (kind != "register-device-response")
				throw new RemoteException(L.T("client.certs.unexpectedResponse"), null);
			response = Json.Deserialize<RegisterDeviceResponseMessage>(body);
		}
		// Both an explicit rejection and an empty certificate count as failure. The relay's
		// display text is preferred when given.
		if (!response.Ok || string.IsNullOrEmpty(response.Certificate))
			throw new RemoteException(response.Display ?? L.T("client.certs.registrationRejected"), null);

		using var deviceCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(response.Certificate));
		var identity = BuildIdentity(deviceCert, group, groupId);
		// The identity is returned only after the certificate is cached. If the write fails, the
		// identity is disposed and the error propagates.
		try
		{
			var path = CachePath(groupId);
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// Runs after CreateDirectory, so the devices directory exists and can be inspected as
			// well.
			EnsureNoReparsePoints(path);
			DeviceKey.WriteAtomic(path, deviceCert.RawData);
		}
		catch { identity.Dispose(); throw; }
		// A successful registration makes the cache usable again for a group that was forgotten.
		lock (_forgotten) _forgotten.Remove(groupId);
		log?.Invoke(L.T("client.certs.log.registered", ("id", PeerIdentity.FormatId(identity.Info.Id))));
		return identity;
	}

	private X509Certificate2? LoadCached(string groupId, X509Certificate2 ca)
	{
		// A forgotten group skips both the primary and the fallback location.
		lock (_forgotten) if (_forgotten.Contains(groupId)) return null;
		var loaded = LoadValid(CachePath(groupId), groupId, ca);
		// The fallback is read only when the primary holds nothing valid. A certificate found
		// there is not copied; the next registration writes to the primary folder.
		if (loaded is not null || _fallbackFolder is null) return loaded;
		// The previous location.
		return LoadValid(CachePath(_fallbackFolder, groupId), groupId, ca);
	}

	private X509Certificate2? LoadValid(string path, string groupId, X509Certificate2 ca)
	{
		X509Certificate2? loaded = null;
		try
		{
			if (!File.Exists(path)) return null;
			loaded = X509CertificateLoader.LoadCertificateFromFile(path);
			var info = Certificates.Describe(loaded);
			// Any mismatch counts as absent and leads to registration. The checks are the kind,
			// the group, this device's key, expiry, and the chain to the group's CA.
			if (info.Kind == CertKind.DeviceClient
				&& string.Equals(info.GroupId, groupId, StringComparison.Ordinal)
				&& string.Equals(Certificates.KeyFingerprint(loaded), _key.Fingerprint, StringComparison.OrdinalIgnoreCase)
				&& loaded.NotAfter > DateTime.Now
				&& Certificates.Validate(loaded, ca, "client", out _))
				return loaded;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidDataException) { }
		// A rejected or unreadable certificate is disposed here; a returned one belongs to the
		// caller.
		loaded?.Dispose();
		return null;
	}

	private ClientIdentity BuildIdentity(X509Certificate2 deviceCertificate, ClientIdentity group, string groupId)
	{
		using var withKey = deviceCertificate.CopyWithPrivateKey(_key.Rsa);
		// The PKCS#12 round-trip yields a certificate whose private key is held according to
		// _keyFlags.
		var stored = Certificates.LoadPkcs12Single(Certificates.ExportPfxSingle(withKey, "zenmevel"), "zenmevel", _keyFlags);
		try
		{
			// The CA is copied so the identity owns an instance independent of the group identity.
			var ca = X509CertificateLoader.LoadCertificate(group.Ca.RawData);
			return ClientIdentity.FromCertificate(stored, ca, CachePath(groupId));
		}
		catch { stored.Dispose(); throw; }
	}
}
