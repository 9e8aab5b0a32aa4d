using System.Security.AccessControl;
using System.Security.Principal;

namespace RemoteClient.Service;

/// <summary>
/// What the admin side may do to the machine's ARA directory. Each operation is supplied by the
/// caller, which runs elevated.
/// </summary>
internal sealed class ServiceFolderOps
{
	/// <summary>Applies the given ACL to the folder.</summary>
	public required Action<string, FolderAcl> Secure { get; init; }

	/// <summary>Whether the folder is hardened.</summary>
	public required Func<string, bool> IsHardened { get; init; }

	/// <summary>Takes ownership of the folder.</summary>
	public required Action<string> TakeOwnership { get; init; }

	/// <summary>True when the folder exists, is a plain directory and belongs to the administrators.</summary>
	public required Func<string, bool> IsAdminOwnedRealFolder { get; init; }
	/// <summary>
	/// Where the operations write their progress. Like every other member, it must be set when the
	/// instance is created.
	/// </summary>
	public required Action<string> Log { get; init; }
}
