/*
 * Loads and saves the per-user client settings as JSON under LocalApplicationData, covering
 * connection, certificate, viewer and sharing options plus per-target tunnel rules. Load applies
 * two upgrades in order. First, files below version 2 have the old frame rate, width and JPEG
 * defaults replaced. Then files below version 3, or with a CertPath but no Certificates, get that
 * path, password and CA path folded into one certificate entry, and each step saves the file.
 * Passwords are kept only in the Protected fields as Base64 of DPAPI output and are exposed
 * through unserialized properties. Save writes a temporary file, moves it into place and swallows
 * any error.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared;

namespace RemoteClient.Services;

public sealed class ClientSettings
{
    /// <summary>
    /// Version has no initializer, so it is 0 for a file lacking the key, and both upgrade steps
    /// apply when such a file is loaded.
    /// </summary>
    const int CurrentVersion = 3;
    public int Version { get; set; }
    public string Language { get; set; } = "";
    public string RelayHost { get; set; } = "127.0.0.1";
    public int RelayPort { get; set; } = 7443;
    public List<CertificateEntry> Certificates { get; set; } = new();
    /// <summary>
    /// This, KnownHosts and Tunnels are created with case-insensitive key comparison.
    /// </summary>
    public Dictionary<string, string> TargetGroups { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Legacy client certificate path. Existing settings are migrated into <see cref="Certificates"/>.</summary>
    public string CertPath { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public bool RequireAccessPassword { get; set; }
    public bool RememberPassword { get; set; } = true;
    public string ProtectedAccessPassword { get; set; } = "";
    public string CaPath { get; set; } = "";
    public string LastTarget { get; set; } = "";
    public int MaxFps { get; set; } = 20;
    public int JpegQuality { get; set; } = 85;
    public int MaxWidth { get; set; } = 0;
    public bool OneToOne { get; set; }
    public bool IncludeCursor { get; set; } = true;
    public bool AllowInput { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    public bool AllowTerminal { get; set; } = true;
    public bool AllowTunnels { get; set; } = true;
    public bool AllowDirect { get; set; } = true;
    public bool AllowUnattendedFiles { get; set; }
    public Dictionary<string, string> KnownHosts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<TunnelRule>> Tunnels { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? ViewerScale { get; set; }
    [JsonIgnore]
    public string EffectiveViewerScale => ViewerScale ?? (OneToOne ? "original" : "fit");
    public string ViewerQuality { get; set; } = "host";
    public int ViewerCustomFps { get; set; } = 20;
    public int ViewerCustomJpeg { get; set; } = 75;
    public int ViewerCustomWidth { get; set; } = -1;
    public int ViewerScalePercent { get; set; } = 100;
    public bool ViewerFitResolution { get; set; }
    public bool ViewerClipboard { get; set; } = true;
    public bool ViewerShowCursor { get; set; } = true;
    public bool ViewerAudio { get; set; } = true;
    public bool ShowLog { get; set; }
    public bool ViewerCaptureSystemKeys { get; set; } = true;
    public bool ViewerMuteHost { get; set; }
    public bool ViewerLockOnEnd { get; set; } = false;
    public double ViewerHandlePosition { get; set; } = 0.5d;

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENMEVEL", "Client");
    public static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Both password properties return an empty string for a blank stored value or for any decode
    /// or unprotect failure, and they store an empty string for null or empty input.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get => Unprotect(ProtectedPassword);
        set => ProtectedPassword = Protect(value);
    }

    [JsonIgnore]
    public string AccessPassword
    {
        get => Unprotect(ProtectedAccessPassword);
        set => ProtectedAccessPassword = Protect(value);
    }

    static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue)) return "";
        try { return System.Text.Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(protectedValue))); }
        catch { return ""; }
    }

    /// <summary>
    /// Calls Dpapi.Protect rather than the ProtectMachine call the service settings use, with its
    /// own description string.
    /// </summary>
    static string Protect(string value) => string.IsNullOrEmpty(value)
        ? ""
        : Convert.ToBase64String(Dpapi.Protect(System.Text.Encoding.UTF8.GetBytes(value), "ZENMEVEL"));

    /// <summary>
    /// Also blanks CaPath, because FromLegacy takes it together with the path and password during
    /// the upgrade.
    /// </summary>
    public void SetCertificates(IEnumerable<CertificateEntry> entries)
    {
        Certificates = [.. entries];
        CertPath = "";
        ProtectedPassword = "";
        CaPath = "";
    }

    public static ClientSettings Load() => Load(FilePath);

    /// <summary>
    /// Never returns null. A missing file gives defaults marked current, so no upgrade runs and
    /// nothing is written. JSON null gives defaults with Version 0, which are upgraded and saved.
    /// Any exception gives unsaved defaults.
    /// </summary>
    internal static ClientSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new ClientSettings { Version = CurrentVersion };
            var settings = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllBytes(path), Json.Options) ?? new ClientSettings();
            // Example: a version 1 file with 12 fps, width 1600 and quality 60 becomes 20, 0 and
            // 85 and is saved as version 2. It then passes through the certificate step below and
            // is saved again as version 3. A file with 15 fps keeps 15.
            if (settings.Version < 2)
            {
                // Old clients defaulted to 1600 px/12 fps/60 JPEG. Migrate only those shipped defaults,
                // without overriding an operator setting recorded by the new version.
                if (settings.MaxFps == 12) settings.MaxFps = 20;
                if (settings.MaxWidth == 1600) settings.MaxWidth = 0;
                if (settings.JpegQuality == 60) settings.JpegQuality = 85;
                settings.Version = 2;
                settings.Save(path);
            }

            if (settings.Version < CurrentVersion ||
                (settings.Certificates.Count == 0 && !string.IsNullOrWhiteSpace(settings.CertPath)))
            {
                // Existing entries are left untouched; only an empty list gets the migrated entry,
                // and only if FromLegacy returns one.
                if (settings.Certificates.Count == 0)
                {
                    var migrated = CertificateEntry.FromLegacy(settings.CertPath, settings.ProtectedPassword, settings.CaPath);
                    if (migrated != null) settings.Certificates.Add(migrated);
                }

                settings.Version = CurrentVersion;
                settings.Save(path);
            }

            return settings;
        }
        catch { return new ClientSettings(); }
    }

    public void Save() => Save(FilePath);

    /// <summary>
    /// Errors from directory creation, serialization, writing or the move are all ignored, so a
    /// failed save is silent. Writing a .tmp file and moving it with overwrite replaces
    /// settings.json in one step.
    /// </summary>
    internal void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(this, Json.Options);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        catch { }
    }
}

/// <summary>
/// One entry of the Tunnels lists: a LocalPort paired with a Host and Port, with Host defaulting to
/// localhost.
/// </summary>
public sealed class TunnelRule
{
    public int LocalPort { get; set; }
    public string Host { get; set; } = "localhost";
    public int Port { get; set; }
}
