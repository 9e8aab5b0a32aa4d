/*
 * Persists machine-wide host settings as JSON and writes the host's daily log files. Load reads
 * service.json and upgrades a file that is older, or that has a CertPath but no Certificates, by
 * folding the path and password pair into Certificates. It then bumps Version and tries to rewrite
 * the file. SetCertificates blanks that pair so the upgrade does not fire again. Save writes a
 * temporary file and moves it over the target so a reader never sees a half-written file, and the
 * log writer serializes appends with one lock and prunes old files at most once per folder per
 * day.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared;

namespace RemoteClient.Services;

/// <summary>Machine-wide settings for the service host, stored under <c>%ProgramData%\ZENMEVEL\Client</c>.</summary>
public sealed class ClientServiceSettings
{
    /// <summary>
    /// Files whose Version is below this are upgraded by Load; because Version is initialized to
    /// this value, a file that omits the Version key counts as current and is upgraded only when
    /// Certificates is empty and CertPath is set.
    /// </summary>
    const int CurrentVersion = 2;

    public int Version { get; set; } = CurrentVersion;
    public string RelayHost { get; set; } = "127.0.0.1";
    public string Language { get; set; } = "";
    public int RelayPort { get; set; } = 7443;
    /// <summary>Certificate bundles for the service host. Replaces the old <see cref="CertPath"/>/<see cref="ProtectedPassword"/> pair.</summary>
    public List<CertificateEntry> Certificates { get; set; } = [];
    /// <summary>Legacy certificate path. Replaced by <see cref="Certificates"/>.</summary>
    public string CertPath { get; set; } = "";
    /// <summary>Legacy: DPAPI LocalMachine protected password. Replaced by <see cref="Certificates"/>.</summary>
    public string ProtectedPassword { get; set; } = "";
    public int MaxFps { get; set; } = 20;
    public int JpegQuality { get; set; } = 85;
    public int MaxWidth { get; set; } = 0;
    public bool IncludeCursor { get; set; } = true;
    public bool AllowInput { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    public bool AllowTerminal { get; set; } = true;
    public bool AllowTunnels { get; set; } = true;
    public bool AllowDirect { get; set; } = true;
    public bool AllowFiles { get; set; }

    public bool SasPolicyManaged { get; set; }
    public int? SasPolicyPrevious { get; set; }

    /// <summary>All-users state, under <c>%ProgramData%\ZENMEVEL\Client</c>, so the service host reads the same settings as every session.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZENMEVEL", "Client");
    public static string FilePath => Path.Combine(Folder, "service.json");
    /// <summary>Folder for the certificate bundles the service host uses.</summary>
    public static string CertificatesFolder => Path.Combine(Folder, "certs");
    /// <summary>The old single certificate location.</summary>
    public static string CertificatePath => Path.Combine(Folder, "device.pfx");
    public static string LogFolder => Path.Combine(Folder, "logs");

    /// <summary>
    /// Not serialized; only ProtectedPassword reaches disk. The getter returns an empty string for
    /// a blank value or when Base64 decoding or unprotecting fails, so callers cannot tell a
    /// missing password from an unreadable one; the setter stores an empty string for null or empty
    /// input.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ProtectedPassword)) return "";
            try { return System.Text.Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(ProtectedPassword))); }
            catch { return ""; }
        }
        set => ProtectedPassword = string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(Dpapi.ProtectMachine(System.Text.Encoding.UTF8.GetBytes(value), "ZENMEVEL machine"));
    }

    /// <summary>
    /// Copies the entries into a new list and blanks the path and password pair, which keeps Load's
    /// upgrade condition false on the next read.
    /// </summary>
    public void SetCertificates(IEnumerable<CertificateEntry> entries)
    {
        Certificates = [.. entries];
        CertPath = "";
        ProtectedPassword = "";
    }

    /// <summary>A missing or unreadable file gives the default settings.</summary>
    public static ClientServiceSettings Load() => Load(FilePath) ?? new ClientServiceSettings();

    /// <summary>
    /// Returns null for a missing file, JSON that deserializes to null, or any exception, and the
    /// public Load turns that into defaults. Example: a Version 1 file with CertPath set and no
    /// Certificates gets one entry from FromLegacy if it returns one, Version becomes 2, and the
    /// file is rewritten.
    /// </summary>
    internal static ClientServiceSettings? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var settings = JsonSerializer.Deserialize<ClientServiceSettings>(File.ReadAllBytes(path), Json.Options);
            if (settings == null) return null;
            if (settings.Version < CurrentVersion || (settings.Certificates.Count == 0 && !string.IsNullOrWhiteSpace(settings.CertPath)))
            {
                if (settings.Certificates.Count == 0)
                {
                    var legacy = CertificateEntry.FromLegacy(settings.CertPath, settings.ProtectedPassword, null);
                    if (legacy != null) settings.Certificates.Add(legacy);
                }
                settings.Version = CurrentVersion;
                // A failed rewrite is ignored, so the upgraded settings are still returned and the
                // same upgrade simply runs again on the next load.
                try { settings.Save(path); } catch { }
            }
            return settings;
        }
        catch { return null; }
    }

    public void Save() => Save(FilePath);

    /// <summary>
    /// Unlike the per-user client settings, errors here propagate to the caller.
    /// </summary>
    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this, Json.Options);
        // Writing to a sibling .tmp file and moving it with overwrite replaces service.json in one
        // step instead of truncating it in place.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, true);
    }
}

/// <summary>Log writer for the headless host. Appends one day's lines to <c>logs\client-yyyyMMdd.log</c> under the given folder, skipping the write when a privileged process finds the folder untrusted.</summary>
public static class ClientServiceLog
{
    /// <summary>
    /// Serializes file appends and every access to LastCleanup, a plain Dictionary shared by all
    /// callers.
    /// </summary>
    static readonly object Gate = new();
    const int RetentionDays = 30;
    /// <summary>
    /// Records, per log folder with case ignored, the day cleanup last ran, so the directory scan
    /// happens at most once a day per folder.
    /// </summary>
    static readonly Dictionary<string, DateTime> LastCleanup = new(StringComparer.OrdinalIgnoreCase);

    public static void Write(string area, string message) => Write(ClientServiceSettings.Folder, ClientServiceSettings.LogFolder, ProtectedFolder.IsPrivilegedProcess, area, message);

    /// <summary>
    /// Returns true only when a line was appended. When privileged, the folder is checked before
    /// CreateDirectory and the log folder after it, since the log folder may not exist until then;
    /// either failed check skips the write. isTrusted can be injected and defaults to
    /// ProtectedFolder.IsAdminOwnedRealFolder.
    /// </summary>
    internal static bool Write(string folder, string logFolder, bool privileged, string area, string message, Func<string, bool>? isTrusted = null)
    {
        isTrusted ??= ProtectedFolder.IsAdminOwnedRealFolder;
        try
        {
            if (privileged && !isTrusted(folder)) return false;
            Directory.CreateDirectory(logFolder);
            if (privileged && !isTrusted(logFolder)) return false;
            // The file name uses local time, so lines written after local midnight start a new
            // file.
            var path = Path.Combine(logFolder, $"client-{DateTime.Now:yyyyMMdd}.log");
            lock (Gate)
            {
                CleanupOldFiles(logFolder);
                // Attempts 0 to 3 catch IOException and retry after 50 ms; a fifth failure escapes
                // to the outer catch and returns false, so a write waits about 200 ms at most on a
                // locked file.
                for (int attempt = 0; ; attempt++)
                {
                    try { File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {message}{Environment.NewLine}"); return true; }
                    catch (IOException) when (attempt < 4) { Thread.Sleep(50); }
                }
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs inside the lock. Example: the cutoff is midnight 30 days before today, so a file last
    /// written 31 days ago is deleted while one written 30 days ago at any time of day is kept.
    /// Failures on single files or on the enumeration are ignored.
    /// </summary>
    static void CleanupOldFiles(string logFolder)
    {
        var today = DateTime.Today;
        if (LastCleanup.TryGetValue(logFolder, out var previous) && previous == today) return;
        // Marking the day before scanning means a failed scan is not retried until the next day.
        LastCleanup[logFolder] = today;
        try
        {
            var cutoff = today.AddDays(-RetentionDays);
            foreach (var file in Directory.EnumerateFiles(logFolder, "client-*.log"))
                try { if (File.GetLastWriteTime(file) < cutoff) File.Delete(file); } catch { }
        }
        catch { }
    }
}
