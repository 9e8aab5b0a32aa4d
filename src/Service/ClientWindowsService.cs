using System.Diagnostics;
using System.ServiceProcess;
using RemoteClient.Services;
using Shared;

namespace RemoteClient.Service;

/// <summary>
/// The resident presence of the ARA client: a Windows service that keeps a user-session
/// agent running on the active console session at all times.
///
/// It never performs remote-control work itself. The <i>agent</i> is this same executable started in
/// a user session (see <see cref="SessionAgentLauncher"/>); the service only tracks which session is
/// active, keeps one agent running in it, and respawns the agent if it dies.
/// </summary>
internal sealed class ClientWindowsService : ServiceBase
{
	/// <remarks>
	/// Every field below is shared between the ServiceBase callback, the monitor
	/// task and the agent's exit handler.
	/// </remarks>
	private CancellationTokenSource? _cts;
	private Task? _monitor;
	private Process? _agent;
	private readonly object _agentGate = new();
	/// <summary>
	/// -1 means no agent. It never equals a real session id, so the monitor's comparison always
	/// asks for a fresh start.
	/// </summary>
	private int _agentSession = -1;
	private IDisposable? _secureAttention;
	/// <summary>
	/// Read only together with _agent under _agentGate; it is the base for the crash-pacing
	/// lifetime.
	/// </summary>
	private DateTime _agentStartedAt;
	/// <summary>
	/// Touched only by the monitor task; it keeps a repeated identical start failure to one log
	/// line.
	/// </summary>
	private string? _lastProblem;
	/// <summary>
	/// OnStop sets this from another thread while the monitor reads it without the lock.
	/// </summary>
	private volatile bool _stopping;

	public ClientWindowsService()
	{
		ServiceName = ClientServiceManager.Name;
		CanStop = true;
		CanShutdown = true;
		AutoLog = true;
	}

	protected override void OnStart(string[] args)
	{
		ClientServiceLog.Write("service", L.T("client.svc.log.started"));
		// Reset so that a start after an earlier stop runs the monitor loop again.
		_stopping = false;
		try
		{
			// The SAS listener is optional. If it fails, that is logged and the agent is still
			// kept running.
			_secureAttention = SecureAttention.Listen();
		}
		catch (Exception ex)
		{
			ClientServiceLog.Write("service", L.T("client.svc.log.sasUnavailable", ("error", ex.Message)));
		}
		// The monitor gets this local token, so a later start that replaces _cts cannot change
		// what this monitor watches.
		var cts = new CancellationTokenSource();
		_cts = cts;
		_monitor = Task.Run(() => MonitorAsync(cts.Token));
	}

	protected override void OnStop()
	{
		ClientServiceLog.Write("service", L.T("client.svc.log.stopping"));
		_stopping = true;
		var cts = _cts;
		var monitor = _monitor;
		try
		{
			cts?.Cancel();
		}
		catch
		{
		}

		// Kill the agent NOW, not when the monitor notices the cancellation at
		// its next Task.Delay.
		StopAgent();
		var finished = true;
		if (monitor is not null)
		{
			try
			{
				// Kill waits at most 3 s per agent, so the monitor normally exits well inside this
				// bound.
				finished = monitor.Wait(TimeSpan.FromSeconds(10));
			}
			catch
			{
				finished = false;
			}
		}

		// And once more after the monitor has gone, to catch an agent it
		// spawned in the same instant.
		StopAgent();
		try
		{
			_secureAttention?.Dispose();
		}
		catch
		{
		}
		_secureAttention = null;

		// Don't tear down the generation a successor is already running in (a
		// stop that raced a start). Only clear what is still ours, and only
		// dispose a CancellationTokenSource whose monitor has actually exited,
		// disposing one a live monitor is still polling would throw there.
		if (ReferenceEquals(_monitor, monitor))
		{
			_monitor = null;
		}
		if (finished)
		{
			if (ReferenceEquals(_cts, cts))
			{
				_cts = null;
			}
			cts?.Dispose();
		}
	}

	protected override void OnShutdown() => OnStop();

	private async Task MonitorAsync(CancellationToken ct)
	{
		var exePath = Environment.ProcessPath;
		if (string.IsNullOrWhiteSpace(exePath))
		{
			ClientServiceLog.Write("service", L.T("client.svc.log.noExePath"));
			return;
		}

		// A stop during this first pause ends the monitor before any agent exists.
		try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
		catch (OperationCanceledException) { return; }

		while (!ct.IsCancellationRequested && !_stopping)
		{
			try
			{
				// Every step below yields, and OnStop may have cancelled and torn
				// an agent down while this body is mid-step. Check the stop flag
				// between steps so an async continuation cannot launch an agent a
				// service that has been told to stop will never see again.
				if (ct.IsCancellationRequested || _stopping) break;

				// No console session -> no local desktop to control; wait for one
				// to exist.
				if (!SessionAgentLauncher.TryGetActiveConsoleSession(out var session))
				{
					StopAgent();
					// continue skips the 2 s pause at the end of the loop, so this poll runs every
					// 3 s.
					await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
					continue;
				}

				if (TryTakeExitedAgent(out var code, out var lifetime))
				{
					ClientServiceLog.Write("service", L.T("client.svc.log.agentExited", ("code", code), ("seconds", lifetime.TotalSeconds.ToString("0"))));
					// An agent that dies instantly is misconfigured. Pace the
					// respawn so we do not spin.
					if (lifetime < TimeSpan.FromSeconds(10))
					{
						// Example: an agent that lived 4 s adds a 10 s wait, then the 2 s loop
						// pause, so about 12 s pass before the respawn.
						await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
					}
				}

				var needStart = false;
				lock (_agentGate)
				{
					// A session change also counts, because _agentSession holds the session the
					// agent was started in.
					needStart = _agent is null || _agentSession != session;
				}

				if (needStart)
				{
					if (ct.IsCancellationRequested || _stopping) break;

					// Agent missing, exited, or the console session moved: drop it
					// first so only one ARA agent ever runs.
					StopAgent();

					// StopAgent can wait a few seconds for the old tree to die.
					// Re-check before spawning so we cannot launch an agent for a
					// service that has been told to stop.
					if (ct.IsCancellationRequested || _stopping) break;

					var spawned = SessionAgentLauncher.Start(session, exePath);
					if (spawned is null)
					{
						var problem = L.T("client.svc.log.agentStartFailed", ("session", session));
						// An identical failure is logged once, until a successful start clears
						// _lastProblem.
						if (!string.Equals(problem, _lastProblem, StringComparison.Ordinal))
						{
							_lastProblem = problem;
							ClientServiceLog.Write("service", problem);
						}
						// continue skips the trailing 2 s pause, so failed starts are retried
						// every 5 s.
						await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
						continue;
					}

					// If a stop landed while this process was being spawned, stopping
					// must win: kill the agent rather than leaking an unowned process.
					var keepStarted = false;
					lock (_agentGate)
					{
						if (!ct.IsCancellationRequested && !_stopping)
						{
							_agent = spawned;
							_agentSession = session;
							_agentStartedAt = DateTime.UtcNow;
							keepStarted = true;
						}
					}
					if (!keepStarted)
					{
						Kill(spawned);
						break;
					}

					_lastProblem = null;
					ClientServiceLog.Write("service", L.T("client.svc.log.agentRunning", ("session", session), ("pid", spawned.Id)));
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// This applies only to our own token. Any other cancellation falls through to the
				// general handler, and the loop goes on.
				break;
			}
			catch (Exception ex)
			{
				ClientServiceLog.Write("service", L.T("client.svc.log.watchError", ("error", ex)));
			}

			try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
			catch (OperationCanceledException) { break; }
		}

		// Runs on every exit path of the loop, including a break caused by a stop.
		StopAgent();
	}

	/// <summary>
	/// Hands the exited agent off under the same lock that may clear it, so a new
	/// agent already spawned cannot be released here (the handle belongs to that
	/// new process) or killed elsewhere by a check done a moment ago.
	/// </summary>
	private bool TryTakeExitedAgent(out int exitCode, out TimeSpan lifetime)
	{
		exitCode = 0;
		lifetime = TimeSpan.Zero;
		Process? exited = null;
		lock (_agentGate)
		{
			if (_agent is null)
			{
				return false;
			}

			bool gone;
			try
			{
				gone = _agent.HasExited;
			}
			catch
			{
				// A handle that cannot be queried counts as exited, so it is dropped and a new
				// agent is started.
				gone = true;
			}
			if (!gone)
			{
				return false;
			}

			exited = _agent;
			try
			{
				// The exit code stays 0 when it cannot be read.
				exitCode = exited.ExitCode;
			}
			catch
			{
			}
			lifetime = DateTime.UtcNow - _agentStartedAt;
			_agent = null;
			_agentSession = -1;
		}

		// The handle is disposed outside the lock; no other code can reach it any more.
		exited.Dispose();
		return true;
	}

	private void StopAgent()
	{
		Process? local;
		lock (_agentGate)
		{
			// The agent is taken and cleared in one locked step, so only one of OnStop and the
			// monitor ever kills a given process.
			local = _agent;
			_agent = null;
			_agentSession = -1;
		}
		if (local is null)
		{
			return;
		}

		Kill(local);
	}

	private static void Kill(Process agent)
	{
		try
		{
			if (!agent.HasExited)
			{
				ClientServiceLog.Write("service", L.T("client.svc.log.agentStopping", ("pid", agent.Id)));
				agent.Kill(entireProcessTree: true);
				// Stay short of the 10 s the stop waits for the monitor.
				agent.WaitForExit(3000);
			}
		}
		catch
		{
		}
		finally
		{
			// The handle is always disposed, even when the kill throws; callers must not use it
			// afterwards.
			agent.Dispose();
		}
	}
}

internal static class ClientWindowsServiceHost
{
	public static int Run()
	{
		ServiceBase.Run(new ClientWindowsService());
		return 0;
	}
}
