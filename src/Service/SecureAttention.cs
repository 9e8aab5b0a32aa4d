using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Service;

/// <summary>
/// Ctrl+Alt+Del on behalf of a session that is not watching its own keyboard.
///
/// Windows refuses to synthesise Ctrl+Alt+Del in user mode, so the agent asks the
/// service, which sends the secure attention sequence through sas.dll. That only
/// works when the SoftwareSASGeneration policy allows services to do it.
/// </summary>
internal static class SecureAttention
{
	/// <summary>
	/// The named event an agent sets to ask the service for the SAS.
	/// </summary>
	private const string EventName = @"Global\ARA-Client-SAS";

	private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
	private const string PolicyValue = "SoftwareSASGeneration";
	private const int ServicesBit = 1; // Services; 0 is none.

	[DllImport("sas.dll")]
	private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

	/// <summary>
	/// Client side. Wakes whichever service instance is running, including one that
	/// has nothing to do with this copy of the executable.
	/// </summary>
	public static bool Request()
	{
		try
		{
			// When no service has created the event, there is nothing to set and the request
			// fails.
			if (!EventWaitHandle.TryOpenExisting(EventName, out var signal))
			{
				ClientServiceLog.Write("agent", L.T("client.svc.log.sasNotListening"));
				return false;
			}

			using (signal)
			{
				// The event is auto-reset, so several requests that arrive before the listener
				// wakes produce one SAS.
				return signal.Set();
			}
		}
		catch (Exception ex)
		{
			ClientServiceLog.Write("agent", L.T("client.svc.log.sasForwardFailed", ("error", ex.Message)));
			return false;
		}
	}

	/// <summary>
	/// Service side. Creates the event with full control for SYSTEM and waits on it
	/// on a background thread.
	/// </summary>
	public static IDisposable Listen()
	{
		var security = new EventWaitHandleSecurity();
		// This descriptor takes effect only when this call creates the event.
		security.AddAccessRule(new EventWaitHandleAccessRule(
			new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
			EventWaitHandleRights.FullControl, AccessControlType.Allow));

		var signal = EventWaitHandleAcl.Create(
			false, EventResetMode.AutoReset, EventName, out var createdNew, security);
		if (!createdNew)
		{
			// Someone else created it first; the security descriptor here was not applied.
			ClientServiceLog.Write("service", L.T("client.svc.log.sasEventExisted"));
		}

		var stop = new ManualResetEvent(false);
		var thread = new Thread(() => Loop(signal, stop)) { IsBackground = true, Name = "ARA SAS" };
		thread.Start();
		return new Listener(signal, stop, thread);
	}

	private static void Loop(EventWaitHandle signal, WaitHandle stop)
	{
		var handles = new WaitHandle[] { signal, stop };
		// WaitAny returns the lowest signalled index. If a request and a stop are both set, the
		// request is served first, and the stop then ends the loop.
		while (WaitHandle.WaitAny(handles) == 0)
		{
			try
			{
				// A policy that is off means SendSAS does nothing at all, and the
				// event then looks exactly like a working one. Worth a line.
				if (!IsPolicyEnabled())
				{
					ClientServiceLog.Write("service", L.T("client.svc.log.sasPolicyOff"));
				}

				// The SAS is sent even when the policy looks off; the policy check only adds the
				// log line.
				SendSAS(asUser: false);
				ClientServiceLog.Write("service", L.T("client.svc.log.sasSent"));
			}
			catch (Exception ex)
			{
				// Nothing to do beyond saying so.
				ClientServiceLog.Write("service", L.T("client.svc.log.sasFailed", ("error", ex.Message)));
			}
		}
	}

	/// <summary>
	/// A missing value counts as 0. Example: a value of 2 gives 2 &amp; 1 = 0, so off, and 3 gives
	/// on.
	/// </summary>
	private static bool IsPolicyEnabled() => ((ReadPolicy() ?? 0) & ServicesBit) != 0;

	/// <summary>The current setting, or null when the value is not there at all.</summary>
	public static int? ReadPolicy()
	{
		using var policy = Registry.LocalMachine.OpenSubKey(PolicyKey);
		// Only a DWORD comes back as an int; any other kind of value reads as null.
		return policy?.GetValue(PolicyValue) is int value ? value : null;
	}

	/// <summary>Switches it on, sets the bit rather than the whole value. Returns what was there.</summary>
	public static int? EnablePolicy()
	{
		var previous = ReadPolicy();
		// Example: previous 2 gives wanted 3. Previous null gives wanted 1, which differs from
		// null, so the value is written.
		var wanted = (previous ?? 0) | ServicesBit;
		if (wanted != previous)
		{
			using var policy = Registry.LocalMachine.CreateSubKey(PolicyKey, writable: true);
			policy.SetValue(PolicyValue, wanted, RegistryValueKind.DWord);
		}

		return previous;
	}

	/// <summary>Puts back what <see cref="EnablePolicy"/> returned, deleting what it created.</summary>
	public static void RestorePolicy(int? previous)
	{
		using var policy = Registry.LocalMachine.OpenSubKey(PolicyKey, writable: true);
		// With no key there is nothing to put back.
		if (policy is null)
		{
			return;
		}

		if (previous is null)
		{
			policy.DeleteValue(PolicyValue, throwOnMissingValue: false);
		}
		else
		{
			policy.SetValue(PolicyValue, previous.Value, RegistryValueKind.DWord);
		}
	}

	private sealed class Listener : IDisposable
	{
		private readonly EventWaitHandle signal;
		private readonly ManualResetEvent stop;
		private readonly Thread thread;

		public Listener(EventWaitHandle signal, ManualResetEvent stop, Thread thread)
		{
			this.signal = signal;
			this.stop = stop;
			this.thread = thread;
		}

		public void Dispose()
		{
			try { stop.Set(); } catch { }
			// stop is set first, so WaitAny returns index 1 and the loop leaves before the handles
			// are disposed.
			thread.Join(TimeSpan.FromSeconds(2));
			signal.Dispose();
			stop.Dispose();
		}
	}
}
