using System.Security.Cryptography.X509Certificates;
using RemoteClient.Services;
using RemoteClient.Services.Audio;
using Shared;

namespace RemoteClient.Service;

/// <summary>
/// The agent the service keeps running in the console session (<see cref="SessionAgentLauncher"/>):
/// shares this session's screen headless from service.json with the service's certificates and
/// device key, follows the input desktop, and accepts every viewer with the file permission the
/// install set. It runs until the service kills it.
/// </summary>
internal static class SessionAgent
{
	private const X509KeyStorageFlags CertFlags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable;

	public static int Run()
	{
		static void Log(string message) => ClientServiceLog.Write("agent", message);
		try
		{
			RunAsync(ClientServiceSettings.Load(), Log, CancellationToken.None).GetAwaiter().GetResult();
			return 0;
		}
		catch (Exception ex)
		{
			// The service logs the exit code and starts a new agent.
			Log(L.T("client.svc.log.agentFailed", ("error", ex.Message)));
			return 1;
		}
	}

	private static async Task RunAsync(ClientServiceSettings settings, Action<string> log, CancellationToken ct)
	{
		using var set = CertificateSet.LoadAvailable(settings.Certificates, CertFlags, out var failed)
			?? throw new InvalidOperationException(L.T("client.svc.log.agentNoCertificates"));
		foreach (var (entry, reason) in failed)
		{
			log(L.T("client.log.certSkipped", ("file", Path.GetFileName(entry.Path)), ("error", reason)));
		}

		using var key = DeviceKey.LoadOrCreate(ClientServiceSettings.Folder, set.FirstLegacy?.Certificate);
		var enrollment = new DeviceEnrollment(key, ClientServiceSettings.Folder, CertFlags, null);
		await using var groups = new GroupMemberships(set, enrollment, () => settings.RelayHost, () => settings.RelayPort, log);
		using var renewal = new DeviceCertificateRenewal(groups.RenewAsync, log, null, null);
		string marker = Path.Join(ClientServiceSettings.Folder, "muted-speakers.txt");
		var endpoints = new EndpointVolumes();
		SpeakerMute.RestoreAfterCrash(endpoints, marker, log);
		using var mute = new SpeakerMute(endpoints, marker, log, true);
		var hosts = new Dictionary<string, HostService>(StringComparer.Ordinal);

		await groups.ResolveAsync(ct);
		for (int tick = 0; !ct.IsCancellationRequested; tick++)
		{
			// A failed registration is retried every 30 s, as in the window.
			if (tick % 6 == 5 && groups.Failures.Count > 0)
			{
				await groups.ResolveAsync(ct);
			}

			foreach (var member in groups.HostingMembers)
			{
				if (!hosts.ContainsKey(member.GroupId))
				{
					var host = CreateHost(settings, member, log, mute);
					hosts[member.GroupId] = host;
					host.Start();
					renewal.Track(member, host);
				}
			}

			foreach (string groupId in renewal.GroupIds)
			{
				await renewal.CheckAsync(groupId, hosts.ContainsKey(groupId)
					? async renewed =>
					{
						await hosts[groupId].StopAsync();
						var host = CreateHost(settings, renewed, log, mute);
						hosts[groupId] = host;
						host.Start();
						return host;
					}
					: null);
			}

			await Task.Delay(TimeSpan.FromSeconds(5), ct);
		}
	}

	/// <summary>A host for one group with the service's quality and permissions; not started.</summary>
	private static HostService CreateHost(ClientServiceSettings settings, GroupMember member, Action<string> log, SpeakerMute? mute)
	{
		return new HostService(member.Identity, message => log("[" + member.GroupName + "] " + message))
		{
			RelayHost = settings.RelayHost,
			RelayPort = settings.RelayPort,
			MaxFps = settings.MaxFps,
			MaxWidth = settings.MaxWidth,
			JpegQuality = settings.JpegQuality,
			IncludeCursor = settings.IncludeCursor,
			AllowInput = settings.AllowInput,
			AllowClipboard = settings.AllowClipboard,
			AllowAudio = settings.AllowAudio,
			AllowTerminal = settings.AllowTerminal,
			AllowTunnels = settings.AllowTunnels,
			AllowDirect = settings.AllowDirect,
			SpeakerMute = mute,
			FollowInputDesktop = true,
			SecureAttention = SecureAttention.Request,
			// Headless at the login screen: no one is there to approve, so the install's file choice decides.
			Approval = _ => Task.FromResult(new SessionApproval(true, settings.AllowFiles)),
		};
	}
}
