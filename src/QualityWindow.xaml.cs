/*
 * Edits the viewer's custom frame rate, JPEG quality and image width. The result properties are
 * set only when OK passes every check, and then the dialog closes with a true result.
 */
using System.Windows;
using Shared;

namespace RemoteClient;

/// <summary>The viewer's custom quality: frame rate, JPEG quality and image width (-1 for full size).</summary>
public partial class QualityWindow : Window
{
    public int Fps { get; private set; }
    public int Jpeg { get; private set; }
    public int ImageWidth { get; private set; }

    public QualityWindow(int fps, int jpeg, int width)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        Title = L.T("client.quality.title");
        FpsLabel.Text = L.T("client.quality.fps");
        JpegLabel.Text = L.T("client.quality.jpeg");
        WidthLabel.Text = L.T("client.quality.width");
        OkButton.Content = L.T("client.quality.ok");
        CancelButton.Content = L.T("client.quality.cancel");
        FpsBox.Text = fps.ToString();
        JpegBox.Text = jpeg.ToString();
        WidthBox.Text = width.ToString();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Accepted ranges are frame rate 1 to 60, JPEG quality 1 to 100, and width either -1 or at
        // least 320. For example, a width of 0 or 200 is refused, while 320 and -1 pass. The first
        // failing check skips the rest.
        if (!int.TryParse(FpsBox.Text.Trim(), out int fps) || fps is < 1 or > 60
            || !int.TryParse(JpegBox.Text.Trim(), out int jpeg) || jpeg is < 1 or > 100
            || !int.TryParse(WidthBox.Text.Trim(), out int width) || (width != -1 && width < 320))
        {
            ErrorText.Text = L.T("client.quality.invalid");
            return;
        }

        Fps = fps;
        Jpeg = jpeg;
        ImageWidth = width;
        DialogResult = true;
    }
}
