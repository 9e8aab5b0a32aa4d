/*
 * Finds the active console session and starts the agent in it. Start copies the service process's
 * own token, moves the copy into the target session, builds an environment block from it and
 * creates the process with it on the interactive default desktop. Every handle and the block are
 * freed in finally blocks. A Win32, argument or invalid-operation failure becomes a null result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RemoteClient.Service;

/// <summary>
/// Starts the agent (this executable with <see cref="StartArguments.AgentSwitch"/>) in the active
/// console session. The service runs as SYSTEM; the agent keeps SYSTEM's token with only its
/// session changed, so it can follow the secure desktop and the login screen.
/// </summary>
internal static class SessionAgentLauncher
{
	/// <summary>
	/// This is the value WTSGetActiveConsoleSessionId returns when no session is attached to the
	/// physical console.
	/// </summary>
	private const uint NoSession = 0xFFFFFFFF;
	private const uint TokenDuplicate = 0x0002, TokenQuery = 0x0008, TokenAssignPrimary = 0x0001,
		TokenAdjustDefault = 0x0080, TokenAdjustSessionId = 0x0100;
	private const uint MaximumAllowed = 0x02000000;
	private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
	private const uint CreateNoWindow = 0x08000000, CreateUnicodeEnvironment = 0x00000400;

	public static bool TryGetActiveConsoleSession(out int sessionId)
	{
		uint session = WTSGetActiveConsoleSessionId();
		sessionId = session == NoSession ? -1 : (int)session;
		return session != NoSession;
	}

	/// <summary>The started agent, or null when Windows refused to start it.</summary>
	public static Process? Start(int sessionId, string exePath)
	{
		IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
		try
		{
			// A duplicate is made so the session change applies only to the new token, not to the
			// one the service runs with. Changing a token's session id needs the TCB privilege,
			// which the SYSTEM account holds.
			if (!OpenProcessToken(Process.GetCurrentProcess().Handle,
					TokenDuplicate | TokenQuery | TokenAssignPrimary | TokenAdjustDefault | TokenAdjustSessionId, out token)
				|| !DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary)
				|| !SetTokenInformation(primary, TokenSessionId, ref sessionId, sizeof(int)))
			{
				// The code comes from whichever call failed, and the outer catch turns the
				// exception into null.
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			// The block holds the environment of the token's user. environment stays zero if no
			// block is made, and the finally destroys only a block that exists.
			CreateEnvironmentBlock(out environment, primary, false);
			var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
			string commandLine = $"\"{exePath}\" {StartArguments.AgentSwitch}";
			// CreateUnicodeEnvironment matches the Unicode block that CreateEnvironmentBlock
			// makes. The quoted path keeps a folder with spaces as one argument, and the working
			// folder is the executable's own.
			if (!CreateProcessAsUser(primary, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
					CreateNoWindow | CreateUnicodeEnvironment, environment, Path.GetDirectoryName(exePath), ref startup, out var info))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			try
			{
				// GetProcessById throws ArgumentException when the agent has already exited. The
				// finally still closes both handles, and the outer catch returns null.
				var agent = Process.GetProcessById(info.ProcessId);
				// The Process keeps its own handle, so the exit code stays readable and the id cannot be reused.
				_ = agent.Handle;
				return agent;
			}
			finally
			{
				// The handles CreateProcessAsUser returned are closed on every path, because the
				// returned Process holds a handle of its own.
				CloseHandle(info.Thread);
				CloseHandle(info.Process);
			}
		}
		catch (Exception ex) when (ex is Win32Exception or ArgumentException or InvalidOperationException)
		{
			// The service logs a failed start and tries again.
			return null;
		}
		finally
		{
			// Each resource is freed in reverse order of creation, and each is skipped when the
			// step that made it never ran.
			if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
			if (primary != IntPtr.Zero) CloseHandle(primary);
			if (token != IntPtr.Zero) CloseHandle(token);
		}
	}

	/// <summary>
	/// This is the Unicode layout of STARTUPINFOW. Size must hold the struct's own size, which
	/// Start sets from Marshal.SizeOf.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct StartupInfo
	{
		public int Size;
		public string? Reserved;
		public string? Desktop;
		public string? Title;
		public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
		public short ShowWindow, Reserved2;
		public IntPtr Reserved2Pointer, StdInput, StdOutput, StdError;
	}

	/// <summary>
	/// This is the layout of PROCESS_INFORMATION. Both handles it returns belong to the caller,
	/// which must close them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct ProcessInformation
	{
		public IntPtr Process, Thread;
		public int ProcessId, ThreadId;
	}

	[DllImport("kernel32.dll")]
	private static extern uint WTSGetActiveConsoleSessionId();

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool SetTokenInformation(IntPtr token, int informationClass, ref int information, int length);

	[DllImport("userenv.dll", SetLastError = true)]
	private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

	[DllImport("userenv.dll")]
	private static extern bool DestroyEnvironmentBlock(IntPtr environment);

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool CreateProcessAsUser(IntPtr token, string? application, string commandLine, IntPtr processAttributes,
		IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory,
		ref StartupInfo startup, out ProcessInformation information);

	[DllImport("kernel32.dll")]
	private static extern bool CloseHandle(IntPtr handle);
}
