using System.Windows;
using System.Windows.Input;
using RemoteClient.Services;
using Shared;

namespace RemoteClient;

/// <summary>
/// A shell ("cmd" or "powershell") on the host: shows what it writes, sends each typed line,
/// Ctrl+C interrupts it, and closing the window ends it. Both shells run without prompt or echo,
/// so the window echoes the lines it sends.
/// </summary>
public partial class TerminalWindow : Window
{
    /// <summary>Output kept on screen; older text is dropped so a chatty command cannot grow it without end.</summary>
    const int MaxOutput = 256 * 1024;

    readonly ViewerSession _session;
    readonly int _id;
    bool _running;
    bool _closed;

    public TerminalWindow(ViewerSession session, string shell)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _session = session;
        Title = L.T("client.terminal.title", ("shell", shell == "powershell" ? "PowerShell" : "cmd"), ("name", session.PeerName));
        InterruptButton.Content = L.T("client.terminal.interrupt");
        InterruptButton.ToolTip = L.T("client.terminal.interruptTip");
        StatusText.Text = L.T("client.terminal.opening");
        SetRunning(false);

        // Subscribed before opening, so the answer cannot pass unseen; every handler marshals to
        // this window's thread, where _id is already set.
        _session.TerminalOpened += OnOpened;
        _session.TerminalOutput += OnOutput;
        _session.TerminalExited += OnExited;
        _session.Ended += OnEnded;
        _id = _session.OpenTerminal(shell);
        Closed += OnClosed;
    }

    void SetRunning(bool running)
    {
        _running = running;
        InputBox.IsEnabled = running;
        InterruptButton.IsEnabled = running;
        if (running) InputBox.Focus();
    }

    void OnOpened(int id, string? shell, string? error) => Dispatcher.BeginInvoke(() =>
    {
        if (id != _id || _closed) return;
        if (error != null)
        {
            StatusText.Text = L.T("client.terminal.refused", ("error", error));
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Bad");
            return;
        }
        StatusText.Text = L.T("client.terminal.running", ("shell", shell ?? ""));
        SetRunning(true);
    });

    void OnOutput(int id, string text) => Dispatcher.BeginInvoke(() =>
    {
        if (id == _id && !_closed) Append(text);
    });

    void OnExited(int id, int code) => Dispatcher.BeginInvoke(() =>
    {
        if (id != _id || _closed) return;
        StatusText.Text = L.T("client.terminal.exited", ("code", code));
        SetRunning(false);
    });

    void OnEnded(string reason) => Dispatcher.BeginInvoke(() =>
    {
        if (_closed) return;
        StatusText.Text = L.T("client.terminal.sessionEnded");
        SetRunning(false);
    });

    void Append(string text)
    {
        OutputBox.AppendText(text);
        if (OutputBox.Text.Length > MaxOutput) OutputBox.Text = OutputBox.Text[^(MaxOutput / 2)..];
        OutputBox.ScrollToEnd();
    }

    async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_running) return;
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && InputBox.SelectionLength == 0)
        {
            // With text selected, Ctrl+C copies it as usual.
            e.Handled = true;
            Interrupt();
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var line = InputBox.Text;
        InputBox.Clear();
        Append("> " + line + Environment.NewLine);
        try
        {
            await _session.SendTerminalInputAsync(_id, line + "\r\n");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            // The session is over; Ended says so.
        }
    }

    void Interrupt_Click(object sender, RoutedEventArgs e) => Interrupt();

    void Interrupt()
    {
        Append("^C" + Environment.NewLine);
        _session.InterruptTerminal(_id);
        InputBox.Focus();
    }

    void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _session.TerminalOpened -= OnOpened;
        _session.TerminalOutput -= OnOutput;
        _session.TerminalExited -= OnExited;
        _session.Ended -= OnEnded;
        _session.CloseTerminal(_id);
    }
}
