/*
 * Shows the application in the Windows notification area and turns the icon's menu choices and
 * double-click into the ShowRequested and ExitRequested events for the owner to handle. The owner
 * keeps the tooltip current with SetStatus, raises balloons with Notify, and calls Dispose to
 * remove the icon.
 */
using System.Windows.Forms;
using Shared;

namespace RemoteClient;

/// <summary>The notification-area icon: status tooltip, balloons, and the Show/Exit menu.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public event Action? ShowRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(L.T("client.tray.show"), null, (_, _) => ShowRequested?.Invoke());
        menu.Items.Add(L.T("client.tray.exit"), null, (_, _) => ExitRequested?.Invoke());
        // The executable's own icon is used; if the process path is unknown or gives no icon, the
        // stock application icon is used instead.
        _icon = new NotifyIcon
        {
            Icon = Environment.ProcessPath is { } exe
                ? System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application
                : System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
    }

    /// <summary>The tooltip; Windows cuts it at 127 characters.</summary>
    public void SetStatus(string text) =>
        _icon.Text = text.Length > 127 ? text[..127] : text;

    /// <summary>
    /// The balloon asks for 5000 ms, and the error flag picks the Error icon over the Info icon.
    /// </summary>
    public void Notify(string title, string text, bool error) =>
        _icon.ShowBalloonTip(5000, title, text, error ? ToolTipIcon.Error : ToolTipIcon.Info);

    public void Dispose()
    {
        // The icon is hidden first; then the menu made in the constructor and the icon are
        // disposed.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
