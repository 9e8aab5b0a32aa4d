/*
 * Installs, starts, stops and removes a Windows service that runs a copied client executable as
 * LocalSystem, handing the privileged part to an elevated copy of the running process. An
 * unelevated caller packs the settings and freshly password-protected certificates into a
 * temporary JSON request, relaunches this executable with runas and a command flag, and reads back
 * a message from a result file. That elevated process dispatches through ExecuteCommand. Install
 * stops any old service and agents, hardens the service folders, moves untrusted leftovers aside
 * and writes certificates, device key and settings. It then copies the binaries, registers the
 * service with sc.exe, adds firewall rules and starts it. Folder preparation and cleanup take a
 * ServiceFolderOps bundle, and RealOps supplies the real ACL and ownership calls.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using Shared;
using RemoteClient.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RemoteClient.Service;

internal static partial class ClientServiceManager
{
    /// <summary>
    /// Serves as the service name, as the required executable file name (Name.exe) and as the
    /// process name searched by StopLeftoverAgents.
    /// </summary>
    public const string Name = "ARA-Client";
    public static string DisplayName => L.T("client.svc.displayName");
    public static string Description => L.T("client.svc.description");
    /// <summary>
    /// The service runs from a bin folder under the settings folder. ServiceExePath is what sc.exe
    /// registers, what the firewall rule names, and what leftover agents are matched against.
    /// </summary>
    private static string ServiceBinaryFolder => Path.Combine(ClientServiceSettings.Folder, "bin");
    private static string ServiceExePath => Path.Combine(ServiceBinaryFolder, $"{Name}.exe");

    /// <summary>
    /// Upper bound, 64 * 1024 = 65536 bytes, passed to ReadPlainFile when an existing identity file
    /// is read for migration.
    /// </summary>
    private const int MaxIdentityFileLength = 64 * 1024;
    /// <summary>
    /// Both the TCP and UDP rules share this name, so the single delete by name in
    /// RemoveFirewallRule removes them together.
    /// </summary>
    private const string FirewallRuleName = "ARA Client (direct)";

    /// <summary>
    /// Checks the current process token for the Administrators role, so it reports whether this
    /// process itself runs with administrator rights.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }


    /// <summary>
    /// Unlike TryQueryState, any failure to ask the service manager is read as "not installed"
    /// here, so callers that loop or branch on it treat an unknown state as absent.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var controller = new ServiceController(Name);
            // Reading Status makes the controller query the service manager. That query is what
            // throws when the service does not exist.
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Asks SCM whether the service exists and how it runs. 1060 (ERROR_SERVICE_DOES_NOT_EXIST) is
    /// a real "absent" answer; every other failure returns false, so the state stays unknown rather
    /// than being guessed as "absent".
    /// </summary>
    public static bool TryQueryState(out bool installed, out ServiceControllerStatus? status)
    {
        // Both outputs are set before the try so every path, including the 1060 answers that
        // return true, leaves them defined: installed false and status null.
        installed = false;
        status = null;
        try
        {
            using var controller = new ServiceController(Name);
            status = controller.Status;
            installed = true;
            return true;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 })
        {
            // ServiceController wraps the SCM error; only 1060 is a definite absent answer.
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1060)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs in the unelevated caller. It validates, exports the loaded certificates, writes the
    /// request, waits for the elevated install and then reports which configured entries were left
    /// out.
    /// </summary>
    public static async Task<ServiceActionResult> EnableAsync(
        CertificateSet certificates, IEnumerable<CertificateEntry> configured, ClientServiceSettings settings,
        Action<string>? log = null)
    {
        // RunElevatedAsync relaunches Environment.ProcessPath, so this is checked before any file
        // is written.
        if (!IsClientExecutable(Environment.ProcessPath))
        {
            return Fail(L.T("client.svc.needPublished"));
        }

        // A single item without a private key fails the whole call before anything is exported.
        if (certificates.Items.Any(i => !i.Identity.Certificate.HasPrivateKey))
        {
            return Fail(L.T("client.svc.needPrivateKey"));
        }

        // Each call gets its own random names in the temp folder, so parallel calls cannot read
        // each other's files. Both files are deleted in the finally block.
        var requestPath = Path.Combine(Path.GetTempPath(), $"ara-client-service-{Guid.NewGuid():N}.json");
        var resultPath = Path.Combine(Path.GetTempPath(), $"ara-client-service-{Guid.NewGuid():N}.txt");
        try
        {
            var request = new InstallRequest
            {
                RelayHost = settings.RelayHost,
                RelayPort = settings.RelayPort,
                Certificates = ExportCertificates(certificates),
                MaxFps = settings.MaxFps,
                MaxWidth = settings.MaxWidth,
                JpegQuality = settings.JpegQuality,
                IncludeCursor = settings.IncludeCursor,
                AllowInput = settings.AllowInput,
                AllowFiles = settings.AllowFiles,
                AllowClipboard = settings.AllowClipboard,
                AllowAudio = settings.AllowAudio,
                AllowTerminal = settings.AllowTerminal,
                AllowTunnels = settings.AllowTunnels,
                AllowDirect = settings.AllowDirect,
                Language = settings.Language
            };
            // The request carries PFX data and protected passwords. Install deletes it right after
            // reading it, and the finally block here deletes it again in case that did not happen.
            File.WriteAllBytes(requestPath, Json.Serialize(request));
            log?.Invoke(L.T("client.svc.installing"));
            // The request path is quoted for the command line. RunElevatedAsync appends the quoted
            // --result path itself.
            var result = await RunElevatedAsync($"--service-install --request \"{requestPath}\"", resultPath)
                .ConfigureAwait(false);
            // Computed whether or not the elevated run succeeded. The `with` copy keeps its
            // Success and Message and only adds the list.
            var notCopied = NotCopiedNames(configured, certificates);
            if (notCopied.Count > 0)
            {
                log?.Invoke(L.T("client.svc.notCopied", ("names", string.Join(", ", notCopied))));
            }
            return result with { NotCopied = notCopied };
        }
        catch (Exception ex)
        {
            // Catches failures from exporting, serializing or writing the request.
            // RunElevatedAsync turns its own errors into results and does not throw.
            return Fail(L.T("client.svc.prepareFailed", ("error", ex.Message)));
        }
        finally
        {
            // A delete failure is ignored. The request may already be gone, because the elevated
            // Install deletes it.
            try { File.Delete(requestPath); } catch { }
            try { File.Delete(resultPath); } catch { }
        }
    }

    /// <summary>
    /// Needs no request file, only a result file for the elevated process's message.
    /// </summary>
    public static async Task<ServiceActionResult> DisableAsync(Action<string>? log = null)
    {
        log?.Invoke(L.T("client.svc.removing"));
        var resultPath = Path.Combine(Path.GetTempPath(), $"ara-client-service-{Guid.NewGuid():N}.txt");
        try
        {
            return await RunElevatedAsync("--service-uninstall", resultPath).ConfigureAwait(false);
        }
        finally
        {
            try { File.Delete(resultPath); } catch { }
        }
    }

    /// <summary>
    /// Configured bundles that were not among the loaded certificates handed to the elevated
    /// process, named by their group or, failing that, by their file name.
    /// </summary>
    internal static IReadOnlyList<string> NotCopiedNames(
        IEnumerable<CertificateEntry> configured, CertificateSet certificates)
    {
        // Matches by reference, so an entry counts as loaded only if the very same
        // CertificateEntry object backs a loaded item. For example, with configured A, B, C and
        // items loaded from A and C, only B is reported.
        var loaded = certificates.Items.Select(i => i.Entry).ToHashSet(ReferenceEqualityComparer.Instance);
        var notCopied = new List<string>();
        // A blank or whitespace group name falls back to the file name of the entry's path.
        notCopied.AddRange(configured.Where(e => !loaded.Contains(e))
            .Select(e => !string.IsNullOrWhiteSpace(e.GroupName) ? e.GroupName : Path.GetFileName(e.Path)));
        return notCopied;
    }

    /// <summary>
    /// Each item gets its own random password. The PFX (certificate plus CA) is encrypted with it,
    /// and the password travels only in the form produced by Dpapi.ProtectMachine, which the
    /// elevated side reverses with Dpapi.UnprotectAny in WriteCertificates.
    /// </summary>
    internal static List<InstallCertificate> ExportCertificates(CertificateSet certificates)
    {
        var result = new List<InstallCertificate>();
        foreach (var item in certificates.Items)
        {
            var entry = item.Entry;
            var identity = item.Identity;
            // 24 random bytes give a 32-character Base64 password.
            var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            result.Add(new InstallCertificate
            {
                PfxBase64 = Convert.ToBase64String(Shared.Certificates.ExportPfx(identity.Certificate, identity.Ca, password)),
                ProtectedPassword = Convert.ToBase64String(Dpapi.ProtectMachine(Encoding.UTF8.GetBytes(password), "ARA machine")),
                OutgoingOnly = entry.OutgoingOnly,
                GroupId = entry.GroupId,
                GroupName = entry.GroupName
            });
        }
        return result;
    }

    /// <summary>
    /// All existing *.pfx files are deleted first, so a smaller set does not leave stale files. The
    /// new files are named by list position (0.pfx, 1.pfx, ...), so the order of the request fixes
    /// the file names.
    /// </summary>
    internal static List<CertificateEntry> WriteCertificates(IReadOnlyList<InstallCertificate> certificates, string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var old in Directory.GetFiles(folder, "*.pfx"))
        {
            File.Delete(old);
        }

        var result = new List<CertificateEntry>();
        for (var i = 0; i < certificates.Count; i++)
        {
            var item = certificates[i];
            // Invariant culture keeps the file name plain digits whatever the system culture is.
            var path = Path.Combine(folder, i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".pfx");
            DeviceKey.WriteAtomic(path, Convert.FromBase64String(item.PfxBase64));
            var entry = new CertificateEntry
            {
                Path = path,
                OutgoingOnly = item.OutgoingOnly,
                GroupId = item.GroupId,
                GroupName = item.GroupName
            };
            // The DPAPI-protected password is decoded back to the UTF-8 text chosen in
            // ExportCertificates and set on the entry with remember: true.
            entry.SetPassword(Encoding.UTF8.GetString(Dpapi.UnprotectAny(Convert.FromBase64String(item.ProtectedPassword))), remember: true);
            result.Add(entry);
        }
        return result;
    }

    /// <summary>
    /// Only the file name is compared, ignoring case, so a file named Name.exe passes from any
    /// folder.
    /// </summary>
    private static bool IsClientExecutable(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetFileName(path), $"{Name}.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entry point of the elevated process. The message is written to the result file for success
    /// and failure alike, and the exit code (0 success, 1 failure) is what RunElevatedAsync falls
    /// back on when no message arrives.
    /// </summary>
    public static int ExecuteCommand(string command, string? requestPath, string? resultPath)
    {
        var result = command switch
        {
            "--service-install" => Install(requestPath),
            "--service-uninstall" => Uninstall(),
            "--service-start" => Start(),
            "--service-stop" => Stop(),
            _ => Fail(L.T("client.svc.unknownCommand"))
        };
        // Unknown flags also produce a failure message here, so the caller never waits on an empty
        // result.
        WriteResult(resultPath, result.Message);
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// Order matters throughout: the old service and agents are stopped before their files change,
    /// an existing device key is read before its folder may be moved aside, and settings are saved
    /// before the service is registered and started.
    /// </summary>
    private static ServiceActionResult Install(string? requestPath)
    {
        if (!IsElevated)
        {
            return Fail(L.T("svc.needAdminInstall"));
        }
        if (string.IsNullOrWhiteSpace(requestPath) || !File.Exists(requestPath))
        {
            return Fail(L.T("client.svc.noRequest"));
        }

        // This is the elevated copy of the client. Its own folder is what CopyApplication copies
        // into the service's bin folder.
        var source = Environment.ProcessPath;
        if (!IsClientExecutable(source))
        {
            return Fail(L.T("client.svc.needPublishedInstall"));
        }
        // If the process path has no directory part, the application base directory is used as the
        // copy source.
        var sourceFolder = Path.GetDirectoryName(source) ?? AppContext.BaseDirectory;
        try
        {
            var request = Json.Deserialize<InstallRequest>(File.ReadAllBytes(requestPath));
            // Deleted as soon as it is read, because it holds certificate data. A failure is
            // ignored here, since EnableAsync deletes it again.
            try { File.Delete(requestPath); } catch { }
            if (request.Certificates.Count == 0)
            {
                return Fail(L.T("client.svc.noCertificates"));
            }

            // A registered service is stopped and deleted first. Its running binary and open files
            // would otherwise block the folder work and the copy below.
            if (IsInstalled())
            {
                StopAndDelete(TimeSpan.FromSeconds(30));
            }
            // Kills stray processes started from the service binary that outlive the service.
            StopLeftoverAgents();
            var paths = ServicePaths.Current;
            // Read before PrepareServiceFolders, which may move the folder aside. It is null when
            // no readable key is there. The using disposes the key at the end of the try block.
            using var legacy = DeviceKey.TryReadForMigration(paths.Folder, path =>
                ServiceFolderSecurity.ReadPlainFile(path, MaxIdentityFileLength));
            // Certificates first: creating the key needs a CA, which this request may be bringing.
            PrepareServiceFolders(paths, RealOps);
            // An existing key is written back into the freshly prepared folder, so the device
            // keeps its identity across reinstalls.
            if (legacy != null)
            {
                WriteDeviceIdentity(paths.Folder, legacy, ServiceFolderSecurity.DefaultTrusted);
            }

            // The certificates are written before a new key is created, because NewDeviceKey loads
            // them from these entries.
            var certificates = WriteCertificates(request.Certificates, ClientServiceSettings.CertificatesFolder);
            if (legacy == null)
            {
                // The first service has to hold one identity key: we are always elevated here, so
                // the key can be created and made to LocalSystem directly, without the service.
                using var key = NewDeviceKey(certificates);
                WriteDeviceIdentity(paths.Folder, key, ServiceFolderSecurity.DefaultTrusted);
                ClientServiceLog.Write("install", L.T("client.svc.log.keyCreated"));
            }

            // The settings are built from the request alone. Earlier saved settings are only
            // consulted for the secure attention policy.
            var settings = new ClientServiceSettings
            {
                RelayHost = request.RelayHost,
                RelayPort = request.RelayPort,
                MaxFps = request.MaxFps,
                MaxWidth = request.MaxWidth,
                JpegQuality = request.JpegQuality,
                IncludeCursor = request.IncludeCursor,
                AllowInput = request.AllowInput,
                AllowFiles = request.AllowFiles,
                AllowClipboard = request.AllowClipboard,
                AllowAudio = request.AllowAudio,
                AllowTerminal = request.AllowTerminal,
                AllowTunnels = request.AllowTunnels,
                AllowDirect = request.AllowDirect,
                Language = request.Language
            };
            settings.SetCertificates(certificates);
            // Must run before Save. It loads the previously saved settings to find a remembered
            // policy value, and once Save has run, Load would return these new settings instead.
            EnableSecureAttentionPolicy(settings);
            settings.Save();
            // The file at CertificatePath is deleted after the certificate list is saved. A
            // failure is ignored.
            try { File.Delete(ClientServiceSettings.CertificatePath); } catch { }
            // The trust check passed here rejects any destination folder that is not an
            // admin-owned real folder.
            CopyApplication(sourceFolder, ServiceBinaryFolder,
                path => ProtectedFolder.IsAdminOwnedRealFolder(path));

            var serviceExe = ServiceExePath;
            // ArgumentList passes "binPath=" and its value as separate arguments, which is the
            // spacing sc.exe expects. The service starts automatically and runs the copied
            // executable with --service as LocalSystem.
            var created = Run("sc.exe",
            [
                "create", Name,
                "binPath=", $"\"{serviceExe}\" --service",
                "start=", "auto",
                "DisplayName=", DisplayName,
                "obj=", "LocalSystem"
            ]);
            if (created.Code != 0)
            {
                // The tool's output is appended to the failure text. This early return does not
                // pass through the cleanup in the catch block.
                return Fail(L.T("svc.createFailed", ("code", created.Code)) + "\n" + created.Output);
            }
            // The exit code of the description call is not checked, so a failure there does not
            // stop the install.
            Run("sc.exe", ["description", Name, Description]);
            AddFirewallRule(serviceExe, settings.AllowDirect);
            // Recovery: restart after 5 s, 10 s and 30 s, with the failure count reset after 86400
            // s (one day).
            Run("sc.exe", ["failure", Name, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/30000"]);
            // WaitForStatus throws once the 30 seconds pass. That lands in the catch below with
            // the service still registered, so its files are left in place.
            using (var controller = new ServiceController(Name))
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }

            return Ok(L.T("client.svc.installed",
                ("name", DisplayName), ("server", $"{settings.RelayHost}:{settings.RelayPort}"),
                ("count", certificates.Count), ("exe", serviceExe), ("dir", ClientServiceSettings.Folder)));
        }
        catch (Exception ex)
        {
            // Cleanup happens only when no service is registered. A cleanup error is reported in
            // the message instead of hiding the install error, and the finally block still removes
            // the firewall rule.
            var cleanup = "";
            // Never remove an already registered service's files.
            if (!IsInstalled())
            {
                try
                {
                    try
                    {
                        cleanup = QuarantinedMessage(CleanUpServiceData(ServicePaths.Current, RealOps, RestoreSecureAttentionPolicy));
                    }
                    catch (Exception cleanupException)
                    {
                        cleanup = Environment.NewLine + L.T("client.svc.cleanupFailed", ("error", cleanupException.Message));
                    }
                }
                finally
                {
                    RemoveFirewallRule();
                }
            }
            // The last lines of the newest service log are appended so the cause is visible to the
            // caller.
            return Fail(L.T("svc.installFailed", ("error", ex.Message)) + cleanup + Environment.NewLine + LogTail());
        }
    }

    /// <summary>
    /// The service is deleted first, then its agents, then its data. The firewall rule is removed
    /// in the finally block whether or not anything above failed.
    /// </summary>
    private static ServiceActionResult Uninstall()
    {
        if (!IsElevated)
        {
            return Fail(L.T("svc.needAdminUninstall"));
        }

        try
        {
            if (IsInstalled())
            {
                StopAndDelete(TimeSpan.FromSeconds(30));
            }
            // Certificates, logs and agents are removed afterwards: a live child process keeps
            // files open and would block (or partially fail) cleanup underneath its own feet.
            StopLeftoverAgents();
            // RestoreSecureAttentionPolicy is passed as the undo step. CleanUpServiceData calls it
            // before deleting the settings file it reads from.
            var removed = CleanUpServiceData(ServicePaths.Current, RealOps, RestoreSecureAttentionPolicy);
            return Ok(L.T("client.svc.uninstalled", ("name", DisplayName)) + QuarantinedMessage(removed));
        }
        catch (Exception ex)
        {
            return Fail(L.T("svc.uninstallFailed", ("error", ex.Message)));
        }
        finally
        {
            RemoveFirewallRule();
        }
    }

    /// <summary>
    /// The certificates are loaded exportable but with ephemeral keys, so their private keys are
    /// not persisted by this load. The first legacy certificate, or null when none was loaded, is
    /// handed to DeviceKey.CreateNew.
    /// </summary>
    private static DeviceKey NewDeviceKey(IReadOnlyList<CertificateEntry> entries)
    {
        using var local = CertificateSet.LoadAvailable(entries, X509KeyStorageFlags.Exportable
            | X509KeyStorageFlags.EphemeralKeySet, out _);
        return DeviceKey.CreateNew(local?.FirstLegacy?.Certificate);
    }

    /// <summary>
    /// Enables the secure attention policy and remembers the previous value for uninstall. A value
    /// remembered by an earlier installation is kept.
    /// </summary>
    private static void EnableSecureAttentionPolicy(ClientServiceSettings settings)
    {
        // The value to restore is kept from an earlier managed install if there was one. For
        // example, on a reinstall EnablePolicy returns the value the first install already set,
        // and recording that would make uninstall restore the enabled state instead of the
        // original one.
        try
        {
            var previous = ClientServiceSettings.Load();
            var old = SecureAttention.EnablePolicy();
            settings.SasPolicyManaged = true;
            settings.SasPolicyPrevious = previous is { SasPolicyManaged: true } ? previous.SasPolicyPrevious : old;
        }
        catch (Exception ex)
        {
            ClientServiceLog.Write("install", L.T("client.svc.log.sasPolicyFailed", ("error", ex.Message)));
        }
    }

    /// <summary>Shown after uninstall or a failed install so the moved old state is not a mystery anymore.</summary>
    private static string QuarantinedMessage(IReadOnlyList<string> quarantined)
    {
        // An empty list adds nothing. Otherwise a note line is followed by one moved path per
        // line.
        return quarantined.Count == 0
            ? ""
            : Environment.NewLine + L.T("client.svc.quarantined", ("note", QuarantineNote)) + Environment.NewLine
                + string.Join(Environment.NewLine, quarantined);
    }

    /// <summary>
    /// Restores only when the saved settings say this install changed the policy. Errors are
    /// logged, never thrown, so uninstall cleanup continues.
    /// </summary>
    private static void RestoreSecureAttentionPolicy()
    {
        try
        {
            var settings = ClientServiceSettings.Load();
            if (settings is { SasPolicyManaged: true })
            {
                SecureAttention.RestorePolicy(settings.SasPolicyPrevious);
            }
        }
        catch (Exception ex)
        {
            ClientServiceLog.Write("install", L.T("client.svc.log.sasRestoreFailed", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// An inbound firewall rule for the exact service binary (the port is dynamic, so a program
    /// rule is used). Removed with the service.
    /// </summary>
    private static void AddFirewallRule(string serviceExe, bool enabled)
    {
        // The old rules are removed first, so a reinstall never duplicates them. With direct
        // connections disabled, no rule remains at all.
        RemoveFirewallRule();
        if (!enabled)
        {
            return;
        }
        // Each protocol gets its own rule. A failing netsh call is logged and the install
        // continues.
        foreach (var protocol in new[] { "TCP", "UDP" })
        {
            var result = Run("netsh.exe", ["advfirewall", "firewall", "add", "rule",
                $"name={FirewallRuleName}", "dir=in", "action=allow", $"protocol={protocol}",
                $"program={serviceExe}", "enable=yes", "profile=any"]);
            if (result.Code != 0)
            {
                ClientServiceLog.Write("install", L.T("client.svc.log.firewallFailed",
                    ("protocol", protocol), ("output", result.Output)));
            }
        }
    }

    private static void RemoveFirewallRule()
    {
        // Both the exit code and any failure to start netsh are ignored. Nothing may exist to
        // delete.
        try { Run("netsh.exe", ["advfirewall", "firewall", "delete", "rule", $"name={FirewallRuleName}"]); }
        catch { }
    }

    /// <summary>
    /// Ends processes named like the service whose executable is the service binary, including
    /// their child processes.
    /// </summary>
    private static void StopLeftoverAgents()
    {
        var expected = ServiceExePath;
        foreach (var process in Process.GetProcessesByName(Name))
        {
            try
            {
                // The elevated installer is itself Name.exe, so it would otherwise match and kill
                // itself.
                if (process.Id == Environment.ProcessId)
                {
                    continue;
                }
                string? path;
                // MainModule can throw for processes this one cannot inspect. Such processes are
                // skipped, not killed.
                try { path = process.MainModule?.FileName; }
                catch { continue; }
                // A client started from any other folder, such as the user's own copy, is left
                // running.
                if (!string.Equals(path, expected, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Waits up to 3 seconds. Errors from killing are swallowed, and the finally block
                // disposes every process handle.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Does nothing if the service is already running. A start that is not Running within 30
    /// seconds throws and becomes a failure result.
    /// </summary>
    private static ServiceActionResult Start()
    {
        if (!IsElevated)
        {
            return Fail(L.T("svc.needAdminStart"));
        }
        try
        {
            using var controller = new ServiceController(Name);
            if (controller.Status != ServiceControllerStatus.Running)
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            return Ok(L.T("svc.running"));
        }
        catch (Exception ex)
        {
            return Fail(L.T("svc.startFailed", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Does nothing if the service is already stopped. Otherwise it waits up to 30 seconds for
    /// Stopped, and a timeout becomes a failure result.
    /// </summary>
    private static ServiceActionResult Stop()
    {
        if (!IsElevated)
        {
            return Fail(L.T("svc.needAdminStop"));
        }
        try
        {
            using var controller = new ServiceController(Name);
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            return Ok(L.T("svc.stopped"));
        }
        catch (Exception ex)
        {
            return Fail(L.T("svc.stopFailed", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// The runas verb needs UseShellExecute, so no output can be redirected. The elevated process
    /// reports back only through the result file and its exit code.
    /// </summary>
    private static async Task<ServiceActionResult> RunElevatedAsync(string arguments, string resultPath)
    {
        var executable = Environment.ProcessPath;
        if (!IsClientExecutable(executable))
        {
            return Fail(L.T("client.svc.needPublishedOp"));
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments + $" --result \"{resultPath}\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return Fail(L.T("svc.elevateFailed"));
            }
            await process.WaitForExitAsync().ConfigureAwait(false);
            // The elevated process's own message wins. Without one, the exit code picks a generic
            // text, for example "failed" with code 1 when the result file was never written.
            var message = File.Exists(resultPath)
                ? (await File.ReadAllTextAsync(resultPath).ConfigureAwait(false)).Trim()
                : string.Empty;
            var ok = process.ExitCode == 0;
            return new ServiceActionResult(ok, message.Length > 0 ? message :
                ok ? L.T("svc.opDone") : L.T("svc.opFailed", ("code", process.ExitCode)), null);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 code for a cancelled operation, which is what Process.Start raises
            // when the UAC prompt is declined.
            return Fail(L.T("svc.uacCancelled"));
        }
        catch (Exception ex)
        {
            return Fail(L.T("svc.opError", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Waits out a pending start or stop first, then stops the service. Each WaitForStatus throws
    /// on timeout, and that aborts the caller.
    /// </summary>
    private static void StopAndDelete(TimeSpan timeout)
    {
        using (var controller = new ServiceController(Name))
        {
            if (controller.Status == ServiceControllerStatus.StartPending)
            {
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
            if (controller.Status == ServiceControllerStatus.StopPending)
            {
                controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }
        // A non-zero exit from the delete throws, so Install and Uninstall never continue with a
        // service that could not be deleted.
        var deleted = Run("sc.exe", ["delete", Name]);
        if (deleted.Code != 0)
        {
            throw new InvalidOperationException(
                L.T("svc.deleteFailed", ("code", deleted.Code), ("output", deleted.Output)));
        }

        // The service manager may keep the entry until open handles close, so it polls every 250
        // ms, at most 120 times with 30 seconds. It returns without error even if the service is
        // still listed at the deadline.
        var deadline = DateTime.UtcNow.Add(timeout);
        while (DateTime.UtcNow < deadline && IsInstalled())
        {
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Any error, including a missing path, counts as "not a reparse point".
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only reads logs when both the settings folder and the log folder are admin-owned real
    /// folders. It takes the client-*.log file whose name sorts last and returns its final 10
    /// lines. Any error yields an empty string.
    /// </summary>
    private static string LogTail()
    {
        try
        {
            var folder = ClientServiceSettings.LogFolder;
            if (!ProtectedFolder.IsAdminOwnedRealFolder(ClientServiceSettings.Folder)
                || !ProtectedFolder.IsAdminOwnedRealFolder(folder))
            {
                return string.Empty;
            }
            var file = Directory.GetFiles(folder, "client-*.log").OrderByDescending(f => f).FirstOrDefault();
            if (file == null)
            {
                return string.Empty;
            }
            var lines = File.ReadAllLines(file);
            return L.T("svc.logTail") + "\n" + string.Join(Environment.NewLine, lines.TakeLast(10));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Each argument goes through ArgumentList, so values with spaces are quoted per argument.
    /// Standard output is read to the end before standard error, and the two are returned joined
    /// and trimmed.
    /// </summary>
    private static (int Code, string Output) Run(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(L.T("svc.cantRun", ("file", fileName)));
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    /// <summary>
    /// Without a path nothing is written. Write errors are swallowed, and the caller then falls
    /// back to the exit code.
    /// </summary>
    private static void WriteResult(string? path, string message)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try { File.WriteAllText(path, message); }
        catch { }
    }

    private static ServiceActionResult Ok(string message) => new(true, message, null);

    private static ServiceActionResult Fail(string message) => new(false, message, null);

    /// <summary>
    /// A new bundle is built on each access, wiring folder preparation and cleanup to the real ACL,
    /// ownership and logging calls.
    /// </summary>
    private static ServiceFolderOps RealOps => new()
    {
        Secure = (path, kind) => ServiceFolderSecurity.Secure(path, kind, ServiceFolderSecurity.DefaultTrusted,
            owner => ProtectedFolder.IsTrustedOwner(owner)),
        IsHardened = path => ServiceFolderSecurity.IsHardened(path, ServiceFolderSecurity.DefaultTrusted),
        TakeOwnership = path =>
        {
            // takeown assigns the object's owner, it does not grant access: LocalSystem gets into
            // the folder through the ACL only.
            try { Run("takeown.exe", ["/f", path, "/a"]); }
            catch
            {
            }
        },
        IsAdminOwnedRealFolder = ProtectedFolder.IsAdminOwnedRealFolder,
        Log = message => ClientServiceLog.Write("install", message)
    };

    internal static string QuarantineNote => L.T("client.svc.quarantineNote");

    /// <summary>
    /// Only ever produced by <see cref="Quarantine"/>: cleanup must be able to tell an owned
    /// “moved out” item apart from anything else in the folder.
    /// </summary>
    [GeneratedRegex(@"^(certs|logs|bin|devices)\.old-[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex QuarantinedNamePattern();

    internal static bool IsQuarantinedName(string name) => QuarantinedNamePattern().IsMatch(name);

    /// <summary>
    /// Moves an untrusted old item out of the fixed name by appending ".old-" and a GUID. Items that
    /// are not reparse points are taken into ownership first. A failed move is retried once.
    /// </summary>
    internal static string Quarantine(string path, ServiceFolderOps ops)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) == 0)
        {
            ops.TakeOwnership(path);
        }
        var isDir = (attributes & FileAttributes.Directory) != 0;
        for (var attempt = 0; ; attempt++)
        {
            var destination = $"{path}.old-{Guid.NewGuid():N}";
            try
            {
                if (isDir)
                {
                    Directory.Move(path, destination);
                }
                else
                {
                    File.Move(path, destination);
                }
                return destination;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 1)
                {
                    throw new InvalidOperationException(
                        L.T(ex is UnauthorizedAccessException ? "client.svc.cantMoveDenied" : "client.svc.cantMoveInUse",
                            ("path", path), ("error", ex.Message)), ex);
                }
            }
        }
    }

    /// <summary>
    /// GetAttributes works for files, folders and links alike. Only not-found errors mean "absent";
    /// access errors propagate to the caller.
    /// </summary>
    private static bool Exists(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// A folder counts as trusted only if it is a real admin-owned folder and also has the hardened
    /// ACL.
    /// </summary>
    private static bool IsTrustedFolder(string path, ServiceFolderOps ops)
        => ops.IsAdminOwnedRealFolder(path) && ops.IsHardened(path);

    /// <summary>
    /// Ownership is taken only of an existing real folder that is not admin-owned. The root ACL is
    /// applied in every case.
    /// </summary>
    private static void SecureRoot(ServicePaths paths, ServiceFolderOps ops)
    {
        if (Exists(paths.Root) && !IsReparsePoint(paths.Root) && !ops.IsAdminOwnedRealFolder(paths.Root))
        {
            ops.TakeOwnership(paths.Root);
        }
        ops.Secure(paths.Root, FolderAcl.Root);
    }

    /// <summary>
    /// Logs, Certs and Devices are moved aside whenever they exist, trusted or not. The whole
    /// Folder and Bin are moved only when untrusted, so a trusted bin is kept and overwritten by
    /// the copy. Only after that are the ACLs applied to the subfolders.
    /// </summary>
    internal static IReadOnlyList<string> PrepareServiceFolders(ServicePaths paths, ServiceFolderOps ops)
    {
        SecureRoot(paths, ops);

        // Everything untrusted moves away first, so nothing found there is trusted afterwards.
        var quarantined = new List<string>();
        if (Exists(paths.Folder) && !IsTrustedFolder(paths.Folder, ops))
        {
            quarantined.Add(Quarantine(paths.Folder, ops));
        }
        ops.Secure(paths.Folder, FolderAcl.Private);
        foreach (var old in new[] { paths.Logs, paths.Certs, paths.Devices })
        {
            if (Exists(old))
            {
                quarantined.Add(Quarantine(old, ops));
            }
        }
        if (Exists(paths.Bin) && !IsTrustedFolder(paths.Bin, ops))
        {
            quarantined.Add(Quarantine(paths.Bin, ops));
        }

        // Reparse points left in the folder are fatal: they would be trusted afterwards.
        EnsureNoReparsePointsShallow(paths.Folder);
        foreach (var folder in new[] { paths.Bin, paths.Certs, paths.Logs })
        {
            ops.Secure(folder, FolderAcl.Private);
        }
        ops.Secure(paths.Devices, FolderAcl.Devices);

        foreach (var item in quarantined)
        {
            ops.Log(L.T("client.svc.log.previousMoved", ("path", item), ("note", QuarantineNote)));
        }
        return quarantined;
    }

    /// <summary>
    /// The key's adopted legacy certificate, if any, is written beside the protected key. Without
    /// one, a stale legacy file is deleted, so the folder never pairs a new key with an old
    /// certificate.
    /// </summary>
    internal static void WriteDeviceIdentity(string folder, DeviceKey key, IReadOnlyList<SecurityIdentifier> trusted)
    {
        var legacyCer = Path.Combine(folder, DeviceKey.LegacyFileName);
        var adopted = key.AdoptedLegacy;
        if (adopted != null)
        {
            ServiceFolderSecurity.WriteSharedFile(legacyCer, adopted.RawData, trusted);
        }
        else
        {
            File.Delete(legacyCer);
        }

        ServiceFolderSecurity.WriteSharedFile(Path.Combine(folder, DeviceKey.KeyFileName),
            key.ProtectedKey(), trusted);
    }

    /// <summary>
    /// A missing Folder returns at once, without calling undoSystemChanges. An untrusted Folder
    /// throws rather than having anything inside it deleted. Untrusted Logs, Certs and Bin are
    /// moved aside, so the recursive deletes below only reach trusted folders. Logs and Devices are
    /// never deleted.
    /// </summary>
    internal static IReadOnlyList<string> CleanUpServiceData(ServicePaths paths, ServiceFolderOps ops, Action undoSystemChanges)
    {
        SecureRoot(paths, ops);
        if (!Exists(paths.Folder))
        {
            return Array.Empty<string>();
        }
        if (!IsTrustedFolder(paths.Folder, ops))
        {
            throw new InvalidOperationException(
                L.T("client.svc.untrustedFolder", ("path", paths.Folder)));
        }

        var quarantined = new List<string>();
        foreach (var folder in new[] { paths.Logs, paths.Certs, paths.Bin })
        {
            if (Exists(folder) && !IsTrustedFolder(folder, ops))
            {
                quarantined.Add(Quarantine(folder, ops));
            }
        }

        // System changes are undone before the settings they were remembered in are deleted.
        undoSystemChanges();
        // Both deletes ignore errors. A missing file is not an error for File.Delete as long as
        // its folder exists.
        try { File.Delete(paths.LegacyCertificate); } catch { }
        try { File.Delete(paths.Settings); } catch { }
        foreach (var folder in new[] { paths.Certs, paths.Bin })
        {
            if (!Exists(folder))
            {
                continue;
            }
            // A failed delete is logged and the next folder is still tried.
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception ex)
            {
                ops.Log(L.T("client.svc.log.cantDelete", ("path", folder), ("error", ex.Message)));
            }
        }

        foreach (var item in quarantined)
        {
            ops.Log(L.T("client.svc.log.folderMoved", ("path", item), ("note", QuarantineNote)));
        }
        return quarantined;
    }

    /// <summary>Shallow check for reparse points on a folder and its direct entries.</summary>
    internal static void EnsureNoReparsePointsShallow(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }
        if (IsReparsePoint(folder))
        {
            throw new InvalidOperationException(L.T("client.svc.folderIsLink", ("path", folder)));
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            // Items already moved aside are skipped.
            if (!IsQuarantinedName(Path.GetFileName(entry)) && IsReparsePoint(entry))
            {
                throw new InvalidOperationException(L.T("client.svc.itemIsLink", ("path", entry)));
            }
        }
    }

    /// <summary>
    /// Copies the program's folder into the service's own one. The service runs under LocalSystem
    /// and reads the executable at every start, so it has to come from an admin-owned place.
    /// Reparse points are never followed: otherwise a preexisting link inside the folder could
    /// redirect the copy into a place others can write.
    /// </summary>
    internal static void CopyApplication(string sourceFolder, string targetFolder,
        Func<string, bool> isTrustedFolder)
    {
        // Full paths make the comparisons below independent of relative input. When the source
        // already is the target, for example a reinstall run from the service's own bin folder,
        // nothing is copied.
        var source = Path.GetFullPath(sourceFolder);
        var target = Path.GetFullPath(targetFolder);
        if (string.Equals(source.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The source must not be a drive root, and the target must not lie inside the source.
        var root = Path.GetPathRoot(source);
        if (string.IsNullOrEmpty(root) || string.Equals(source.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(L.T("client.svc.driveRoot"));
        }
        // The trailing separator avoids false matches. For example, C:\App with target C:\App\bin
        // is refused, while C:\Apps\bin is accepted.
        if (target.StartsWith(source.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(L.T("client.svc.insideAppFolder"));
        }

        var checkedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The folder has to be an admin-owned, real one before anything is written inside it;
        // a preexisting link in the destination path is refused rather than followed.
        void EnsureTargetFolder(string folder)
        {
            // Each folder is checked once per copy, and the set compares paths case-insensitively.
            if (!checkedFolders.Add(folder))
            {
                return;
            }
            // Parents are checked as well: a link placed on the folder's path would otherwise
            // let the copy write outside of it.
            if (folder.Length > target.Length)
            {
                EnsureTargetFolder(Path.GetDirectoryName(folder)!);
            }
            // The folder is created first and then checked. If an existing link or an untrusted
            // folder sits there, the copy stops before any file is written inside it.
            Directory.CreateDirectory(folder);
            if (IsReparsePoint(folder) || !isTrustedFolder(folder))
            {
                throw new InvalidOperationException(
                    L.T("client.svc.folderNotAdmin", ("path", folder), ("target", target)));
            }
        }

        // Reparse points in the source are skipped; a copy is retried while the file is in use.
        var enumeration = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false
        };
        foreach (var sourceFile in Directory.EnumerateFiles(source, "*", enumeration))
        {
            var relative = Path.GetRelativePath(source, sourceFile);
            var destination = Path.Combine(target, relative);
            EnsureTargetFolder(Path.GetDirectoryName(destination) ?? target);
            // A missing destination is not a reparse point, so only an existing linked file is
            // refused.
            if (IsReparsePoint(destination))
            {
                throw new InvalidOperationException(
                    L.T("client.svc.fileIsLink", ("path", destination), ("target", target)));
            }
            // IOException is retried five times, 300 ms apart, so there are at most six tries. The
            // sixth failure, and any other exception type, propagates.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.Copy(sourceFile, destination, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(300);
                }
            }
        }
    }

    /// <summary>
    /// The data passed from EnableAsync to the elevated Install as JSON. EnableAsync sets every
    /// property, and the initializers give a new instance its starting values.
    /// </summary>
    public sealed class InstallRequest
    {
        public int MaxWidth { get; set; }
        public bool AllowFiles { get; set; }
        public string Language { get; set; } = "";
        public string RelayHost { get; set; } = "127.0.0.1";
        public int RelayPort { get; set; } = 7443;
        public List<InstallCertificate> Certificates { get; set; } = new();
        public int MaxFps { get; set; } = 20;
        public int JpegQuality { get; set; } = 85;
        public bool IncludeCursor { get; set; } = true;
        public bool AllowInput { get; set; } = true;
        public bool AllowClipboard { get; set; } = true;
        public bool AllowAudio { get; set; } = true;
        public bool AllowTerminal { get; set; } = true;
        public bool AllowTunnels { get; set; } = true;
        public bool AllowDirect { get; set; } = true;
    }

    /// <summary>
    /// One entry per exported certificate. List order becomes the file name order in
    /// WriteCertificates, and ProtectedPassword holds the Base64 output of Dpapi.ProtectMachine,
    /// not the password itself.
    /// </summary>
    public sealed class InstallCertificate
    {
        public bool OutgoingOnly { get; set; }
        public string? GroupId { get; set; }
        public string? GroupName { get; set; }
        public string PfxBase64 { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
    }
}
