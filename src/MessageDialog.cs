using System.Windows;

namespace RemoteClient;

/// <summary>A message box over the given window, or on its own when the window is hidden in the tray.</summary>
public static class MessageDialog
{
    public static MessageBoxResult Show(Window? owner, string message, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // A hidden owner would leave the box without a visible parent.
        return owner is { IsVisible: true }
            ? MessageBox.Show(owner, message, title, buttons, icon, defaultResult)
            : MessageBox.Show(message, title, buttons, icon, defaultResult);
    }
}
