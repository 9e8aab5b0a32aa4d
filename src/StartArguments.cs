namespace RemoteClient;

/// <summary>The roles one executable plays, told apart by its command line.</summary>
internal enum StartRole
{
    Window,
    Tray,
    Service,
    Agent,
    ServiceCommand
}

/// <summary>What <see cref="App.Main"/> reads from its command line.</summary>
internal sealed record StartArguments(StartRole Role, string? Command = null, string? RequestPath = null, string? ResultPath = null)
{
    /// <summary>Written by <see cref="StartupRegistration"/> into the login entry: start hidden in the tray.</summary>
    public const string TraySwitch = "--tray";
    /// <summary>Run under the service control manager.</summary>
    public const string ServiceSwitch = "--service";
    /// <summary>Given by <c>SessionAgentLauncher</c> to the agent it starts in the console session.</summary>
    public const string AgentSwitch = "--agent";

    public static StartArguments Parse(IReadOnlyList<string> args)
    {
        string first = args.Count > 0 ? args[0] : "";
        switch (first)
        {
            case ServiceSwitch:
                return new StartArguments(StartRole.Service);
            case AgentSwitch:
                return new StartArguments(StartRole.Agent);
            case TraySwitch:
                return new StartArguments(StartRole.Tray);
        }

        // The elevated verbs of ClientServiceManager: "--service-install --request <file> --result <file>".
        if (first.StartsWith("--service-", StringComparison.Ordinal))
        {
            return new StartArguments(StartRole.ServiceCommand, first, ValueOf(args, "--request"), ValueOf(args, "--result"));
        }

        return new StartArguments(StartRole.Window);
    }

    private static string? ValueOf(IReadOnlyList<string> args, string name)
    {
        for (int i = 1; i < args.Count - 1; i++)
        {
            if (args[i] == name)
            {
                return args[i + 1];
            }
        }

        return null;
    }
}
