using Shared;
using System.Windows;
using System.Windows.Threading;

namespace RemoteClient;

/// <summary>Asks whether to accept an incoming remote session; rejects automatically after the countdown.</summary>
public partial class IncomingRequestWindow : Window
{
    readonly DispatcherTimer _timer;

    /// <summary>
    /// This is read by the caller after the dialog returns.
    /// </summary>
    public bool AllowFiles => AllowFilesCheck.IsChecked == true;
    /// <summary>
    /// Each one-second tick subtracts one before checking, so the request is rejected on the 60th
    /// tick.
    /// </summary>
    int _secondsLeft = 60;

    public IncomingRequestWindow(Shared.IncomingMessage request)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        ViewerText.Text = request.ViewerName + "\nID: " + Format.PeerId(request.ViewerId);
        if (!string.IsNullOrWhiteSpace(request.GroupName))
        {
            GroupText.Text = L.T("client.incoming.group", ("group", request.GroupName));
            GroupText.Visibility = Visibility.Visible;
        }
        WarningText.Text = request.AllowInput ? L.T("client.incoming.withControl") : L.T("client.incoming.viewOnly");
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            _secondsLeft--;
            UpdateCountdown();
            // Setting DialogResult closes the dialog, so the timer is stopped first and no further
            // tick runs.
            if (_secondsLeft <= 0) { _timer.Stop(); DialogResult = false; }
        };
        UpdateCountdown();
        _timer.Start();
        // Brings the request to the front, since it can arrive while another window has focus.
        Loaded += (_, _) => Activate();
        // Closing another way, such as the title bar, must also stop the timer so no tick sets
        // DialogResult on a closed window.
        Closed += (_, _) => _timer.Stop();
    }

    void UpdateCountdown() => CountdownText.Text = _secondsLeft > 0 ? L.T("client.incoming.autoReject", ("seconds", _secondsLeft)) : L.T("client.incoming.expired");
    void Accept_Click(object sender, RoutedEventArgs e) { _timer.Stop(); DialogResult = true; }
    void Reject_Click(object sender, RoutedEventArgs e) { _timer.Stop(); DialogResult = false; }
}
