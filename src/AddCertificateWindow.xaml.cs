/*
 * Collects a .pfx or .p12 path, its password and a remember choice, which the caller reads through
 * Path, Password and Remember once the dialog returns true. The path constructor runs the plain
 * constructor first and then locks the path box and hides browsing and the remember box, so only
 * the password can change.
 */
using System.Windows;
using Microsoft.Win32;
using Shared;

namespace RemoteClient;

/// <summary>
/// Picks a certificate bundle (.pfx) with its password and whether to remember it; given a path,
/// asks only the password of that known file.
/// </summary>
public partial class AddCertificateWindow : Window
{
    public string Path => PathBox.Text.Trim();
    public string Password => PasswordInput.Password;
    public bool Remember => RememberCheck.IsChecked == true;

    public AddCertificateWindow()
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        // The path constructor replaces this title afterwards, because it calls this constructor
        // first.
        Title = L.T("client.addCert.title");
        FileLabel.Text = L.T("client.addCert.file");
        BrowseButton.Content = L.T("client.addCert.browse");
        PasswordLabel.Text = L.T("client.addCert.password");
        RememberCheck.Content = L.T("client.addCert.remember");
        OkButton.Content = L.T("client.addCert.ok");
        CancelButton.Content = L.T("client.addCert.cancel");
        // Focus is chosen on Loaded, after any path constructor has run. A read-only path box
        // means the file is already known, so the password box gets focus.
        Loaded += (_, _) => (PathBox.IsReadOnly ? (UIElement)PasswordInput : PathBox).Focus();
    }

    /// <summary>The password-only form for a certificate already in the settings.</summary>
    public AddCertificateWindow(string path) : this()
    {
        Title = L.T("client.addCert.passwordTitle");
        PathBox.Text = path;
        PathBox.IsReadOnly = true;
        BrowseButton.Visibility = Visibility.Collapsed;
        RememberCheck.Visibility = Visibility.Collapsed;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The label before the bar is localized. The pattern list after it is fixed and accepts
        // both .pfx and .p12 files.
        var dialog = new OpenFileDialog { Filter = L.T("client.addCert.filter") + " (*.pfx;*.p12)|*.pfx;*.p12" };
        if (dialog.ShowDialog(this) == true)
        {
            PathBox.Text = dialog.FileName;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Only the trimmed path's existence is checked here. The password is not tried.
        if (!File.Exists(Path))
        {
            MessageDialog.Show(this, L.T("client.addCert.noFile"), Title, icon: MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
