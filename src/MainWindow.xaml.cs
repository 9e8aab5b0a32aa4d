/*
 * Runs the client's main window. It loads the saved settings and the certificate set, registers
 * this device's groups with the relay, runs one host per group that shares this screen, and opens
 * viewer sessions to other devices. Reloading the certificates replaces `_set`, `_deviceKey`,
 * `_groups` and `_renewal` together. Async methods therefore take a snapshot of `_groups` or
 * `_renewal` and stop when it differs after an await. The flags `_reloading`, `_retrying` and
 * `_renewing`, and the `_stopGeneration` counter, keep a reload, the registration retry, renewal
 * checks and host restarts from running over each other. A 5-second timer refreshes the
 * startup-mode display, retries failed registrations every sixth tick and checks every tick for
 * renewed certificates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteClient.Service;
using RemoteClient.Services;
using RemoteClient.Services.Audio;
using Shared;

namespace RemoteClient;

public partial class MainWindow : Window
{
    /// <summary>
    /// Certificates are loaded with the same key storage flags wherever this window loads them: in
    /// a reload, in the trial load when one is added, and for device enrollment.
    /// </summary>
    private const X509KeyStorageFlags CertFlags =
        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable;

    /// <summary>
    /// The selection a new session goes to when no group is chosen. No group id means
    /// "automatic": the group remembered for the target, if any.
    /// </summary>
    private static readonly GroupChoice AutoGroupChoice = new(null, L.T("client.group.auto"));

    /// <summary>
    /// Evaluated on each read, so legacy certificates get the group name of the language in force
    /// when they are filled in.
    /// </summary>
    private static string LegacyGroupName => L.T("relay.legacyGroup");

    /// <summary>The quality profiles offered; the last one stands for hand-set values.</summary>
    private static readonly QualityPreset[] QualityPresets =
    [
        new(L.T("client.quality.economy"), 12, 1280, 60),
        new(L.T("client.quality.balanced"), 20, 1600, 75),
        new(L.T("client.quality.high"), 20, 0, 85),
        new(L.T("client.quality.max"), 30, 0, 95),
        new(L.T("client.quality.custom"), 0, 0, 0, Custom: true),
    ];

    /// <summary>
    /// The custom entry is found by position, so it must stay the last element of `QualityPresets`.
    /// </summary>
    private static QualityPreset CustomPreset => QualityPresets[^1];

    /// <summary>
    /// The loaded certificate set; it is null until a reload succeeds and is released by
    /// `DisposeGroupsAsync`.
    /// </summary>
    private CertificateSet? _set;
    private DeviceKey? _deviceKey;
    /// <summary>
    /// Null means there is no usable identity. Most actions check this first. Async code compares
    /// its own snapshot with this field after each await to detect that a reload replaced the set.
    /// </summary>
    private GroupMemberships? _groups;
    private DeviceCertificateRenewal? _renewal;
    /// <summary>
    /// Keeps `CheckRenewalsAsync` from starting a second pass while one is still awaiting.
    /// </summary>
    private bool _renewing;
    /// <summary>
    /// The reason the last reload produced no set, shown in the certificate status. It is null
    /// after a clean load.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// Set for the whole of `ReloadCertificatesAsync`. While it is set, a second reload, retries,
    /// renewal checks and adding or removing certificates all stand aside.
    /// </summary>
    private bool _reloading;
    private bool _retrying;
    /// <summary>
    /// Counts 5-second timer ticks. It resets at 6, so registration is retried every 30 seconds.
    /// </summary>
    private int _retryTicks;
    /// <summary>
    /// The user's wish to share, kept apart from `_hosts`: sharing can be on while no host runs
    /// because every group is still waiting for registration.
    /// </summary>
    private bool _sharing;
    /// <summary>
    /// Incremented by every stop-all and reload. `RestartHostAsync` reads it before awaiting and
    /// gives up if it changed, so a stopped group is not started again.
    /// </summary>
    private int _stopGeneration;
    private readonly ClientSettings _settings;
    private readonly SpeakerMute _speakerMute;
    /// <summary>
    /// Set by `SetShareChecked`, so setting the share box in code does not run `ShareCheck_Changed`
    /// again.
    /// </summary>
    private bool _suppressShareEvent;
    /// <summary>
    /// Set by `SetModeRadio`, so radio buttons changed in code do not count as a mode choice by the
    /// user.
    /// </summary>
    private bool _suppressModeEvent;
    /// <summary>
    /// True while the service is installed or removed. It disables the mode radios and makes the
    /// timer skip its refresh.
    /// </summary>
    private bool _serviceBusy;
    /// <summary>
    /// Breaks the loop between the preset combo and the three quality boxes: each side sets this
    /// flag before writing to the other.
    /// </summary>
    private bool _updatingQualityPreset;
    /// <summary>
    /// Becomes true only at the end of the constructor, so change events raised while controls are
    /// filled from the settings are ignored.
    /// </summary>
    private bool _uiReady;
    private bool _peersLoading;
    private readonly DispatcherTimer _serviceTimer;
    /// <summary>
    /// The service state seen last, so the periodic refresh can skip the UI work while nothing
    /// changed.
    /// </summary>
    private (bool Installed, ServiceControllerStatus? Status)? _lastServiceState;
    private readonly TrayIcon _tray;
    private readonly bool _startInTray;
    /// <summary>
    /// Derived in `RefreshServiceUi` from what is installed and registered, not from the radio
    /// buttons.
    /// </summary>
    private StartupMode _mode;
    /// <summary>
    /// `OnLoaded` can be reached twice when the window starts hidden and is later shown. This flag
    /// lets only the first call run.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Once set, closing really closes the window instead of hiding it to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// The tray hint is shown only once per run.
    /// </summary>
    private bool _trayHintShown;

    private readonly ObservableCollection<CertRow> _certRows = [];
    private readonly ObservableCollection<HostRow> _hostRows = [];
    private readonly ObservableCollection<PeerRow> _peerRows = [];
    private readonly ObservableCollection<GroupChoice> _groupChoices = [];

    /// <summary>Passwords entered this session but not saved. They survive a full
    /// reload, so a certificate is not asked for twice.</summary>
    private readonly Dictionary<CertificateEntry, string> _sessionPasswords =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Certificates that did not load in the last reload, with the reason.</summary>
    private readonly Dictionary<CertificateEntry, string> _skipped =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Copy of the relay host box. The host lambda handed to `GroupMemberships` reads it off the UI
    /// thread, so it is volatile instead of a control read.
    /// </summary>
    private volatile string _relayHostValue = "";
    /// <summary>
    /// Same snapshot for the port; writes and the lambda's reads go through `Volatile`.
    /// </summary>
    private int _relayPortValue = 7443;

    /// <summary>
    /// The running host of each group, keyed by group id. A group has at most one host, and a host
    /// counts as running while its entry is here.
    /// </summary>
    private readonly Dictionary<string, HostHandle> _hosts = new(StringComparer.Ordinal);
    /// <summary>
    /// The latest status reported by each running host; the row and overall displays are built from
    /// it.
    /// </summary>
    private readonly Dictionary<string, HostStatus> _hostStatus = new(StringComparer.Ordinal);
    /// <summary>
    /// The status text logged last per group, so a repeated status is not logged again.
    /// </summary>
    private readonly Dictionary<string, string> _lastHostText = new(StringComparer.Ordinal);
    /// <summary>
    /// Groups seen in a session. When a session ends, the group's password is read again.
    /// </summary>
    private readonly HashSet<string> _wasInSession = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards `_settings.TargetGroups`, which `GroupFor` reads and `RememberTargetGroup` writes.
    /// </summary>
    private readonly object _targetGroupsLock = new();

    /// <summary>
    /// Capped at 500 lines by `AppendLog`.
    /// </summary>
    private readonly ObservableCollection<string> _log = [];

    public MainWindow(bool startInTray = false)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        LogList.ItemsSource = _log;
        // Settings are loaded before any control is filled, because almost every following line
        // reads them.
        _settings = ClientSettings.Load();
        // The log panel takes the saved visibility before the first line is logged.
        ApplyLogVisibility();

        // Before anything sends sound: speakers muted by a crashed run are restored.
        string marker = Path.Join(ClientSettings.Folder, "muted-speakers.txt");
        // The crash restore and the new mute object share one marker file. The restore runs first,
        // so speakers left muted by an earlier run are unmuted before this run mutes anything.
        var endpoints = new EndpointVolumes();
        SpeakerMute.RestoreAfterCrash(endpoints, marker, AppendLog);
        _speakerMute = new SpeakerMute(endpoints, marker, AppendLog, true);

        RelayHostBox.Text = _settings.RelayHost;
        RelayPortBox.Text = _settings.RelayPort.ToString();
        TargetBox.Text = _settings.LastTarget;
        MaxFpsBox.Text = _settings.MaxFps.ToString();
        MaxWidthBox.Text = _settings.MaxWidth.ToString();
        QualityBox.Text = _settings.JpegQuality.ToString();
        IncludeCursorCheck.IsChecked = _settings.IncludeCursor;
        AllowControlCheck.IsChecked = _settings.AllowInput;
        AllowClipboardCheck.IsChecked = _settings.AllowClipboard;
        AllowAudioCheck.IsChecked = _settings.AllowAudio;
        AllowUnattendedFilesCheck.IsChecked = _settings.AllowUnattendedFiles;
        AllowTerminalCheck.IsChecked = _settings.AllowTerminal;
        AllowTunnelsCheck.IsChecked = _settings.AllowTunnels;
        ViewerAllowInputCheck.IsChecked = _settings.AllowInput;
        // Checked only when the effective scale is exactly "original"; any other scale leaves the
        // box unchecked.
        ViewerOneToOneCheck.IsChecked = _settings.EffectiveViewerScale == "original";
        DirectCheck.IsChecked = _settings.AllowDirect;

        LanguageCombo.ItemsSource = LanguageChoice.Options.Select(o => new LanguageOption(o.Code, o.Name)).ToList();
        // An unknown or empty saved language maps to "", the entry for the default language.
        LanguageCombo.SelectedValue = L.Normalize(_settings.Language) ?? "";

        // Snapshot for the hosts, which read these values off the UI thread.
        _relayHostValue = _settings.RelayHost;
        _relayPortValue = _settings.RelayPort;
        // These handlers keep the snapshots current while the user types. The port goes through
        // `PortFromUi`, so text that is not a number becomes the fallback port.
        RelayHostBox.TextChanged += (_, _) => _relayHostValue = RelayHostBox.Text.Trim();
        RelayPortBox.TextChanged += (_, _) => Volatile.Write(ref _relayPortValue, PortFromUi());

        CertList.ItemsSource = _certRows;
        HostRowsList.ItemsSource = _hostRows;
        PeerListBox.ItemsSource = _peerRows;
        GroupCombo.ItemsSource = _groupChoices;
        // The automatic choice is always first in the list and selected to begin with.
        _groupChoices.Add(AutoGroupChoice);
        GroupCombo.SelectedIndex = 0;
        foreach (var preset in QualityPresets)
        {
            QualityPresetCombo.Items.Add(preset);
        }
        // Runs before `_uiReady` is set, so the preset shown matches the three values just loaded,
        // and the text handlers above do not switch it to custom.
        SelectQualityPreset();

        _uiReady = true;
        _startInTray = startInTray;
        _tray = new TrayIcon();
        _tray.ShowRequested += ShowFromTray;
        _tray.ExitRequested += ExitFromTray;
        _tray.SetStatus(L.T("client.tray.notSharing"));
        // With no groups loaded yet, this shows the placeholder id and disables sharing and
        // connecting.
        UpdateIdentityUi();

        Loaded += OnLoaded;
        // Autostart starts hidden: the window is created but never shown until the user
        // opens it from the tray.
        if (startInTray)
        {
            // A hidden window never raises `Loaded`, so `OnLoaded` is queued on the dispatcher by
            // hand. `_started` stops it from running again when the window is shown later.
            Dispatcher.BeginInvoke(() => OnLoaded(this, new RoutedEventArgs()));
        }

        _serviceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _serviceTimer.Tick += (_, _) =>
        {
            // While an install or removal runs, the mode display is left to that operation.
            if (!_serviceBusy)
            {
                RefreshServiceUi();
            }

            // A failed registration heals by itself: it is retried every 30 s.
            // Every tick also checks for renewed certificates.
            if (++_retryTicks >= 6)
            {
                _retryTicks = 0;
                // Not awaited. `RetryRegistrationAsync` guards itself against overlap and returns
                // at once when nothing failed.
                _ = RetryRegistrationAsync();
            }
            // Runs every 5 seconds. `CheckRenewalsAsync` returns at once while a pass is running
            // or a reload is under way.
            _ = CheckRenewalsAsync();
        };
        _serviceTimer.Start();
    }

    /// <summary>
    /// Startup sequence: read the service state, load the certificates, report any problems and, in
    /// autostart mode, turn sharing on.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_started)
        {
            return;
        }

        _started = true;

        // Forced so `_mode` is set before the autostart check at the end of this method.
        RefreshServiceUi(true);

        // With no certificates there is nothing to load. The problem only reaches the tray when
        // the run was an autostart.
        if (_settings.Certificates.Count == 0)
        {
            NotifyTrayStartProblem(L.T("client.tray.noCertificates"));
            return;
        }

        // Restored sessions ask for any lost password; at autostart that would block
        // sharing on a dialog nobody can see, so it registers what it has.
        if (!await ReloadCertificatesAsync(interactive: !_startInTray))
        {
            NotifyTrayStartProblem(L.T("client.tray.loadFailed", ("error", _loadError)));
            return;
        }

        // Each skipped certificate is listed as file name and reason, joined by "; ".
        if (_skipped.Count > 0)
        {
            NotifyTrayStartProblem(L.T("client.tray.skipped", ("list",
                string.Join("; ", _skipped.Select(k => Path.GetFileName(k.Key.Path) + " (" + k.Value + ")")))));
        }

        // Checking the box starts sharing through `ShareCheck_Changed`. It is skipped when the box
        // is disabled, for example when the service owns sharing.
        if (_mode == StartupMode.Autostart && ShareCheck.IsEnabled &&
            ShareCheck.IsChecked != true)
        {
            ShareCheck.IsChecked = true;
        }
    }

    private void NotifyTrayStartProblem(string message)
    {
        // Only a hidden autostart run gets a tray balloon. Otherwise the same problem is still
        // visible in the window's status texts.
        if (_startInTray && _mode == StartupMode.Autostart)
        {
            _tray.Notify(L.T("client.tray.notSharingTitle"), message, true);
        }
    }

    // ---- Quality profile -------------------------------------------------------

    /// <summary>
    /// Selects the profile that matches the saved values, or the custom entry.
    /// </summary>
    private void SelectQualityPreset()
    {
        // The custom entry is left out of the match. Saved values of 20, 1600 and 75 select the
        // second profile; 20, 1600 and 80 match nothing and select custom.
        var match = QualityPresets.FirstOrDefault(p => !p.Custom &&
            p.Fps == _settings.MaxFps && p.MaxWidth == _settings.MaxWidth && p.Jpeg == _settings.JpegQuality);
        _updatingQualityPreset = true;
        try
        {
            QualityPresetCombo.SelectedItem = match ?? CustomPreset;
        }
        finally
        {
            _updatingQualityPreset = false;
        }
    }

    private void QualityPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing the custom entry changes nothing, so the current hand-set values stay as they
        // are.
        if (!_uiReady || _updatingQualityPreset || QualityPresetCombo.SelectedItem is not QualityPreset preset ||
            preset.Custom)
        {
            return;
        }

        // The boxes are written under the flag, so `QualityValue_TextChanged` does not switch the
        // combo straight back to custom.
        _updatingQualityPreset = true;
        try
        {
            MaxFpsBox.Text = preset.Fps.ToString();
            MaxWidthBox.Text = preset.MaxWidth.ToString();
            QualityBox.Text = preset.Jpeg.ToString();
        }
        finally
        {
            _updatingQualityPreset = false;
        }

        // A chosen profile is saved at once, and hosts started from now on use its values.
        SaveSettingsFromUi();
        AppendLog(L.T("client.log.qualityProfile", ("name", preset.Name)));
    }

    /// <summary>
    /// Editing any of the three quality boxes by hand marks the combo as custom, even if the new
    /// values happen to match a profile.
    /// </summary>
    private void QualityValue_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_uiReady || _updatingQualityPreset)
        {
            return;
        }

        // The flag keeps the combo change from being handled as a profile choice.
        _updatingQualityPreset = true;
        try
        {
            QualityPresetCombo.SelectedItem = CustomPreset;
        }
        finally
        {
            _updatingQualityPreset = false;
        }
    }

    private void DirectCheck_Click(object sender, RoutedEventArgs e)
    {
        SaveSettingsFromUi();
        AppendLog(_settings.AllowDirect ? L.T("client.log.directOn") : L.T("client.log.directOff"));
        // An installed service received its settings when it was installed (see
        // `EnableLoginScreenAsync`), so this change does not reach it.
        if (ClientServiceManager.IsInstalled())
        {
            AppendLog(L.T("client.log.serviceUsesOld"));
        }
    }

    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Before the window has loaded, the selection comes from the constructor and is not a
        // change. Choosing the language already saved is ignored too.
        if (!IsLoaded || LanguageCombo.SelectedValue is not string code ||
            string.Equals(code, L.Normalize(_settings.Language) ?? "", StringComparison.Ordinal))
        {
            return;
        }

        _settings.Language = code;
        _settings.Save();
        // The new language is only saved here, and the visible text tells the user a restart is
        // needed.
        LanguageRestartText.Visibility = Visibility.Visible;
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        SaveSettingsFromUi();
        AppendLog(L.T("client.log.settingsSaved"));
    }

    /// <summary>
    /// Writes every option box back to the settings and saves them; connecting, starting hosts and
    /// choosing a profile all call it.
    /// </summary>
    private void SaveSettingsFromUi()
    {
        _settings.RelayHost = RelayHostBox.Text.Trim();
        _settings.RelayPort = PortFromUi();
        // `IntFrom` clamps parsed values and falls back on text that is not a number: "45" becomes
        // 30 frames per second and "abc" becomes 20.
        _settings.MaxFps = IntFrom(MaxFpsBox, 20, 1, 30);
        // Zero stands for no width limit; the upper clamp is 7680.
        _settings.MaxWidth = IntFrom(MaxWidthBox, 0, 0, 7680);
        _settings.JpegQuality = IntFrom(QualityBox, 85, 20, 95);

        // The legacy checkbox owns the 1:1 state; any other scale the user chose
        // survives untouched while it is off.
        bool oneToOne = ViewerOneToOneCheck.IsChecked == true;
        _settings.OneToOne = oneToOne;
        if (oneToOne)
        {
            _settings.ViewerScale = "original";
        }
        else if (_settings.EffectiveViewerScale == "original")
        {
            _settings.ViewerScale = "fit";
        }
        _settings.IncludeCursor = IncludeCursorCheck.IsChecked == true;
        _settings.AllowInput = AllowControlCheck.IsChecked == true;
        _settings.AllowClipboard = AllowClipboardCheck.IsChecked == true;
        _settings.AllowAudio = AllowAudioCheck.IsChecked == true;
        _settings.AllowUnattendedFiles = AllowUnattendedFilesCheck.IsChecked == true;
        _settings.AllowTerminal = AllowTerminalCheck.IsChecked == true;
        _settings.AllowTunnels = AllowTunnelsCheck.IsChecked == true;
        _settings.AllowDirect = DirectCheck.IsChecked == true;
        // The target is stored normalized, the same form used for known-host and group lookups.
        _settings.LastTarget = Shared.Format.NormalizePeerId(TargetBox.Text);
        _settings.Save();
    }

    // ---- Startup mode and login screen -----------------------------------------

    /// <summary>
    /// Reads what the machine actually is and selects it. Without administrator
    /// rights the query still finds an installed service and only stopping or
    /// removing it is refused.
    /// </summary>
    private void RefreshServiceUi(bool force = false)
    {
        // If the state cannot be queried, the display keeps what it showed last.
        if (!ClientServiceManager.TryQueryState(out bool installed, out ServiceControllerStatus? status))
        {
            return;
        }

        // The timer calls this every 5 seconds; an unchanged state needs no update.
        if (!force && _lastServiceState is (bool i, var st) && i == installed && st == status)
        {
            return;
        }

        _lastServiceState = (installed, status);

        // An installed service decides the mode even if autostart is also registered. Autostart is
        // checked only when no service exists.
        _mode = installed ? StartupMode.Service
            : StartupRegistration.IsEnabled() ? StartupMode.Autostart
            : StartupMode.Manual;
        SetModeRadio(_mode);
        ModeManualRadio.IsEnabled = !_serviceBusy;
        ModeAutostartRadio.IsEnabled = !_serviceBusy;
        // Installing the service needs a loaded certificate set, so the service option is offered
        // only with a set or while a service already exists.
        ModeServiceRadio.IsEnabled = !_serviceBusy && (installed || _set is not null);

        if (installed)
        {
            // The service owns sharing; the box below is a status display now.
            ShareCheck.IsEnabled = false;
            if (status == ServiceControllerStatus.Running)
            {
                StartupModeStatusText.Foreground = Res("Good");
                StartupModeStatusText.Text = L.T("client.mode.serviceRunning");
                HostStatusText.Foreground = Res("Good");
                HostStatusText.Text = L.T("client.host.byService");
                _tray.SetStatus(L.T("client.tray.serviceRunning"));
            }
            else
            {
                StartupModeStatusText.Foreground = Res("Warn");
                StartupModeStatusText.Text = L.T("client.mode.serviceNotRunning", ("status", status));
                HostStatusText.Foreground = Res("Warn");
                HostStatusText.Text = L.T("client.host.serviceStopped");
                _tray.SetStatus(L.T("client.tray.serviceStopped", ("status", status)));
            }
            return;
        }

        // Without a service, sharing is possible only with a loaded set.
        ShareCheck.IsEnabled = _set is not null;

        // An autostart run cannot ask for passwords, so any certificate without a saved password
        // gets a warning here.
        bool missingSavedPassword = _mode == StartupMode.Autostart && _settings.Certificates.Any(e => string.IsNullOrEmpty(e.ProtectedPassword));
        StartupModeStatusText.Foreground = Res(missingSavedPassword ? "Warn" : "Muted");
        StartupModeStatusText.Text = _mode == StartupMode.Autostart
            ? (missingSavedPassword ? L.T("client.mode.autostartNoPassword") : L.T("client.mode.autostartOn"))
            : L.T("client.mode.manualInfo");

        // With hosts running, `UpdateOverallHostStatus` owns the host text and the tray status, so
        // they are only reset when no host runs.
        if (_hosts.Count == 0)
        {
            HostStatusText.Foreground = Res("Text");
            HostStatusText.Text = L.T("client.main.notSharing");
            _tray.SetStatus(L.T("client.tray.notSharing"));
        }
    }

    private void SetModeRadio(StartupMode mode)
    {
        // Each radio is set explicitly so the display follows `_mode`, and the flag keeps the
        // resulting Checked events from counting as user choices.
        _suppressModeEvent = true;
        try
        {
            ModeManualRadio.IsChecked = mode == StartupMode.Manual;
            ModeAutostartRadio.IsChecked = mode == StartupMode.Autostart;
            ModeServiceRadio.IsChecked = mode == StartupMode.Service;
        }
        finally
        {
            _suppressModeEvent = false;
        }
    }

    /// <summary>
    /// Handles all three mode radios. The chosen mode is read from which radio raised the event.
    /// </summary>
    private async void StartupMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressModeEvent || _serviceBusy || !_uiReady)
        {
            return;
        }

        var chosen = sender == ModeServiceRadio ? StartupMode.Service
            : sender == ModeAutostartRadio ? StartupMode.Autostart
            : StartupMode.Manual;
        // Checking the mode already in force does nothing.
        if (chosen == _mode)
        {
            return;
        }

        await ChangeStartupModeAsync(chosen);
    }

    /// <summary>
    /// Switches the startup mode. Service mode installs the service. The other modes remove any
    /// service first and then set or clear the autostart registration.
    /// </summary>
    private async Task ChangeStartupModeAsync(StartupMode target)
    {
        if (target == StartupMode.Service)
        {
            // After the service is installed, autostart is registered too. If that registration
            // fails, the service still counts as enabled and the failure is only logged.
            if (await EnableLoginScreenAsync() && !TrySetAutostart(enabled: true))
            {
                AppendLog(L.T("client.log.serviceNoTray"));
            }
            return;
        }

        // Leaving the service mode removes the service first.
        if (_mode == StartupMode.Service && !await DisableLoginScreenAsync())
        {
            return;
        }

        // On failure the forced refresh puts the radios back to the mode the machine really has.
        if (!TrySetAutostart(enabled: target == StartupMode.Autostart))
        {
            RefreshServiceUi(true);
            return;
        }

        AppendLog(target == StartupMode.Autostart
            ? L.T("client.log.modeAutostart") : L.T("client.log.modeManual"));
        RefreshServiceUi(true);

        // Sharing starts right away too, so the switch does not wait for the next login.
        if (target == StartupMode.Autostart && ShareCheck.IsEnabled && ShareCheck.IsChecked != true)
        {
            ShareCheck.IsChecked = true;
        }
    }

    /// <summary>
    /// Turns autostart registration errors into a status text and a false result instead of letting
    /// them escape.
    /// </summary>
    private bool TrySetAutostart(bool enabled)
    {
        try
        {
            if (enabled)
            {
                StartupRegistration.Enable();
            }
            else
            {
                StartupRegistration.Disable();
            }

            return true;
        }
        catch (Exception ex)
        {
            StartupModeStatusText.Foreground = Res("Bad");
            StartupModeStatusText.Text = L.T("client.mode.autostartFailed", ("error", ex.Message));
            AppendLog(L.T("client.log.autostartError", ("error", ex.Message)));
            return false;
        }
    }

    /// <summary>
    /// Busy disables all three radios and the share box. Turning busy off enables only the radios;
    /// the share box waits for `RefreshServiceUi`.
    /// </summary>
    private void SetModeBusy(bool busy, string? text = null)
    {
        _serviceBusy = busy;
        ModeManualRadio.IsEnabled = !busy;
        ModeAutostartRadio.IsEnabled = !busy;
        ModeServiceRadio.IsEnabled = !busy;
        if (busy)
        {
            ShareCheck.IsEnabled = false;
        }
        if (text is not null)
        {
            StartupModeStatusText.Foreground = Res("Muted");
            StartupModeStatusText.Text = text;
        }
    }

    /// <summary>Returns whether the service is running afterwards.</summary>
    private async Task<bool> EnableLoginScreenAsync()
    {
        string? failure = null;
        if (_set is null)
        {
            failure = L.T("client.mode.needCertificate");
        }
        else if (string.IsNullOrWhiteSpace(RelayHostBox.Text))
        {
            failure = L.T("client.mode.needRelay");
        }

        if (failure is not null)
        {
            // The forced refresh runs before the failure text is written, so the radios go back to
            // the real mode and the refresh does not overwrite the reason.
            RefreshServiceUi(true);
            StartupModeStatusText.Foreground = Res("Warn");
            StartupModeStatusText.Text = failure;
            AppendLog(L.T("client.log.serviceCantEnable", ("reason", failure)));
            return false;
        }

        SetModeBusy(true, L.T("client.mode.installing"));
        try
        {
            // The settings file is brought up to date with the form before the service takes its
            // own copy.
            SaveSettingsFromUi();

            // The tray instance steps aside; the service takes over.
            await StopHostsAsync(clearShareCheck: true);

            // Built from the form with the same clamps and fallbacks as `SaveSettingsFromUi` and
            // `StartHost`, so the service starts with the values the tray host would use.
            var service = new ClientServiceSettings
            {
                RelayHost = RelayHostBox.Text.Trim(),
                RelayPort = PortFromUi(),
                MaxFps = IntFrom(MaxFpsBox, 20, 1, 30),
                MaxWidth = IntFrom(MaxWidthBox, 0, 0, 7680),
                JpegQuality = IntFrom(QualityBox, 85, 20, 95),
                IncludeCursor = IncludeCursorCheck.IsChecked == true,
                AllowInput = AllowControlCheck.IsChecked == true,
                AllowFiles = AllowUnattendedFilesCheck.IsChecked == true,
                AllowClipboard = AllowClipboardCheck.IsChecked == true,
                AllowAudio = AllowAudioCheck.IsChecked == true,
                AllowTerminal = AllowTerminalCheck.IsChecked == true,
                AllowTunnels = AllowTunnelsCheck.IsChecked == true,
                AllowDirect = DirectCheck.IsChecked == true,
                Language = _settings.Language,
            };
            // The loaded set and the saved certificate entries go to the service manager, which
            // logs its progress through `AppendLog`.
            var result = await ClientServiceManager.EnableAsync(_set!, _settings.Certificates, service, AppendLog);
            AppendLog(result.Message);
            if (!result.Success)
            {
                failure = result.Message;
            }
            else if (result.NotCopied is { Count: > 0 } notCopied)
            {
                // Usable, but at the next login the password is missing for these and they
                // do not register.
                MessageDialog.Show(this, L.T("client.mode.notCopied", ("list", string.Join(", ", notCopied))), L.T("client.mode.serviceTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            AppendLog(L.T("client.log.serviceError", ("error", ex.Message)));
        }
        finally
        {
            SetModeBusy(false);
            RefreshServiceUi(true);
            if (failure is not null)
            {
                StartupModeStatusText.Foreground = Res("Bad");
                StartupModeStatusText.Text = failure;
            }
        }

        return failure is null;
    }

    /// <summary>Returns whether the service is gone afterwards.</summary>
    private async Task<bool> DisableLoginScreenAsync()
    {
        SetModeBusy(true, L.T("client.mode.removing"));
        string? failure = null;
        try
        {
            var result = await ClientServiceManager.DisableAsync(AppendLog);
            AppendLog(result.Message);
            if (!result.Success)
            {
                failure = result.Message;
            }
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            AppendLog(L.T("client.log.serviceError", ("error", ex.Message)));
        }
        finally
        {
            SetModeBusy(false);
            RefreshServiceUi(true);
            if (failure is not null)
            {
                StartupModeStatusText.Foreground = Res("Bad");
                StartupModeStatusText.Text = failure;
            }
        }

        return failure is null;
    }

    // ---- Tray ----------------------------------------------------------------

    public void ShowFromTray()
    {
        if (_exitRequested)
        {
            return;
        }

        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Hides the window; the tray hint balloon appears only the first time in a run.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            _tray.Notify(L.T("client.tray.inTrayTitle"),
                L.T("client.tray.inTrayText"), false);
        }
    }

    /// <summary>Lets the window actually close (used before an update replaces the exe).</summary>
    public void PrepareExit()
    {
        _exitRequested = true;
    }

    /// <summary>
    /// The flag must be set before `Close`, or `OnClosing` would cancel the close and hide to the
    /// tray.
    /// </summary>
    private void ExitFromTray()
    {
        _exitRequested = true;
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Autostart and service modes keep the process in the tray; only manual mode lets minimize and
    /// close behave as usual.
    /// </summary>
    private bool KeepsRunningInTray => _mode != StartupMode.Manual;

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        // Tray instance: minimizing hides to tray.
        if (WindowState == WindowState.Minimized && KeepsRunningInTray)
        {
            HideToTray();
        }
    }

    /// <summary>
    /// Opens a viewer window. A reconnected session replaces its predecessor in the
    /// same place.
    /// </summary>
    private void OpenViewer(ViewerSession session, Func<CancellationToken, Task<ViewerSession>> reconnect, ViewerWindow? previous = null)
    {
        var viewer = new ViewerWindow(session, _settings) { Reconnect = reconnect };
        if (previous is not null)
        {
            viewer.TakePlacementFrom(previous);
        }

        // Set just before the old viewer is closed for a reconnect, so its `Closed` handler does
        // not report the session as ended.
        bool replaced = false;
        viewer.Reconnected += (old, next) =>
        {
            replaced = true;
            OpenViewer(next, reconnect, old);
            old.Close();
        };
        viewer.Closed += (_, _) =>
        {
            if (replaced)
            {
                return;
            }
            ConnectStatusText.Text = L.T("client.connect.sessionEnded");
            AppendLog(L.T("client.log.viewerEnded"));
        };
        viewer.Show();
    }

    /// <summary>
    /// Checks the peer's key against the pinned one. An unknown peer is pinned, an
    /// older thumbprint pin is replaced by the key pin, and a changed key is only
    /// accepted when the user agrees.
    /// </summary>
    private bool ConfirmHostCertificate(ViewerSession session)
    {
        string target = Shared.Format.NormalizePeerId(session.PeerId);
        // The pinned value is read before the check so the change dialog can show it next to the
        // new key.
        string known = _settings.KnownHosts.TryGetValue(target, out var saved) ? saved : "";
        string key = session.PeerKeyFingerprint;
        // The known-hosts map, the normalized id and the peer's key and thumbprints go to the
        // check, and the settings are saved after it reports a new or upgraded pin.
        switch (KnownHostCheck.Check(_settings.KnownHosts, target, key, session.PeerThumbprint, session.PeerLegacyThumbprint))
        {
            case KnownHostResult.New:
                _settings.Save();
                AppendLog(L.T("client.log.hostKeySaved", ("id", Format.PeerId(target)), ("fingerprint", key[..16])));
                return true;
            case KnownHostResult.Upgraded:
                _settings.Save();
                AppendLog(L.T("client.log.hostKeyUpdated", ("id", Format.PeerId(target)), ("fingerprint", key[..16])));
                return true;
            case KnownHostResult.Match:
                return true;
        }

        // The dialog's default button is No, so dismissing it by default keeps the old pin and
        // rejects the session.
        bool accept = MessageDialog.Show(this, L.T("client.hostKey.changed",
            ("name", session.PeerName), ("id", Format.PeerId(target)), ("known", known[..Math.Min(16, known.Length)]), ("current", key[..16]), ("code", session.VerificationCode)),
            L.T("client.hostKey.title"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        if (!accept)
        {
            return false;
        }

        // Accepting overwrites the pin with the new key, so the next connection to this peer
        // matches.
        _settings.KnownHosts[target] = key;
        _settings.Save();
        AppendLog(L.T("client.log.hostKeyAccepted", ("id", Format.PeerId(target))));
        return true;
    }

    /// <summary>
    /// Port text is clamped to 1–65535, so "70000" becomes 65535. Empty or non-numeric text becomes
    /// 7443.
    /// </summary>
    private int PortFromUi() => IntFrom(RelayPortBox, 7443, 1, 65535);

    /// <summary>
    /// Shared parser for the numeric boxes: surrounding spaces are trimmed, values out of range are
    /// clamped, and text that does not parse gives the fallback.
    /// </summary>
    private static int IntFrom(TextBox box, int fallback, int min, int max) =>
        int.TryParse(box.Text.Trim(), out int value) ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// Can be called from any thread. Calls from other threads are posted back to the UI thread
    /// before the collection is touched.
    /// </summary>
    private void AppendLog(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendLog(message));
            return;
        }

        string line = $"{DateTime.Now:HH:mm:ss}  {message}";
        _log.Add(line);

        // Keeps at most 500 lines, dropping the oldest first.
        while (_log.Count > 500)
        {
            _log.RemoveAt(0);
        }

        // The single-line view shows the newest entry while the full log panel is collapsed.
        LastLogText.Text = line;
        if (LogList.Items.Count > 0)
        {
            LogList.ScrollIntoView(LogList.Items[^1]);
        }
    }

    // ---- Log / Help: show, hide, remember ---------------------------------

    private void LogToggle_Click(object sender, RoutedEventArgs e)
    {
        // Flips the panel's current visibility, saves the choice and applies it.
        _settings.ShowLog = LogPanel.Visibility != Visibility.Visible;
        _settings.Save();
        ApplyLogVisibility();
    }

    private void HelpToggle_Click(object sender, RoutedEventArgs e)
    {
        bool show = HelpPanel.Visibility != Visibility.Visible;
        HelpPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        HelpToggleButton.Content = L.T(show ? "client.main.helpToggleOpen" : "client.main.helpToggle");
    }

    private void ApplyLogVisibility()
    {
        bool show = _settings.ShowLog;
        LogPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Exactly one of the panel and the single last line is visible at a time.
        LastLogText.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        LogToggleButton.Content = L.T(show ? "client.main.logToggleOpen" : "client.main.logToggle");
        // Gives the help button its first caption only while it has none, so a caption set by the
        // help toggle is kept.
        HelpToggleButton.Content ??= L.T("client.main.helpToggle");
        if (show && LogList.Items.Count > 0)
        {
            LogList.ScrollIntoView(LogList.Items[^1]);
        }
    }

    /// <summary>
    /// In autostart and service modes, closing hides the window unless exit was requested. A real
    /// close stops the timer, the hosts, the speaker mute, the tray icon and the loaded identity,
    /// in that order.
    /// </summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!_exitRequested && KeepsRunningInTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        // The timer stops first so no tick starts a retry or a renewal during shutdown.
        _serviceTimer.Stop();
        await StopHostsAsync(clearShareCheck: false, logStop: false);
        // The speaker mute is disposed only after the hosts that use it have stopped.
        _speakerMute.Dispose();
        _tray.Dispose();
        await DisposeGroupsAsync();
    }

    /// <summary>Releases the loaded certificate set and everything built on it.</summary>
    private async Task DisposeGroupsAsync()
    {
        // The fields are cleared before anything is disposed, so code that checks them during the
        // awaits below already sees no identity.
        var groups = _groups;
        var set = _set;
        var deviceKey = _deviceKey;
        var renewal = _renewal;
        _groups = null;
        _set = null;
        _deviceKey = null;
        _renewal = null;

        // Disposal follows the dependency chain: the renewal manager built on the groups, then the
        // groups, then the set and key they were built on.
        renewal?.Dispose();
        if (groups is not null)
        {
            await groups.DisposeAsync();
        }

        set?.Dispose();
        deviceKey?.Dispose();

        // Rows tied to the old set are cleared and the group choices drop back to the automatic
        // entry alone.
        _hostRows.Clear();
        _peerRows.Clear();
        ResetGroupChoices();
    }

    /// <summary>
    /// Registers the certificates, resolves which group each belongs to and
    /// refreshes everything derived from that. Reloading while a session was
    /// being shared stops the hosts first and restarts them with the new set.
    /// </summary>
    private async Task<bool> ReloadCertificatesAsync(bool interactive)
    {
        if (_reloading)
        {
            // A second call while a reload runs does not wait; it reports the current state.
            return _groups is not null;
        }

        _reloading = true;
        _stopGeneration++;     // a pending host restart must not revive what this reload drops
        // Captured before the stop, because the hosts that were running are started again once the
        // new set has registered.
        bool wasSharing = _sharing;
        try
        {
            // Hosts stop before the set is disposed, because they run on its identities.
            await StopHostsAsync(clearShareCheck: false);
            await DisposeGroupsAsync();
            _loadError = null;
            CertificateSet? set = null;
            DeviceKey? key = null;
            _skipped.Clear();

            var loadable = new List<CertificateEntry>();
            foreach (var entry in _settings.Certificates)
            {
                // An entry loads when it has a saved password or one typed earlier this session.
                // Only the remaining entries ask the user.
                if (!string.IsNullOrEmpty(entry.ProtectedPassword) || _sessionPasswords.ContainsKey(entry))
                {
                    loadable.Add(entry);
                    continue;
                }

                // No saved password: one typed earlier this session, or asked for now
                // when interactive. Autostart never shows a dialog.
                string? password = interactive ? AskForPassword(entry) : null;
                if (password is null)
                {
                    _skipped[entry] = L.T("client.cert.noSavedPassword");
                    AppendLog(L.T("client.log.certSkippedNoPassword", ("file", Path.GetFileName(entry.Path))));
                    continue;
                }

                _sessionPasswords[entry] = password;
                loadable.Add(entry);
            }

            // Set only when certificates exist but none could be loaded.
            if (loadable.Count == 0 && _settings.Certificates.Count > 0)
            {
                _loadError = L.T("client.cert.noneLoadedNoPassword");
            }

            if (loadable.Count > 0)
            {
                // Typed passwords stay out of the settings; they live
                // on the window for the rest of this session.
                var passwords = new Dictionary<CertificateEntry, string>(ReferenceEqualityComparer.Instance);
                // Only entries without a saved password get one from this session; entries with a
                // saved password use that.
                foreach (var entry in loadable.Where(e => string.IsNullOrEmpty(e.ProtectedPassword)))
                {
                    passwords[entry] = _sessionPasswords[entry];
                }

                IReadOnlyList<(CertificateEntry Entry, string Reason)> failures = [];
                try
                {
                    (set, failures) = await Task.Run(() =>
                    {
                        var loaded = CertificateSet.LoadAvailable(loadable, CertFlags, out var failed, passwords);
                        return (loaded, failed);
                    });
                    // The device key lives in the service folder, shared with the service.
                    if (set is not null)
                    {
                        var loadedSet = set;
                        // The device key is loaded or created once a set exists. The set's first
                        // legacy certificate, if it has one, goes to `LoadOrCreate` as well.
                        key = await Task.Run(() => DeviceKey.LoadOrCreate(ClientServiceSettings.Folder, loadedSet.FirstLegacy?.Certificate));
                    }
                }
                catch (Exception ex)
                {
                    // An exception throws away any partly loaded set, so no half-built identity is
                    // kept.
                    set?.Dispose();
                    set = null;
                    key = null;
                    _loadError = ex.Message;
                    AppendLog(L.T("client.log.certError", ("error", ex.Message)));
                }

                // Reported individually: a broken extra file never takes the others down.
                foreach (var (entry, reason) in failures)
                {
                    _skipped[entry] = reason;
                    AppendLog(L.T("client.log.certSkipped", ("file", Path.GetFileName(entry.Path)), ("error", reason)));
                }

                // When nothing loaded and no exception gave a reason, the per-file failures become
                // the load error, each as "file: reason".
                if (set is null && _loadError is null && failures.Count > 0)
                {
                    _loadError = string.Join(" ", failures.Select(f => Path.GetFileName(f.Entry.Path) + ": " + f.Reason));
                }
            }

            // Both the set and the device key are required; otherwise the window stays without an
            // identity.
            if (set is not null && key is not null)
            {
                _set = set;
                _deviceKey = key;
                FillGroupInfo(set);
                var enrollment = new DeviceEnrollment(key, ClientServiceSettings.Folder, CertFlags, null);
                // The relay address is passed as lambdas over the snapshots, so registration
                // always uses the address current at call time.
                var groups = new GroupMemberships(set, enrollment, () => _relayHostValue,
                    () => Volatile.Read(ref _relayPortValue), AppendLog)
                {
                    RememberGroup = RememberTargetGroup,
                };
                _groups = groups;
                // Renewal renews through the memberships; the hosts to restart are added later
                // with `Track`.
                _renewal = new DeviceCertificateRenewal(groups.RenewAsync, AppendLog, null, null);

                // A certificate may carry the relay's address as an X.509 extension
                // (OID 1.3.6.1.4.1.57264.99.3). The first one found is used, but only
                // while the address box is still empty.
                string? certifiedServer = set.Items.Select(i => Certificates.GetExtension(i.Identity.Certificate, CertificateProfile.RelayAddressOid))
                    .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                if (certifiedServer is not null && string.IsNullOrWhiteSpace(RelayHostBox.Text))
                {
                    ApplyServerAddress(certifiedServer);
                }

                AppendLog(L.T("client.log.certsLoaded", ("count", set.Items.Count)));
            }

            // Certificate rows are rebuilt even after a failed load, so each entry shows why it is
            // missing.
            RebuildCertRows();
            UpdateIdentityUi();

            if (_groups is not null)
            {
                // Registration and the restart of the earlier hosts happen only when a set exists.
                await ResolveAndRefreshAsync();
                if (wasSharing)
                {
                    await StartHostsAsync();
                }
            }

            return _groups is not null;
        }
        finally
        {
            _reloading = false;
        }
    }

    /// <summary>
    /// Asks for one certificate's password. It returns null when the dialog is cancelled, and the
    /// certificate is then skipped.
    /// </summary>
    private string? AskForPassword(CertificateEntry entry)
    {
        var dialog = new AddCertificateWindow(entry.Path);
        // A hidden window cannot own the dialog, so the dialog only gets an owner while the window
        // is visible.
        if (IsVisible)
        {
            dialog.Owner = this;
        }

        return dialog.ShowDialog() == true ? dialog.Password : null;
    }

    /// <summary>Copies group id and name from each loaded certificate into its entry.
    /// A changed value is saved at once.</summary>
    private void FillGroupInfo(CertificateSet set)
    {
        bool changed = false;
        foreach (var (entry, identity) in set.Items)
        {
            bool legacy = identity.Info.Kind == CertKind.Legacy;
            string groupId = identity.Info.GroupId ?? "legacy";
            string groupName = legacy ? LegacyGroupName : identity.Info.Name;
            if (entry.GroupId == groupId && entry.GroupName == groupName)
            {
                continue;
            }
            entry.GroupId = groupId;
            entry.GroupName = groupName;
            changed = true;
        }

        // The settings are written only if at least one entry changed, so a normal reload writes
        // nothing.
        if (changed)
        {
            _settings.Save();
        }
    }

    /// <summary>
    /// Registers the groups and, if the set is still the same afterwards, refreshes the identity,
    /// the certificate rows, the host rows, the group choices and the stored passwords.
    /// </summary>
    private async Task ResolveAndRefreshAsync()
    {
        var groups = _groups;
        if (groups is null)
        {
            return;
        }

        try
        {
            // Registration errors are logged instead of thrown. The refresh below still runs, so a
            // partial registration is shown.
            await groups.ResolveAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppendLog(L.T("client.log.groupRegisterError", ("error", ex.Message)));
        }

        if (groups != _groups)
        {
            return;            // the set changed while registration was in flight
        }

        UpdateIdentityUi();
        UpdateCertStatuses();
        RebuildHostRows();
        ResetGroupChoices();
        // Not awaited; every host row reads its password from the relay one after another.
        _ = RefreshPasswordsAsync();
    }

    /// <summary>Groups that did not register (relay not reachable or still
    /// starting) are retried every 30 s.</summary>
    private async Task RetryRegistrationAsync()
    {
        var groups = _groups;
        // Without groups, or with no failures, the pattern is true and the method returns.
        if (_retrying || _reloading || groups?.Failures.Count is not > 0)
        {
            return;
        }

        _retrying = true;
        try
        {
            await ResolveAndRefreshAsync();
            // Hosting that was requested but is still idle is retried here too.
            if (_sharing && groups == _groups)
            {
                await SyncHostsAsync();
            }
        }
        finally
        {
            _retrying = false;
        }
    }

    // ---- Renewal ---------------------------------------------------------------

    /// <summary>Lets the renewal manager check each tracked group; a renewed
    /// certificate on a sharing group restarts its host.</summary>
    private async Task CheckRenewalsAsync()
    {
        var groups = _groups;
        var renewal = _renewal;
        if (_renewing || _reloading || groups is null || renewal is null)
        {
            return;
        }

        _renewing = true;
        try
        {
            // Anything registered since the last check joins the pass, with its
            // running host, if any.
            foreach (var member in groups.OrderedFor(null))
            {
                if (!renewal.IsTracked(member.GroupId))
                {
                    renewal.Track(member, _hosts.TryGetValue(member.GroupId, out var handle) ? handle.Service : null);
                }
            }

            bool changed = false;
            foreach (string groupId in renewal.GroupIds)
            {
                if (renewal != _renewal || _reloading)
                {
                    return;                // a reload swapped the set during an await
                }
                // The restart callback is passed only for groups with a running host; the others
                // just get their certificate renewed.
                bool hosting = _hosts.ContainsKey(groupId);
                var outcome = await renewal.CheckAsync(groupId, hosting
                    ? renewed => RestartHostAsync(groupId, renewed, renewal)
                    : null);
                // Any outcome other than `None` counts as a change and refreshes the rows and
                // status texts after the loop.
                changed |= outcome != RenewalOutcome.None;
            }

            if (changed && renewal == _renewal)
            {
                RebuildHostRows();
                UpdateIdentityUi();
                UpdateOverallHostStatus();
            }
        }
        finally
        {
            _renewing = false;
        }
    }

    /// <summary>
    /// One row per saved entry, whether or not it loaded. Each entry is matched to its loaded item
    /// by reference.
    /// </summary>
    private void RebuildCertRows()
    {
        _certRows.Clear();

        foreach (var entry in _settings.Certificates)
        {
            var item = _set?.Items.FirstOrDefault(i => ReferenceEquals(i.Entry, entry));
            var identity = item?.Identity;
            // The relay address shown is the certificate's address extension, trimmed; it is empty
            // when the entry did not load or carries none.
            string server = identity is null ? ""
                : Certificates.GetExtension(identity.Certificate, CertificateProfile.RelayAddressOid)?.Trim() ?? "";
            _certRows.Add(new CertRow(entry)
            {
                GroupName = string.IsNullOrWhiteSpace(entry.GroupName) ? Path.GetFileNameWithoutExtension(entry.Path) : entry.GroupName,
                ValidTo = identity is null ? "—" : identity.Info.NotAfter.ToString("yyyy-MM-dd"),
                Server = server,
                OutgoingOnlyChanged = OnOutgoingOnlyChanged,
            });
        }

        UpdateCertStatuses();
        CertListEmptyText.Visibility = _certRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each row takes the first state that applies: skipped, no set loaded, registered,
    /// registration error, and otherwise still registering.
    /// </summary>
    private void UpdateCertStatuses()
    {
        var registered = _groups?.OrderedFor(null) ?? [];
        var failed = _groups?.Failures ?? [];

        foreach (var row in _certRows)
        {
            if (_skipped.TryGetValue(row.Entry, out var reason))
            {
                row.Status = L.T("client.cert.skippedState", ("reason", reason));
                row.StatusBrush = Res("Warn");
                continue;
            }
            if (_set is null)
            {
                row.Status = L.T(_loadError is null ? "client.cert.state.notLoaded" : "client.cert.state.notLoadedSeeBelow");
                row.StatusBrush = Res("Bad");
                continue;
            }
            if (registered.Any(m => ReferenceEquals(m.Entry, row.Entry)))
            {
                row.Status = L.T("client.cert.state.registered");
                row.StatusBrush = Res("Good");
                continue;
            }
            if (failed.FirstOrDefault(f => ReferenceEquals(f.Entry, row.Entry)) is { Reason: { } error })
            {
                row.Status = L.T("client.cert.state.error", ("error", error));
                row.StatusBrush = Res("Bad");
                continue;
            }
            row.Status = L.T("client.cert.state.registering");
            row.StatusBrush = Res("Muted");
        }

        // The summary follows the same order: no set, some skipped, some failed, all registered,
        // otherwise still registering.
        if (_set is null)
        {
            CertStatusText.Foreground = Res(_loadError is null ? "Muted" : "Bad");
            CertStatusText.Text = _loadError ?? L.T("client.main.noCertificateLoaded");
        }
        else if (_skipped.Count > 0)
        {
            CertStatusText.Foreground = Res("Warn");
            CertStatusText.Text = L.T("client.cert.someSkipped", ("count", _skipped.Count));
        }
        else if (failed.Count > 0)
        {
            CertStatusText.Foreground = Res("Warn");
            // For example, 2 of 3 loaded groups registered with one failure shows the warning with
            // 2 and 3.
            CertStatusText.Text = L.T("client.cert.partlyRegistered", ("registered", registered.Count), ("total", _set.Items.Count));
        }
        else if (registered.Count == _set.Items.Count && _skipped.Count == 0)
        {
            CertStatusText.Foreground = Res("Good");
            CertStatusText.Text = L.T("client.cert.registered", ("count", registered.Count));
        }
        else
        {
            CertStatusText.Foreground = Res("Muted");
            CertStatusText.Text = L.T("client.cert.registering");
        }
    }

    /// <summary>
    /// Shows this device's id and name and enables or disables sharing and connecting to match the
    /// loaded identity.
    /// </summary>
    private void UpdateIdentityUi()
    {
        var groups = _groups;
        string? deviceId = groups?.DeviceId;
        if (groups is null)
        {
            MyIdText.Text = "---- ----";
            MyNameText.Text = L.T("client.main.addCertForId");
            CertDot.Fill = Res("Bad");
            CertHeaderText.Text = L.T(_loadError is null ? "client.main.noCertificate" : "client.cert.headerError");
            ShareCheck.IsEnabled = false;
            // Without an identity, the service option stays usable only while the service is
            // installed, so the user can still leave service mode.
            ModeServiceRadio.IsEnabled = !_serviceBusy && _mode == StartupMode.Service;
            ConnectButton.IsEnabled = false;
            return;
        }

        MyIdText.Text = deviceId is null ? "---- ----" : PeerIdentity.FormatId(deviceId);
        MyNameText.Text = Environment.MachineName;

        // Zero registered groups shows the id as still registering with a warning dot.
        int memberships = groups.OrderedFor(null).Count;
        CertDot.Fill = Res(memberships > 0 ? "Good" : "Warn");
        CertHeaderText.Text = memberships > 0
            ? L.T("client.cert.header", ("id", PeerIdentity.FormatId(deviceId ?? "")), ("count", memberships))
            : L.T("client.cert.headerRegistering");
        // Sharing from the window is offered only while no service is installed.
        ShareCheck.IsEnabled = !ClientServiceManager.IsInstalled();
        ModeServiceRadio.IsEnabled = !_serviceBusy;
        ConnectButton.IsEnabled = true;
    }

    private void CertList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RemoveCertButton.IsEnabled = CertList.SelectedItem is CertRow;

        if (CertList.SelectedItem is not CertRow row || _set is null)
        {
            IdentityDetailsText.Text = string.Empty;
            return;
        }

        // If no loaded item matches, the result is a default item with no identity, which clears
        // the details below.
        var item = _set.Items.FirstOrDefault(i => ReferenceEquals(i.Entry, row.Entry));
        if (item.Identity is null)
        {
            IdentityDetailsText.Text = string.Empty;
            return;
        }

        var info = item.Identity.Info;
        IdentityDetailsText.Text = L.T("client.cert.details", ("group", row.GroupName), ("file", row.Entry.Path),
            ("date", info.NotAfter.ToString("yyyy-MM-dd HH:mm")), ("fingerprint", info.Thumbprint[..16]), ("ca", item.Identity.Ca.Thumbprint[..16]));
    }

    /// <summary>
    /// Adds a certificate: it is loaded once on its own to check it, saved to the settings, and
    /// then the whole identity set is reloaded.
    /// </summary>
    private async void AddCert_Click(object sender, RoutedEventArgs e)
    {
        if (_reloading)
        {
            return;
        }

        var dialog = new AddCertificateWindow { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The full path is stored, so a later reload does not depend on the current folder.
        string fullPath = Path.GetFullPath(dialog.Path);
        var entry = new CertificateEntry { Path = fullPath };
        // The password is put on the entry so the trial load below can open the file. Whether it
        // is kept is decided after the checks.
        entry.SetPassword(dialog.Password, false);

        string? certifiedServer;
        try
        {
            ClientIdentity identity;
            // The trial set is disposed as soon as the checks are done; only the group id, name
            // and relay address are kept.
            using (var set = await Task.Run(() => CertificateSet.Load(new[] { entry }, CertFlags)))
            {
                identity = set.Items[0].Identity;

                if (_set is not null)
                {
                    // Every certificate must come from the same CA as the loaded set; otherwise
                    // adding is refused.
                    if (!string.Equals(identity.Ca.Thumbprint, _set.Ca.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(L.T("client.cert.otherRelay", ("name", identity.Info.Name)));
                    }

                    // A second certificate for a group that is already loaded is refused.
                    if (_set.Items.Any(i => PointsAtSameGroup(i.Identity.Info)))
                    {
                        throw new InvalidDataException(L.T("client.cert.alreadyLoaded"));
                    }
                }

                entry.GroupId = identity.Info.GroupId ?? "legacy";
                entry.GroupName = identity.Info.Kind == CertKind.Legacy ? LegacyGroupName : identity.Info.Name;
                certifiedServer = Certificates.GetExtension(identity.Certificate, CertificateProfile.RelayAddressOid);
            }

            // A legacy certificate matches the same legacy certificate; any other one
            // matches a certificate of the same group.
            bool PointsAtSameGroup(Shared.PeerIdentity other) => identity.Info.Kind != CertKind.Legacy
                ? other.Kind != CertKind.Legacy && other.GroupId == identity.Info.GroupId
                : other.Kind == CertKind.Legacy && other.Thumbprint == identity.Info.Thumbprint;
        }
        catch (Exception ex)
        {
            AppendLog(L.T("client.log.certNotAdded", ("error", ex.Message)));
            MessageDialog.Show(this, ex.Message, L.T("client.cert.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Adding a certificate reloads the whole identity set — connections on
        // the current identity would otherwise flip over unannounced.
        if (!ConfirmDropSessions(L.T("client.cert.confirmAddDrop")))
        {
            return;
        }

        bool first = _settings.Certificates.Count == 0;

        // With "remember" the password stays on the entry and is saved. Otherwise it lives only in
        // `_sessionPasswords`, and the next start asks again or skips the certificate.
        if (dialog.Remember)
        {
            entry.SetPassword(dialog.Password, false);
        }
        else
        {
            _sessionPasswords[entry] = dialog.Password;
            entry.ProtectedPassword = ""; // nothing is kept for the next start
        }

        _settings.SetCertificates(_settings.Certificates.Append(entry));
        _settings.Save();
        AppendLog(L.T("client.log.certAdded", ("group", entry.GroupName)));

        // The relay address in the certificate is adopted when this is the first certificate or
        // the address box is empty. It never overwrites an address the user set while other
        // certificates exist.
        if (!string.IsNullOrWhiteSpace(certifiedServer) &&
            (first || string.IsNullOrWhiteSpace(RelayHostBox.Text)))
        {
            ApplyServerAddress(certifiedServer);
        }

        await ReloadCertificatesAsync(interactive: true);
    }

    /// <summary>
    /// Removes the selected certificate after two confirmations, forgets its session password and
    /// reloads the set.
    /// </summary>
    private async void RemoveCert_Click(object sender, RoutedEventArgs e)
    {
        if (_reloading || CertList.SelectedItem is not CertRow row)
        {
            return;
        }

        if (MessageDialog.Show(this, L.T("client.cert.removeConfirm", ("group", row.GroupName)), L.T("client.cert.removeTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The reload shuts the current identity down; without asking, sessions on
        // the certificate about to be deleted would just disappear.
        if (!ConfirmDropSessions(L.T("client.cert.confirmRemoveDrop")))
        {
            return;
        }

        _sessionPasswords.Remove(row.Entry);
        // The entry is removed by reference, so only the selected row's entry goes.
        _settings.SetCertificates(_settings.Certificates.Where(c => !ReferenceEquals(c, row.Entry)));
        _settings.Save();
        AppendLog(L.T("client.log.certRemoved", ("group", row.GroupName)));
        await ReloadCertificatesAsync(interactive: true);
    }

    /// <summary>Whether reloading the identity set may proceed: with open sessions
    /// only after the user explicitly agrees.</summary>
    private bool ConfirmDropSessions(string question)
    {
        // Without a host in a session nothing is lost, so no question is asked.
        if (!_hosts.Values.Any(h => h.Service.InSession))
        {
            return true;
        }

        return MessageDialog.Show(this, question, "ZENMEVEL Client",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Called by a certificate row when its outgoing-only flag changes. The current entry list is
    /// stored and saved, the host rows are rebuilt, and while sharing the hosts are brought in
    /// line, which stops or starts only that group's host.
    /// </summary>
    private async void OnOutgoingOnlyChanged(CertRow row)
    {
        _settings.SetCertificates(_settings.Certificates);
        _settings.Save();
        AppendLog(row.OutgoingOnly
            ? L.T("client.log.outgoingOn", ("group", row.GroupName))
            : L.T("client.log.outgoingOff", ("group", row.GroupName)));

        RebuildHostRows();
        if (_sharing)
        {
            await SyncHostsAsync();
        }
    }

    /// <summary>Adopts a relay address that a certificate carries: the host and,
    /// when given, an explicit port.</summary>
    private void ApplyServerAddress(string value)
    {
        string text = value.Trim();
        // The extension can hold a bare host name or IP as well as a full URL;
        // System.Uri only parses the latter.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "tcp://" + text;
        }

        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            RelayHostBox.Text = uri.Host;
            // An explicit port is adopted too; a scheme's default port is not.
            if (!uri.IsDefaultPort && uri.Port is >= 1 and <= 65535)
            {
                RelayPortBox.Text = uri.Port.ToString();
            }
            AppendLog(L.T("client.log.certRelayAddress", ("address", RelayHostBox.Text + ":" + RelayPortBox.Text)));
        }
        else
        {
            RelayHostBox.Text = value;
            AppendLog(L.T("client.log.certRelayAddress", ("address", value)));
        }
    }

    // ---- Sharing this device's own console -------------------------------

    private async void ShareCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressShareEvent)
        {
            return;
        }

        if (ShareCheck.IsChecked == true && ClientServiceManager.IsInstalled())
        {
            // The service is the authority while it exists; two hosts on the same
            // certificates would fight each other.
            SetShareChecked(false);
            HostStatusText.Foreground = Res("Warn");
            HostStatusText.Text = L.T("client.host.serviceOwns");
            return;
        }

        if (ShareCheck.IsChecked == true)
        {
            if (_groups is null)
            {
                SetShareChecked(false);
                HostStatusText.Foreground = Res("Warn");
                HostStatusText.Text = L.T("client.host.needCertificate");
                AppendLog(L.T("client.log.shareNoCertificate"));
                return;
            }

            // Set before starting, because `StartHostsAsync` checks it again after its await.
            _sharing = true;
            await StartHostsAsync();
        }
        else
        {
            // Unchecking stops every host and clears the sharing wish.
            await StopHostsAsync(clearShareCheck: true);
        }
    }

    /// <summary>
    /// Registers the groups and starts a host for each group that shares.
    /// </summary>
    private async Task StartHostsAsync()
    {
        var groups = _groups;
        if (groups is null)
        {
            return;
        }

        await ResolveAndRefreshAsync();
        if (groups != _groups || !_sharing)
        {
            return;
        }

        // No group that hosts and no group still failing means every certificate is outgoing-only,
        // so sharing is switched off again. With failures pending, sharing stays on and waits for
        // the retries.
        if (!groups.HostingMembers.Any() && groups.Failures.Count is 0)
        {
            _sharing = false;
            SetShareChecked(false);
            HostStatusText.Foreground = Res("Warn");
            HostStatusText.Text = L.T("client.host.allOutgoing");
            AppendLog(L.T("client.log.shareAllOutgoing"));
            return;
        }

        await SyncHostsAsync();
        // The settings are saved after the hosts start, so the values they started with are also
        // the saved ones.
        SaveSettingsFromUi();
    }

    /// <summary>
    /// Keeps exactly the hosts the set asks for and leaves running hosts that stay
    /// untouched — certificate changes must not drop sessions on other groups.
    /// Groups that failed to register keep retrying on their own and get their
    /// host as soon as they resolve.
    /// </summary>
    private async Task SyncHostsAsync()
    {
        var groups = _groups;
        if (groups is null)
        {
            return;
        }

        // The hosting members, keyed by group id; running hosts are compared against these keys.
        var wanted = groups.HostingMembers.ToDictionary(m => m.GroupId, StringComparer.Ordinal);

        // The keys are copied first, because `StopHostAsync` removes entries from `_hosts` while
        // the loop runs.
        foreach (string groupId in _hosts.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
        {
            await StopHostAsync(groupId, logStop: true, untrack: true);
        }

        foreach (var member in wanted.Values)
        {
            if (!_hosts.ContainsKey(member.GroupId))
            {
                StartHost(member, track: true);
            }
        }

        UpdateHostRowStatuses();
        UpdateOverallHostStatus();
    }

    /// <summary>
    /// Creates and starts a host for one group with the form's current values. A running host keeps
    /// the values it was started with until it is restarted.
    /// </summary>
    private void StartHost(GroupMember member, bool track = true)
    {
        string groupId = member.GroupId, groupName = member.GroupName;
        // Each host's log lines carry the group name in brackets.
        var service = new HostService(member.Identity, message => AppendLog("[" + groupName + "] " + message))
        {
            RelayHost = _relayHostValue,
            RelayPort = PortFromUi(),
            MaxFps = IntFrom(MaxFpsBox, 20, 1, 30),
            MaxWidth = IntFrom(MaxWidthBox, 0, 0, 7680),
            JpegQuality = IntFrom(QualityBox, 85, 20, 95),
            IncludeCursor = IncludeCursorCheck.IsChecked == true,
            AllowInput = AllowControlCheck.IsChecked == true,
            AllowClipboard = AllowClipboardCheck.IsChecked == true,
            AllowAudio = AllowAudioCheck.IsChecked == true,
            AllowTerminal = AllowTerminalCheck.IsChecked == true,
            AllowTunnels = AllowTunnelsCheck.IsChecked == true,
            AllowDirect = DirectCheck.IsChecked == true,
            SpeakerMute = _speakerMute,
        };

        // Host events are posted to the UI thread. The delegates are kept in the handle so
        // `StopHostAsync` can unsubscribe exactly these instances.
        Action<HostStatus> onStatus = status =>
            Dispatcher.BeginInvoke(() => OnHostStatus(groupId, groupName, status));
        Action onSession = () =>
            Dispatcher.BeginInvoke(() => OnHostSessionChanged(groupId));
        Action<HostPolicyMessage> onPolicy = policy =>
            Dispatcher.BeginInvoke(() => OnHostPolicy(groupId, policy));
        service.StatusChanged += onStatus;
        service.StatsChanged += OnHostStats;
        service.SessionStateChanged += onSession;
        service.PolicyReceived += onPolicy;
        service.Approval = ShowIncomingRequestAsync;

        // The handle is registered before `Start`, so the first status callback finds the group in
        // `_hosts` and is not dropped.
        _hosts[groupId] = new HostHandle(service, groupName, onStatus, onSession, onPolicy);
        service.Start();

        // A restart during renewal passes false, because the group stays tracked across the swap.
        if (track)
        {
            _renewal?.Track(member, service);
        }

        AppendLog(L.T("client.log.shareOn", ("group", groupName), ("id", member.Identity.Info.DisplayId), ("server", $"{service.RelayHost}:{service.RelayPort}")));
    }

    /// <param name="untrack">False while a renewal swaps the group's
    /// certificate: the group stays tracked across the restart.</param>
    private async Task StopHostAsync(string groupId, bool logStop, bool untrack)
    {
        // Removal comes first: status callbacks still queued see no host and are ignored by
        // `OnHostStatus` and `OnHostSessionChanged`.
        if (!_hosts.Remove(groupId, out var handle))
        {
            return;
        }

        // Untracking hands back what the renewal manager held for the group, and it is disposed
        // only after the host has stopped.
        var retired = untrack ? _renewal?.Untrack(groupId) : null;
        _hostStatus.Remove(groupId);
        _lastHostText.Remove(groupId);
        _wasInSession.Remove(groupId);

        var service = handle.Service;
        service.StatusChanged -= handle.OnStatus;
        service.StatsChanged -= OnHostStats;
        service.SessionStateChanged -= handle.OnSession;
        service.PolicyReceived -= handle.OnPolicy;
        service.Approval = null;
        try
        {
            await service.StopAsync();
        }
        catch
        {
            // nothing left to do for a host that is already gone
        }
        finally
        {
            // The identity stays alive while the service stops: it may still be
            // using it.
            retired?.Dispose();
        }

        if (logStop)
        {
            AppendLog(L.T("client.log.shareOff", ("group", handle.GroupName)));
        }

        // The displays are refreshed after each single stop, including stops inside a stop-all
        // loop.
        UpdateHostRowStatuses();
        UpdateOverallHostStatus();
    }

    /// <summary>Swaps a group's host to a renewed certificate. Returns the new host,
    /// or null when the group no longer shares.</summary>
    private async Task<IRenewableHost?> RestartHostAsync(string groupId, GroupMember renewed, DeviceCertificateRenewal renewal)
    {
        AppendLog(L.T("client.log.renewReconnect", ("group", renewed.GroupName)));

        // The generation written while restarting: a stop-all that lands during
        // the await must not revive just this group.
        int generation = _stopGeneration;
        await StopHostAsync(groupId, logStop: false, untrack: false);

        // A full certificate reload may have dropped the group meanwhile.
        if (!_sharing || _reloading || generation != _stopGeneration || renewal != _renewal ||
            _groups?.HostingMembers.Any(m => m.GroupId == groupId) != true)
        {
            return null;
        }

        try
        {
            StartHost(renewed, track: false);
        }
        catch (Exception ex)
        {
            AppendLog(L.T("client.log.renewShareFailed", ("group", renewed.GroupName), ("error", ex.Message)));
            // A host that failed to start is removed again, so the group is left without a host
            // instead of half-registered.
            await StopHostAsync(groupId, logStop: false, untrack: false);
            return null;
        }

        // Returns the newly started host service so renewal can keep tracking it.
        return _hosts.TryGetValue(groupId, out var handle) ? handle.Service : null;
    }

    /// <summary>
    /// Stops every host, again as long as new ones arrived during an await.
    /// </summary>
    private async Task StopHostsAsync(bool clearShareCheck, bool logStop = true)
    {
        // Clearing sharing before the loop makes checks reached during the awaits see it as off.
        _stopGeneration++;           // a restart waiting in an await must not revive a stopped group
        if (clearShareCheck)
        {
            _sharing = false;
        }

        // The keys are copied and stopped again until none are left, because hosts can be added
        // while a stop is awaited.
        while (_hosts.Count > 0)
        {
            foreach (string groupId in _hosts.Keys.ToList())
            {
                await StopHostAsync(groupId, logStop, untrack: true);
            }
        }

        // `_sharing` is cleared again after the loop and the box is unchecked without raising the
        // share handler. Reloads pass false here, so sharing stays wanted across the reload.
        if (clearShareCheck)
        {
            _sharing = false;
            SetShareChecked(value: false);
        }

        DropSessionButton.IsEnabled = false;
        SessionStatsText.Text = string.Empty;
        UpdateHostRowStatuses();
        UpdateOverallHostStatus();
    }

    /// <summary>
    /// Sets the share box without running `ShareCheck_Changed`; the finally block clears the flag
    /// even if the setter throws.
    /// </summary>
    private void SetShareChecked(bool value)
    {
        _suppressShareEvent = true;
        try
        {
            ShareCheck.IsChecked = value;
        }
        finally
        {
            _suppressShareEvent = false;
        }
    }

    /// <summary>
    /// Runs on the UI thread for status events posted by a host. A group whose host has already
    /// stopped is ignored.
    /// </summary>
    private void OnHostStatus(string groupId, string groupName, HostStatus status)
    {
        if (!_hosts.ContainsKey(groupId))
        {
            return;
        }

        _hostStatus[groupId] = status;
        UpdateHostRowStatuses();
        UpdateOverallHostStatus();
        // Only a change of text is logged, so repeated reports with the same text do not fill the
        // log.
        if (!_lastHostText.TryGetValue(groupId, out string? previous) || previous != status.Text)
        {
            _lastHostText[groupId] = status.Text;
            AppendLog("[" + groupName + "] " + status.Text);
        }
    }

    /// <summary>
    /// Each row shows the host's last status, "connecting" for a host that has not reported yet, or
    /// "waiting" or "not sharing" for a group without a host.
    /// </summary>
    private void UpdateHostRowStatuses()
    {
        foreach (var row in _hostRows)
        {
            if (_hostStatus.TryGetValue(row.Member.GroupId, out var status) && _hosts.ContainsKey(row.Member.GroupId))
            {
                row.StatusText = status.Text;
                row.StatusBrush = PhaseBrush(status.Phase);
            }
            else if (_hosts.ContainsKey(row.Member.GroupId))
            {
                row.StatusText = L.T("client.host.row.connecting");
                row.StatusBrush = Res("Muted");
            }
            else
            {
                row.StatusText = L.T(_sharing ? "client.host.row.waiting" : "client.host.row.notSharing");
                row.StatusBrush = Res("Muted");
            }
        }
    }

    /// <summary>
    /// Colors by phase string; an unknown or empty phase uses the normal text color.
    /// </summary>
    private Brush PhaseBrush(string phase) => phase switch
    {
        "session" => Res("Good"),
        "incoming" => Res("Warn"),
        "error" => Res("Bad"),
        "off" => Res("Muted"),
        _ => Res("Text"),
    };

    /// <summary>
    /// Sums up all hosts in one line for the window and the tray. While a service is installed,
    /// `RefreshServiceUi` owns these texts.
    /// </summary>
    private void UpdateOverallHostStatus()
    {
        if (ClientServiceManager.IsInstalled())
        {
            return;
        }

        string text;
        string phase;
        var active = _hostStatus.Where(p => _hosts.ContainsKey(p.Key)).Select(p => (Group: p.Key, Status: p.Value)).ToList();

        if (_hosts.Count == 0)
        {
            // Sharing is on but no host runs because registration failed: the first failure's
            // reason is shown as an error.
            if (_sharing && _groups?.Failures.Count > 0)
            {
                phase = "error";
                text = L.T("client.host.waitRegistration", ("error", _groups.Failures[0].Reason));
            }
            else
            {
                phase = "off";
                text = L.T("client.main.notSharing");
            }
        }
        else
        {
            // A session on any host is shown first, then an incoming request. With more than one
            // host the group name is added.
            var inSession = active.FirstOrDefault(s => s.Status.Phase == "session");
            if (inSession.Status is not null)
            {
                phase = "session";
                text = _hosts.Count > 1 ? L.T("client.host.withGroup", ("text", inSession.Status.Text), ("group", _hosts[inSession.Group].GroupName)) : inSession.Status.Text;
            }
            else
            {
                var incoming = active.FirstOrDefault(s => s.Status.Phase == "incoming");
                if (incoming.Status is not null)
                {
                    phase = "incoming";
                    text = _hosts.Count > 1 ? L.T("client.host.withGroup", ("text", incoming.Status.Text), ("group", _hosts[incoming.Group].GroupName)) : incoming.Status.Text;
                }
                else
                {
                    var problems = active.Where(s => s.Status.Phase == "error").ToList();
                    // With one host, its own phase and text are used as they are, or "connecting"
                    // before its first report.
                    if (_hosts.Count == 1)
                    {
                        var single = active.FirstOrDefault();
                        phase = single.Status?.Phase ?? "";
                        text = single.Status?.Text ?? L.T("client.host.connecting");
                    }
                    else if (problems.Count == 0)
                    {
                        phase = "";
                        text = L.T("client.host.sharingIn", ("count", _hosts.Count));
                    }
                    else if (problems.Count == _hosts.Count)
                    {
                        phase = "error";
                        text = problems[0].Status.Text;
                    }
                    else
                    {
                        // Partial failure is shown in warning colors. For example, 3 hosts with 1
                        // in error show 2 of 3 together with the failing group and its error.
                        phase = "incoming";
                        text = L.T("client.host.sharingPartly", ("ok", _hosts.Count - problems.Count), ("total", _hosts.Count),
                            ("group", _hosts[problems[0].Group].GroupName), ("error", problems[0].Status.Text));
                    }
                }
            }
        }

        HostStatusText.Text = text;
        HostStatusText.Foreground = PhaseBrush(phase);
        _tray.SetStatus(text);
    }

    /// <summary>
    /// Called from host threads and posted to the UI thread. The text shows the latest stats from
    /// any host, and a rate of zero frames per second or less clears it.
    /// </summary>
    private void OnHostStats(HostSessionStats stats)
    {
        Dispatcher.BeginInvoke(() => SessionStatsText.Text = stats.Fps <= 0
            ? string.Empty
            : L.T("client.host.stats", ("fps", stats.Fps.ToString("0")), ("rate", Shared.Format.Rate(stats.BytesPerSecond)),
                ("width", stats.ScreenWidth), ("height", stats.ScreenHeight), ("total", Shared.Format.Bytes(stats.TotalBytes))));
    }

    /// <summary>
    /// Tracks session start and end per group. When a session ends, the group's password is read
    /// again after a short delay.
    /// </summary>
    private void OnHostSessionChanged(string groupId)
    {
        // Shared button, multiple services: enabled while any host is in a session.
        DropSessionButton.IsEnabled = _hosts.Values.Any(h => h.Service.InSession);

        if (!_hosts.TryGetValue(groupId, out var handle))
        {
            return;     // race: Stop removed host while invoke queued
        }

        if (handle.Service.InSession)
        {
            // A group counts as having ended a session only after it was seen in one, so the first
            // report of an idle host triggers nothing.
            _wasInSession.Add(groupId);
        }
        else if (_wasInSession.Remove(groupId))
        {
            _ = RefreshPasswordAfterSessionAsync(groupId);
        }
    }

    /// <summary>
    /// The row is looked up after the delay, because rows may have been rebuilt or removed in the
    /// meantime.
    /// </summary>
    private async Task RefreshPasswordAfterSessionAsync(string groupId)
    {
        // Give the relay a moment to store the mode after the session.
        await Task.Delay(TimeSpan.FromSeconds(3));
        var row = _hostRows.FirstOrDefault(r => r.Member.GroupId == groupId);
        if (row is not null)
        {
            await RefreshPasswordAsync(row);
        }
    }

    /// <summary>
    /// Drops the sessions of all hosts, because the window has only one drop button for every
    /// group.
    /// </summary>
    private void DropSession_Click(object sender, RoutedEventArgs e)
    {
        foreach (var handle in _hosts.Values)
        {
            handle.Service.DropSession();
        }

        DropSessionButton.IsEnabled = false;
    }

    /// <summary>
    /// Asks the user about an incoming request. While the window is hidden the
    /// tray announces the request as well.
    /// </summary>
    private Task<SessionApproval> ShowIncomingRequestAsync(Shared.IncomingMessage request)
    {
        return Dispatcher.InvokeAsync(() =>
        {
            var dialog = new IncomingRequestWindow(request);
            if (IsVisible)
            {
                dialog.Owner = this;
            }
            else
            {
                // Without an owner the dialog is centered on the screen.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // The group part of the tray text is empty when the request names no group.
                string groupRef = string.IsNullOrWhiteSpace(request.GroupName) ? "" : L.T("client.tray.requestGroup", ("group", request.GroupName));
                _tray.Notify(L.T("client.incoming.title"), L.T("client.tray.requestText", ("name", request.ViewerName), ("id", Format.PeerId(request.ViewerId)), ("group", groupRef)), false);
            }

            bool accepted = dialog.ShowDialog() == true;
            // File access is granted only when the request was accepted and the dialog allowed
            // files.
            return new SessionApproval(accepted, accepted && dialog.AllowFiles, null);
        }).Task;
    }

    // ---- Devices at the relay ---------------------------------------

    /// <summary>
    /// One row per sharing group; existing rows are kept so typed passwords survive.
    /// </summary>
    private void RebuildHostRows()
    {
        // Without groups the list is empty, so every row is removed.
        var members = _groups?.HostingMembers.ToList() ?? [];

        // Rows leave and arrive without rebuilding the rest.
        foreach (var row in _hostRows.Where(r => !members.Any(m => m.GroupId == r.Member.GroupId)).ToList())
        {
            _hostRows.Remove(row);
        }

        foreach (var member in members)
        {
            var row = _hostRows.FirstOrDefault(r => r.Member.GroupId == member.GroupId);
            if (row is not null)
            {
                // A kept row gets the current member object, which may carry a renewed
                // certificate.
                row.Member = member;
                continue;
            }

            var fresh = new HostRow(member);
            _hostRows.Add(fresh);
            // Only new rows read their password from the relay.
            _ = RefreshPasswordAsync(fresh);
        }

        HostRowsEmptyText.Visibility = _hostRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateHostRowStatuses();
    }

    /// <summary>
    /// Reads the passwords one row at a time over a copy of the rows, because rows can change
    /// during the awaits.
    /// </summary>
    private async Task RefreshPasswordsAsync()
    {
        foreach (var row in _hostRows.ToList())
        {
            await RefreshPasswordAsync(row);
        }
    }

    private async Task RefreshPasswordAsync(HostRow row)
    {
        var groups = _groups;
        // A row the user is editing is never overwritten; the check is repeated after the await.
        if (groups is null || row.Dirty)
        {
            return;                 // never over something the user has started typing
        }

        try
        {
            var response = await groups.GetPasswordAsync(row.Member, CancellationToken.None);
            if (row.Dirty)
            {
                return;             // typed while the question was in flight
            }

            // A successful read also clears any earlier failure note.
            row.Apply(response.PasswordMode, response.RequiresPassword, response.Password);
            row.Note = "";
        }
        catch (Exception ex)
        {
            row.Note = L.T("client.pw.loadFailed", ("error", ex.Message));
            row.NoteBrush = Res("Warn");
        }
    }

    /// <summary>
    /// A password policy pushed through a host updates its row. Legacy rows and rows being edited
    /// are left alone.
    /// </summary>
    private void OnHostPolicy(string groupId, HostPolicyMessage policy)
    {
        var row = _hostRows.FirstOrDefault(r => r.Member.GroupId == groupId);
        if (row is null || row.IsLegacy || row.Dirty)
        {
            return;
        }

        // A mode other than `ModeNone` means a password is required.
        row.Apply(policy.PasswordMode, policy.PasswordMode != HostRow.ModeNone, policy.Password);
        if (policy.PasswordMode != HostRow.ModeNone && policy.Password is null)
        {
            // The policy carries no password: ask for it.
            _ = RefreshPasswordAsync(row);
        }
    }

    /// <summary>
    /// The row is found through the clicked control's data context.
    /// </summary>
    private static HostRow? RowOf(object? sender) => (sender as FrameworkElement)?.DataContext as HostRow;

    private void HostShow_Click(object sender, RoutedEventArgs e) => RowOf(sender)?.TogglePasswordVisible();

    private void HostGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row)
        {
            return;
        }

        // The generated password only fills the row; it reaches the relay only through "save",
        // which the note points out.
        row.SetPassword(DevicePassword.Generate(8), true);
        row.Note = L.T("client.pw.unsaved");
        row.NoteBrush = Res("Warn");
    }

    /// <summary>
    /// Saves the row's password at the relay. An empty require flag is possible only on legacy
    /// rows, where null is sent and the password requirement is turned off.
    /// </summary>
    private async void HostSave_Click(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row || _groups is null)
        {
            return;
        }

        // Non-legacy groups always require a password; only legacy rows follow their checkbox.
        bool require = !row.IsLegacy || row.RequirePassword;
        string password = row.Password.Trim();
        // A required password must be 4 to 128 characters long after trimming, or nothing is sent.
        if (require && (password.Length < 4 || password.Length > 128))
        {
            row.Note = L.T("client.pw.length");
            row.NoteBrush = Res("Bad");
            return;
        }

        row.Busy = true;
        row.Note = L.T("client.pw.saving");
        row.NoteBrush = Res("Muted");
        try
        {
            await _groups.SetPasswordAsync(row.Member, require ? password : null, CancellationToken.None);
            // After saving, the row shows the saved state: own mode for non-legacy groups, and no
            // password when the requirement is off.
            row.Apply(row.IsLegacy ? null : HostRow.ModeOwn, require, require ? password : null);
            row.Note = require ? L.T("client.pw.savedRequired", ("group", row.GroupName)) : L.T("client.pw.savedNotRequired", ("group", row.GroupName));
            row.NoteBrush = Res("Good");
            AppendLog(require ? L.T("client.log.pwChanged", ("group", row.GroupName)) : L.T("client.log.pwDisabled", ("group", row.GroupName)));
        }
        catch (Exception ex)
        {
            row.Note = L.T("client.pw.saveFailed", ("error", ex.Message));
            row.NoteBrush = Res("Bad");
            AppendLog(L.T("client.log.pwSaveError", ("group", row.GroupName), ("error", ex.Message)));
        }
        finally
        {
            row.Busy = false;
        }
    }

    /// <summary>
    /// Remembers which group reached a target, so the next connection to it
    /// tries that group first.
    /// </summary>
    private void RememberTargetGroup(string target, string groupId)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            string normalized = Shared.Format.NormalizePeerId(target);
            lock (_targetGroupsLock)
            {
                if (_settings.TargetGroups.TryGetValue(normalized, out string? known) && known == groupId)
                {
                    return;
                }
                _settings.TargetGroups[normalized] = groupId;
            }
            _settings.Save();
        });
    }

    /// <summary>
    /// Returns the group remembered for a normalized target, or null when none is stored.
    /// </summary>
    private string? GroupFor(string target)
    {
        lock (_targetGroupsLock)
        {
            return _settings.TargetGroups.TryGetValue(Shared.Format.NormalizePeerId(target), out string? groupId) ? groupId : null;
        }
    }

    /// <summary>
    /// Rebuilds the group choices from the registered groups and selects the previous choice again
    /// when that group is still present, otherwise the automatic entry.
    /// </summary>
    private void ResetGroupChoices()
    {
        string? selected = (GroupCombo.SelectedItem as GroupChoice)?.GroupId;
        _groupChoices.Clear();
        _groupChoices.Add(AutoGroupChoice);
        foreach (var member in _groups?.OrderedFor(null) ?? [])
        {
            _groupChoices.Add(new GroupChoice(member.GroupId, member.GroupName));
        }

        GroupCombo.SelectedItem = _groupChoices.FirstOrDefault(c => c.GroupId == selected) ?? AutoGroupChoice;
    }

    /// <summary>
    /// Connects to the target id, checks the peer's key pin and opens a viewer. The viewer gets a
    /// reconnect delegate that repeats the same connection.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var groups = _groups;
        if (groups is null)
        {
            ConnectStatusText.Foreground = Res("Warn");
            ConnectStatusText.Text = L.T("client.host.needCertificate");
            AppendLog(L.T("client.log.connectNoCertificate"));
            return;
        }

        string target = Shared.Format.NormalizePeerId(TargetBox.Text);
        // After normalizing, the id must have exactly the standard length; otherwise nothing is
        // sent to the relay.
        if (target.Length != Shared.Format.PeerIdLength)
        {
            ConnectStatusText.Foreground = Res("Bad");
            ConnectStatusText.Text = L.T("client.connect.badId");
            // The log names the rejected input, or a word for "empty" when the box held only
            // spaces.
            AppendLog(L.T("client.log.badId", ("id", TargetBox.Text.Trim().Length == 0 ? L.T("client.log.empty") : TargetBox.Text.Trim())));
            return;
        }

        ConnectButton.IsEnabled = false;
        ConnectStatusText.Foreground = Res("Muted");
        ConnectStatusText.Text = L.T("client.host.connecting");

        try
        {
            SaveSettingsFromUi();
            bool allowInput = ViewerAllowInputCheck.IsChecked == true;
            string? password = TargetPasswordBox.Password.Length == 0 ? null : TargetPasswordBox.Password;
            bool allowDirect = DirectCheck.IsChecked == true;
            // A group chosen by hand is used alone. The automatic entry tries the group remembered
            // for the target first and may try others.
            string? manualGroup = (GroupCombo.SelectedItem as GroupChoice)?.GroupId;
            bool onlyManual = manualGroup is not null;
            ViewerSession session = await groups.ConnectAsync(target, manualGroup ?? GroupFor(target),
                allowInput, password, CancellationToken.None, allowDirect, onlyManual);

            // The peer's key must match the pinned one.
            if (!ConfirmHostCertificate(session))
            {
                // A key the user refused ends the session at once.
                session.Dispose();
                ConnectStatusText.Foreground = Res("Bad");
                ConnectStatusText.Text = L.T("client.connect.keyMismatch");
                AppendLog(L.T("client.log.keyMismatch", ("name", session.PeerName)));
                return;
            }

            ConnectStatusText.Text = L.T("client.connect.connected", ("name", session.PeerName), ("id", session.PeerId), ("code", session.VerificationCode))
                + (DirectCheck.IsChecked == true ? L.T("client.connect.directPending") : ".");
            AppendLog(L.T("client.log.sessionStarted", ("session", session.SessionId), ("name", session.PeerName), ("id", session.PeerId), ("code", session.VerificationCode)));

            // The viewer reconnects itself after a connection loss: a fresh session
            // with the same settings. A changed peer key ends it.
            OpenViewer(session, async ct =>
            {
                // A reconnect uses whatever set is loaded at that moment, and it throws when no
                // set is loaded.
                var next = await (_groups ?? throw new RemoteException(L.T("client.connect.noCertificate"), null))
                    .ConnectAsync(target, manualGroup ?? GroupFor(target), allowInput, password, ct,
                        allowDirect, onlyManual);
                // The key is compared with the first session's key, not with the pin, so a changed
                // key ends the viewer instead of prompting.
                if (!string.Equals(next.PeerKeyFingerprint, session.PeerKeyFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    next.Dispose();
                    throw new HostCertificateChangedException(L.T("client.connect.keyChangedMidSession"));
                }

                AppendLog(L.T("client.log.reconnected", ("name", next.PeerName), ("id", next.PeerId), ("code", next.VerificationCode)));
                return next;
            });
        }
        catch (Exception ex)
        {
            ConnectStatusText.Foreground = Res("Bad");
            ConnectStatusText.Text = ex.Message;
            AppendLog(L.T("client.log.connectError", ("error", ex.Message)));
        }
        finally
        {
            // The button is enabled again only while an identity exists.
            ConnectButton.IsEnabled = _groups is not null;
        }
    }

    private async void RefreshPeers_Click(object sender, RoutedEventArgs e)
    {
        await LoadPeerListAsync();
    }

    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from nested selectors.
        if (!ReferenceEquals(e.OriginalSource, MainTabs))
        {
            return;
        }
        if (ReferenceEquals(MainTabs.SelectedItem, ConnectTab) && _groups is not null)
        {
            _ = LoadPeerListAsync();
        }
    }

    /// <summary>
    /// Reads the peers of every group from the relay. Only one load runs at a time, and it needs
    /// both a loaded set and a relay host.
    /// </summary>
    private async Task LoadPeerListAsync()
    {
        if (_peersLoading)
        {
            return;
        }

        var groups = _groups;
        if (groups is null)
        {
            PeerListStatusText.Foreground = Res("Muted");
            PeerListStatusText.Text = L.T("client.host.needCertificate");
            return;
        }

        if (_relayHostValue.Length == 0)
        {
            PeerListStatusText.Foreground = Res("Muted");
            PeerListStatusText.Text = L.T("client.peers.needRelay");
            return;
        }

        _peersLoading = true;
        RefreshPeersButton.IsEnabled = false;
        PeerListStatusText.Foreground = Res("Muted");
        PeerListStatusText.Text = L.T("client.peers.loading");
        try
        {
            var merged = await groups.ListAsync(CancellationToken.None);
            // Results for a set that was replaced in the meantime are thrown away.
            if (groups != _groups)
            {
                return;                        // the set changed while the question was in flight
            }

            _peerRows.Clear();
            foreach (var (member, peer) in merged)
            {
                _peerRows.Add(new PeerRow(peer.DisplayId, peer.Name, peer.AccessText,
                    peer.StateText, member.GroupName, member.GroupId, peer.RequiresPassword));
            }

            PeerListStatusText.Text = merged.Count == 0 ? L.T("client.peers.none")
                : L.T("client.peers.count", ("count", merged.Count));
            // Failed groups add a note to the count and turn the text to a warning.
            if (groups.Failures.Count > 0)
            {
                PeerListStatusText.Foreground = Res("Warn");
                PeerListStatusText.Text += L.T("client.peers.failedGroups", ("count", groups.Failures.Count));
            }

            // Disabled groups are named so the user sees why their devices are missing.
            var disabled = groups.DisabledGroups;
            DisabledGroupsText.Text = string.Join("\n", disabled.Select(name => L.T("client.peers.listDisabled", ("group", name))));
            DisabledGroupsText.Visibility = disabled.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On error the list is emptied and the message shown, so stale peers do not look
            // current.
            _peerRows.Clear();
            DisabledGroupsText.Visibility = Visibility.Collapsed;
            PeerListStatusText.Foreground = Res("Bad");
            PeerListStatusText.Text = ex.Message;
        }
        finally
        {
            _peersLoading = false;
            RefreshPeersButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Double-clicking a peer fills the target id and selects the peer's group, or the automatic
    /// entry when that group is not offered.
    /// </summary>
    private void PeerListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PeerListBox.SelectedItem is not PeerRow peer)
        {
            return;
        }

        TargetBox.Text = peer.DisplayId;
        GroupCombo.SelectedItem = _groupChoices.FirstOrDefault(c => c.GroupId == peer.GroupId) ?? AutoGroupChoice;
        // A peer that needs no password must not get the one typed for another peer.
        if (!peer.RequiresPassword)
        {
            TargetPasswordBox.Clear();
        }

        TargetPasswordBox.Focus();
    }

    /// <summary>
    /// The brushes come from the window's resources; a missing key makes `FindResource` throw.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Keeps the exact delegates subscribed to a host, so they can be removed again when it stops.
    /// </summary>
    private sealed record HostHandle(HostService Service, string GroupName, Action<HostStatus> OnStatus, Action OnSession, Action<HostPolicyMessage> OnPolicy);

    /// <summary>One choice of the quality profile. <c>Custom</c> means the three
    /// values no longer amount to a standard profile — the hand-set values are
    /// never overwritten silently.</summary>
    private sealed record QualityPreset(string Name, int Fps, int MaxWidth, int Jpeg, bool Custom = false)
    {
        /// <summary>
        /// The combo shows a profile by its name through this override.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record LanguageOption(string Code, string Name);
}
