using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RemoteClient.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Shared;

namespace RemoteClient;

public partial class TunnelWindow : Window
{
    readonly ViewerSession _session;
    readonly ClientSettings _settings;
    readonly ObservableCollection<Row> _rows = new();
    readonly DispatcherTimer _refresh;
    bool _closing;

    // One row = one TCP port we listen on: a rule and its live forward (if any).
    sealed class Row : INotifyPropertyChanged
    {
        public TunnelForward? Forward;
        public required TunnelRule Rule;
        public string? Failure;
        public string Local => Forward != null ? $"localhost:{Forward.LocalPort}" : $"localhost:{Rule.LocalPort}";
        public string Target => $"{Rule.Host}:{Rule.Port}";
        public string Active => Forward?.Active.ToString() ?? "—";
        public string Total => Forward?.Total.ToString() ?? "—";
        /// <summary>
        /// A failure to open or the session ending wins over the forward's last error.
        /// </summary>
        public string State => Failure ?? (Forward?.LastError != null ? "⚠ " + Forward.LastError : L.T("client.tunnel.listening"));

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A null property name marks every property changed, so one call redraws all columns.
        /// </summary>
        public void Changed() => PropertyChanged?.Invoke(this, new(null));
    }

    public TunnelWindow(ViewerSession session, ClientSettings settings)
    {
        InitializeComponent();
        _session = session;
        _settings = settings;
        Title = L.T("client.tunnel.windowTitleFor", ("name", session.PeerName));
        ForwardsGrid.ItemsSource = _rows;

        // Ticks every second at Background priority, so input is handled before the counters
        // redraw.
        _refresh = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => Refresh(), Dispatcher);
        _session.ForwardsChanged += OnForwardsChanged;
        _session.Ended += OnEnded;

        // Re-open what this computer forwarded last time.
        if (_settings.Tunnels.TryGetValue(_session.PeerId, out var saved))
            foreach (var rule in saved.ToList())
                Start(rule.LocalPort, rule.Host, rule.Port, save: false, quiet: true);

        _refresh.Start();
        Refresh();
    }

    /// <summary>Opens one rule and remembers it. Never throws — a saved port that will not open is a
    /// row like any other, with its reason, so nothing is forgotten.</summary>
    void Start(int localPort, string host, int port, bool save, bool quiet)
    {
        var rule = new TunnelRule { LocalPort = localPort, Host = host, Port = port };
        var row = new Row { Rule = rule };
        try
        {
            row.Forward = _session.StartForward(localPort, host, port);
        }
        catch (SocketException e)
        {
            row.Failure = L.T("client.tunnel.portUnavailable", ("port", localPort), ("error", e.SocketErrorCode));
            if (!quiet)
            {
                MessageDialog.Show(this, L.T("client.tunnel.cantListen", ("port", localPort), ("error", e.Message)),
                    L.T("client.tunnel.title"), icon: MessageBoxImage.Warning);
                // A port the user just asked for that cannot open is reported and dropped, while a
                // restored one (quiet) stays as a row carrying its reason.
                return;
            }
        }
        catch (RemoteException e)   // the computer that opens the tunnel was not allowed to
        {
            if (!quiet)
                MessageDialog.Show(this, e.Message, L.T("client.tunnel.title"), icon: MessageBoxImage.Warning);
            return;                 // not kept: saving a port that no rule can open again is noise
        }
        _rows.Add(row);
        if (save) Save();
    }

    void Save()
    {
        // What is left to keep: every port we listen on, even those that failed to open —
        // otherwise one busy port would make us forget the rest.
        _settings.Tunnels[_session.PeerId] = _rows
            .Select(r => new TunnelRule { LocalPort = r.Forward?.LocalPort ?? r.Rule.LocalPort, Host = r.Rule.Host, Port = r.Rule.Port })
            .ToList();
        // A computer with no forwards left loses its entry instead of keeping an empty list.
        if (_settings.Tunnels[_session.PeerId].Count == 0) _settings.Tunnels.Remove(_session.PeerId);
        try { _settings.Save(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { /* keeping them next time is nice to have */ }
    }

    /// <summary>
    /// Marshals onto this window's dispatcher, so Refresh touches the rows and StatsText on the UI
    /// thread.
    /// </summary>
    void OnForwardsChanged() => Dispatcher.BeginInvoke(Refresh);

    void Refresh()
    {
        foreach (var row in _rows) row.Changed();
        var active = _rows.Sum(r => r.Forward?.Active ?? 0);
        StatsText.Text = L.T("client.tunnel.stats",
            ("active", active), ("sent", Format.Bytes(_session.TunnelBytesSent)), ("received", Format.Bytes(_session.TunnelBytesReceived)));
    }

    void Add_Click(object sender, RoutedEventArgs e) => Add();

    void PortBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Add();
    }

    void Add()
    {
        var host = HostBox.Text.Trim();
        if (host.Length == 0) host = "localhost";

        if (!int.TryParse(PortBox.Text.Trim(), out var target) || target is < 1 or > 65535)
        {
            MessageDialog.Show(this, L.T("client.tunnel.needTargetPort"), L.T("client.tunnel.title"), icon: MessageBoxImage.Information);
            PortBox.Focus();
            return;
        }

        int localPort;
        var requested = LocalPortBox.Text.Trim();
        if (requested.Length == 0)
        {
            // 0 means no fixed number. Save stores Forward.LocalPort when there is a forward, so
            // the port actually opened is remembered, not 0.
            localPort = IsFree(target) ? target : 0;             // the usual case: same number
        }
        else if (!int.TryParse(requested, out localPort) || localPort is < 1 or > 65535)
        {
            MessageDialog.Show(this, L.T("client.tunnel.badLocalPort"), L.T("client.tunnel.title"), icon: MessageBoxImage.Information);
            LocalPortBox.Focus();
            return;
        }

        // Only open forwards are compared, so a row whose saved port failed does not block reusing
        // that number.
        if (localPort != 0 && _rows.Any(r => r.Forward?.LocalPort == localPort))
        {
            MessageDialog.Show(this, L.T("client.tunnel.portInUse", ("port", localPort)),
                L.T("client.tunnel.title"), icon: MessageBoxImage.Information);
            return;
        }

        Start(localPort, host, target, save: true, quiet: false);
        LocalPortBox.Clear();
        PortBox.Clear();
        Refresh();
    }

    /// <summary>Can this computer listen on <paramref name="port"/> right now? Taken ports are a
    /// normal answer: forwarding two services that use the same number is the whole point of it.</summary>
    static bool IsFree(int port)
    {
        try
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (ForwardsGrid.SelectedItem is not Row row) return;
        if (row.Forward is { } forward) _session.StopForward(forward);
        _rows.Remove(row);
        Save();
        Refresh();
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, falls back to the first row that has an open forward.
        var row = ForwardsGrid.SelectedItem as Row ?? _rows.FirstOrDefault(r => r.Forward != null);
        if (row?.Forward == null) return;
        // true keeps the text on the clipboard after this process exits.
        try { System.Windows.Clipboard.SetDataObject(row.Local, true); }
        catch (COMException) { /* the clipboard is in use by someone else */ }
    }

    /// <summary>
    /// Runs on the UI thread. The timer stops so Refresh cannot redraw the rows while the
    /// session-ended reason is being set.
    /// </summary>
    void OnEnded(string reason) => Dispatcher.BeginInvoke(() =>
    {
        _refresh.Stop();
        foreach (var row in _rows)
        {
            row.Failure = L.T("client.tunnel.sessionEnded");
            row.Changed();
        }
    });

    protected override void OnClosing(CancelEventArgs e)
    {
        // We keep serving until the session ends or we exit; the window is only hidden.
        if (!_closing)
        {
            // Cancelled and hidden. Only CloseForGood really closes the window.
            e.Cancel = true;
            Hide();
            Owner?.Activate();
        }
        base.OnClosing(e);
    }

    public void CloseForGood()
    {
        // Set before Close so OnClosing lets this close through instead of hiding again.
        _closing = true;
        _refresh.Stop();
        _session.ForwardsChanged -= OnForwardsChanged;
        _session.Ended -= OnEnded;
        Close();
    }
}
