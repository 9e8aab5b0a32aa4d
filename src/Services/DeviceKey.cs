using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace RemoteClient.Services;

/// The per-device RSA identity: created with the service and stored PKCS#8 under DPAPI (machine scope)
/// in the service folder. Installations that ran a previous build adopt their legacy client certificate's
/// key; that certificate is kept beside the key as proof of continuity for the first group registration.
public sealed class DeviceKey : IDisposable
{
	public const string KeyFileName = "device-key.bin";
	public const string LegacyFileName = "device-legacy.cer";

	public RSA Rsa { get; }
	public PublicKey PublicKey { get; }
	/// Fingerprint of the RSA public key.
	public string Fingerprint { get; }
	/// The adopted legacy client certificate for registration proof; null for a fresh key.
	public X509Certificate2? AdoptedLegacy { get; }

	private DeviceKey(RSA rsa, X509Certificate2? adoptedLegacy)
	{
		Rsa = rsa;
		AdoptedLegacy = adoptedLegacy;
		PublicKey = new PublicKey(rsa);
		Fingerprint = Certificates.KeyFingerprint(PublicKey);
	}

	public static DeviceKey LoadOrCreate(X509Certificate2? legacyCandidate)
		=> LoadOrCreate(ClientServiceSettings.Folder, legacyCandidate);

	public static DeviceKey LoadOrCreate(string folder, X509Certificate2? legacyCandidate)
	{
		Directory.CreateDirectory(folder);
		var keyPath = Path.Combine(folder, KeyFileName);
		if (File.Exists(keyPath)) return Load(folder, keyPath); // an unreadable file is an error, not an adoption

		RSA? rsa = null;
		X509Certificate2? adopted = null;
		// Adoption happens only while no key file exists. A candidate without an exportable key of
		// at least 2048 bits yields a new key.
		if (legacyCandidate is not null) (rsa, adopted) = TryAdopt(legacyCandidate);
		rsa ??= RSA.Create(2048);
		// The candidate's key becomes the device key now: keep the legacy certificate beside it.
		if (adopted is not null)
			WriteAtomic(Path.Combine(folder, LegacyFileName), adopted.RawData);
		var temp = keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllBytes(temp, Dpapi.ProtectMachine(rsa.ExportPkcs8PrivateKey(), "ZENMEVEL device key"));
			File.Move(temp, keyPath); // never replace an existing key: a competing service instance won
		}
		catch (IOException) when (File.Exists(keyPath)) // lost the race — adopt the winner instead
		{
			rsa.Dispose(); adopted?.Dispose();
			return Load(folder, keyPath);
		}
		finally { try { File.Delete(temp); } catch { } }
		return new DeviceKey(rsa, adopted);
	}

	private static DeviceKey Load(string folder, string keyPath)
	{
		var rsa = RSA.Create();
		try { rsa.ImportPkcs8PrivateKey(Dpapi.UnprotectAny(File.ReadAllBytes(keyPath)), out _); }
		catch { rsa.Dispose(); throw; }
		X509Certificate2? adopted = null;
		var legacyPath = Path.Combine(folder, LegacyFileName);
		if (File.Exists(legacyPath))
			try { adopted = X509CertificateLoader.LoadCertificateFromFile(legacyPath); }
			catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException) { }
		// The legacy file is kept only if its public key matches the device key. A file left by
		// another key is ignored.
		if (adopted is not null && !string.Equals(Certificates.KeyFingerprint(adopted), Certificates.KeyFingerprint(new PublicKey(rsa)), StringComparison.OrdinalIgnoreCase))
		{
			adopted.Dispose(); adopted = null;
		}
		return new DeviceKey(rsa, adopted);
	}

	/// Reads the key through the given reader for a migration. Null when the key file is missing,
	/// not machine-protected, unreadable or shorter than 2048 bits.
	internal static DeviceKey? TryReadForMigration(string folder, Func<string, byte[]?> readPlainFile)
	{
		var protectedBytes = readPlainFile(Path.Combine(folder, KeyFileName));
		// Only keys protected at machine scope are accepted.
		if (protectedBytes is null || !Dpapi.IsMachineProtected(protectedBytes)) return null;
		var rsa = RSA.Create();
		try
		{
			rsa.ImportPkcs8PrivateKey(Dpapi.Unprotect(protectedBytes), out _);
			// Throwing here turns into the null result below.
			if (rsa.KeySize < 2048) throw new CryptographicException(L.T("client.sys.keyTooShort"));
		}
		catch { rsa.Dispose(); return null; }
		X509Certificate2? adopted = null;
		var bytes = readPlainFile(Path.Combine(folder, LegacyFileName));
		if (bytes is not null) try { adopted = X509CertificateLoader.LoadCertificate(bytes); } catch (CryptographicException) { }
		if (adopted is not null && !string.Equals(Certificates.KeyFingerprint(adopted), Certificates.KeyFingerprint(new PublicKey(rsa)), StringComparison.OrdinalIgnoreCase))
		{
			adopted.Dispose(); adopted = null;
		}
		return new DeviceKey(rsa, adopted);
	}

	internal static DeviceKey CreateNew(X509Certificate2? legacyCandidate)
	{
		(RSA? Rsa, X509Certificate2? Adopted) adoption = legacyCandidate is null
			? default : TryAdopt(legacyCandidate);
		// Nothing is written to disk here; the caller persists the key through ProtectedKey.
		return new DeviceKey(adoption.Rsa ?? RSA.Create(2048), adoption.Adopted);
	}

	/// <summary>
	/// Uses the same protection and label as LoadOrCreate, so Load can read the result.
	/// </summary>
	internal byte[] ProtectedKey() => Dpapi.ProtectMachine(Rsa.ExportPkcs8PrivateKey(), "ZENMEVEL device key");

	private static (RSA? Rsa, X509Certificate2? Adopted) TryAdopt(X509Certificate2 legacy)
	{
		if (!legacy.HasPrivateKey) return (null, null);
		try
		{
			using var legacyKey = legacy.GetRSAPrivateKey();
			if (legacyKey is null) return (null, null);
			var rsa = RSA.Create();
			// Export and re-import detach the device key from the certificate's key handle. A key
			// that cannot be exported throws and is not adopted.
			try { rsa.ImportPkcs8PrivateKey(legacyKey.ExportPkcs8PrivateKey(), out _); }
			catch { rsa.Dispose(); throw; }
			if (rsa.KeySize < 2048)
			{
				rsa.Dispose();
				return (null, null);
			}
			// Own copy — the caller disposes it; the certificate's resources stay untouched.
			return (rsa, X509CertificateLoader.LoadCertificate(legacy.RawData));
		}
		catch (CryptographicException) { return (null, null); }
	}

	internal static void WriteAtomic(string path, byte[] data)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// Unique temp name: two instances re-issuing the same certificate must not corrupt each other's write.
		var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllBytes(temp, data);
			// The target is replaced by a fully written file, so readers never see a partial
			// certificate.
			File.Move(temp, path, overwrite: true);
		}
		finally { try { File.Delete(temp); } catch { } }
	}

	public void Dispose()
	{
		Rsa.Dispose();
		AdoptedLegacy?.Dispose();
	}
}
