using System.Windows;
using RemoteClient.Service;
using RemoteClient.Services;
using Shared;

namespace RemoteClient;

/// <summary>
/// The program's entry. One executable plays every role: the window (or the tray at login), the
/// Windows service, the service's session agent and the elevated helper verbs of the installer.
/// </summary>
public partial class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        var start = StartArguments.Parse(args);
        switch (start.Role)
        {
            case StartRole.Service:
                L.Use(ClientServiceSettings.Load().Language);
                return ClientWindowsServiceHost.Run();
            case StartRole.Agent:
                L.Use(ClientServiceSettings.Load().Language);
                return SessionAgent.Run();
            case StartRole.ServiceCommand:
                // Elevated and hidden: the result goes back to the window through the result file.
                L.Use(ClientSettings.Load().Language);
                return ClientServiceManager.ExecuteCommand(start.Command!, start.RequestPath, start.ResultPath);
        }

        // Applied before MainWindow's static texts are made.
        L.Use(ClientSettings.Load().Language);
        var app = new App();
        app.InitializeComponent();
        var window = new MainWindow(startInTray: start.Role == StartRole.Tray);
        app.MainWindow = window;
        if (start.Role != StartRole.Tray)
        {
            window.Show();
        }

        return app.Run();
    }
}
