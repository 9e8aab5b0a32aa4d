namespace RemoteClient.Service;

/// <summary>The access a service folder gets from <see cref="ServiceFolderSecurity.Secure"/>.</summary>
internal enum FolderAcl
{
	/// <summary>The shared root: administrators and SYSTEM change it, users may only read and pass through.</summary>
	Root,
	/// <summary>The service's own folders: administrators and SYSTEM only; users list them and read
	/// just the files shared with them.</summary>
	Private,
	/// <summary>The cached device certificates, which the user's tray registers too: users may add and
	/// replace files.</summary>
	Devices
}
