using RemoteClient.Services;
using Shared;

namespace RemoteClient.Service;

/// <summary>
/// Location of everything the <see cref="ClientWindowsService"/> writes:
///
///   Root           %ProgramData%\ARA
///   └ Folder       the service's own folder
///     ├ certs
///     ├ logs
///     ├ bin
///     ├ devices
///     └ service.json
/// </summary>
internal sealed record ServicePaths(string Root, string Folder)
{
	/// <summary>
	/// Each read builds a new record; Root is the shared ARA directory under ProgramData, and
	/// nothing else here depends on it.
	/// </summary>
	public static ServicePaths Current => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ARA"), ClientServiceSettings.Folder);

	/// <summary>
	/// Every subfolder and the settings file hang off Folder, not Root.
	/// </summary>
	public string Certs => Path.Combine(Folder, "certs");
	public string Logs => Path.Combine(Folder, "logs");
	public string Bin => Path.Combine(Folder, "bin");
	public string Devices => Path.Combine(Folder, "devices");
	public string Settings => Path.Combine(Folder, "service.json");

	/// <summary>The certificate file an older build kept directly in the folder.</summary>
	public string LegacyCertificate => Path.Combine(Folder, "device.pfx");
}
