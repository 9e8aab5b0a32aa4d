/*
 * Ties the window's controls to the session's file calls. Loading fetches the drive roots and then
 * the host's default folder, and every move between folders goes through NavigateAsync, which
 * keeps the host's answer in _path for the up, refresh, upload, delete and new-folder actions.
 * Each download or upload gets a TransferRow whose cancellation source is linked to the window's.
 * It runs inside TransferAsync, which marks how it ended and disposes that source, and AddTransfer
 * trims it from the list once finished. Closing sets _closed, so late failures are no longer
 * shown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RemoteClient.Services;
using Shared;

namespace RemoteClient;

/// <summary>
/// Browses the host's drives and folders and moves files both ways through the session's file
/// API. The session runs one download and one upload at a time; more wait there, shown as
/// waiting. Closing the window (the viewer does so when the session ends or reconnects) cancels
/// every transfer.
/// </summary>
public partial class FileTransferWindow : Window
{
    /// <summary>Finished transfers kept in the list.</summary>
    const int KeptTransfers = 20;

    /// <summary>
    /// These are characters a Windows file name cannot contain. CreateFolderAsync refuses a name
    /// that holds any of them.
    /// </summary>
    static readonly char[] BadNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    readonly ViewerSession _session;
    readonly CancellationTokenSource _cts = new();
    readonly ObservableCollection<TransferRow> _transfers = new();
    /// <summary>
    /// This is the folder the host last listed, in the form the host returned rather than what was
    /// typed. It changes only on a successful listing.
    /// </summary>
    string _path = "";
    /// <summary>Counts folder requests, so a slow answer cannot replace a newer one.</summary>
    int _listing;
    /// <summary>
    /// Set on close, so errors and the overwrite question no longer reach a closed window.
    /// </summary>
    bool _closed;

    /// <summary>
    /// Folders get a marker and a blank size. The change time is shown in local time, in the
    /// current culture's short date and time.
    /// </summary>
    sealed class FileRow(RemoteFileEntry entry)
    {
        public RemoteFileEntry Entry => entry;
        public string Name => (entry.IsDirectory ? "📁 " : "") + entry.Name;
        public string Size => entry.IsDirectory ? "" : Format.Bytes(entry.Size);
        public string Modified => entry.LastWriteUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    sealed class TransferRow : Bindable
    {
        readonly string _name;
        readonly bool _upload;
        readonly long _size;
        long _done;
        /// <summary>
        /// This stays null while the transfer runs. Finish sets the final text, and that is what
        /// Finished tests.
        /// </summary>
        string? _state;

        public TransferRow(string name, bool upload, long size, CancellationToken window)
        {
            _name = name;
            _upload = upload;
            _size = size;
            // The source is linked, so cancelling it stops only this transfer, while cancelling
            // the window source stops them all.
            Cts = CancellationTokenSource.CreateLinkedTokenSource(window);
            // Made on the UI thread, so reports arrive there.
            Progress = new Progress<long>(done =>
            {
                _done = done;
                RaiseAll(nameof(Text), nameof(Percent));
            });
        }

        public CancellationTokenSource Cts { get; }
        public IProgress<long> Progress { get; }
        public bool Finished => _state != null;

        public string Text => L.T(_upload ? "client.files.uploadRow" : "client.files.downloadRow", ("name", _name),
            ("state", _state ?? (_done == 0 ? L.T("client.files.waiting") : $"{Format.Bytes(_done)} / {Format.Bytes(_size)}")));

        /// <summary>
        /// For example, 50 of 200 bytes gives 25, and more bytes than the stated size still show
        /// 100. An empty file shows 0 until it finishes, then 100.
        /// </summary>
        public double Percent => _size > 0 ? Math.Min(100, _done * 100.0 / _size) : Finished ? 100 : 0;

        public void Finish(string state)
        {
            _state = state;
            RaiseAll(nameof(Text), nameof(Percent));
        }
    }

    public FileTransferWindow(ViewerSession session)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _session = session;
        Title = L.T("client.files.title", ("name", session.PeerName));
        UpButton.ToolTip = L.T("client.files.up");
        RefreshButton.Content = L.T("client.files.refresh");
        NameColumn.Header = L.T("client.files.name");
        SizeColumn.Header = L.T("client.files.size");
        ModifiedColumn.Header = L.T("client.files.modified");
        DownloadButton.Content = L.T("client.files.download");
        UploadButton.Content = L.T("client.files.upload");
        DeleteButton.Content = L.T("client.files.delete");
        FolderNameBox.ToolTip = L.T("client.files.folderNameTip");
        NewFolderButton.Content = L.T("client.files.newFolder");
        CancelButton.Content = L.T("client.files.cancel");
        CancelButton.ToolTip = L.T("client.files.cancelTip");
        TransfersList.ItemsSource = _transfers;
        SetBrowsing(false);
        Loaded += async (_, _) => await LoadRootsAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            _cts.Cancel();
        };
    }

    void SetBrowsing(bool enabled)
    {
        foreach (var control in new UIElement[] { DriveCombo, UpButton, PathBox, RefreshButton, FilesList,
                     DownloadButton, UploadButton, DeleteButton, FolderNameBox, NewFolderButton })
            control.IsEnabled = enabled;
    }

    /// <summary>
    /// Exceptions of other types pass through the filters that use this uncaught.
    /// </summary>
    static bool IsFailure(Exception ex) => ex is RemoteException or IOException or InvalidDataException
        or ObjectDisposedException or UnauthorizedAccessException or ArgumentException or NotSupportedException;

    void ShowStatus(string text)
    {
        StatusText.Text = text;
        // Clearing the local value drops the red colour ShowError set and goes back to the styled
        // default.
        StatusText.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
    }

    void ShowError(Exception ex)
    {
        if (_closed) return;
        StatusText.Text = ex.Message;
        StatusText.Foreground = (Brush)FindResource("Bad");
    }

    async Task LoadRootsAsync()
    {
        ShowStatus(L.T("client.files.loading"));
        try
        {
            var roots = await _session.GetFileRootsAsync(_cts.Token);
            DriveCombo.ItemsSource = roots.Entries;
            // The controls are enabled only once the roots arrive. If fetching them fails, the
            // controls stay off.
            SetBrowsing(true);
            await NavigateAsync(roots.DefaultPath);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (IsFailure(ex)) { ShowError(ex); }
    }

    async Task NavigateAsync(string path)
    {
        // Each request takes a new number, and an answer is used only if no later request started
        // meanwhile. For example, click folder A (1), then B (2), and A answers last: 1 differs
        // from 2, so A's listing and any error of A's are dropped.
        var listing = ++_listing;
        ShowStatus(L.T("client.files.loading"));
        try
        {
            var list = await _session.ListFilesAsync(path, _cts.Token);
            if (listing != _listing) return;
            _path = list.Path;
            PathBox.Text = _path;
            FilesList.ItemsSource = list.Entries.Select(entry => new FileRow(entry)).ToList();
            ShowStatus(L.T("client.files.count", ("count", list.Entries.Count)));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (IsFailure(ex))
        {
            if (listing == _listing) ShowError(ex);
        }
    }

    /// <summary>The folder above <paramref name="path"/> with its separator kept ("C:\Users\x" → "C:\Users\"), or null at a root.</summary>
    static string? ParentPath(string path)
    {
        // Traces: "C:\" trims to "C:", has no separator and gives null. "/home/x" gives "/home/",
        // "/home" gives "/", and "/" trims to empty and gives null.
        var trimmed = path.TrimEnd('\\', '/');
        var cut = trimmed.LastIndexOfAny(['\\', '/']);
        return cut < 0 ? null : trimmed[..(cut + 1)];
    }

    /// <summary>A path in a host folder, with the separator that folder uses.</summary>
    static string Combine(string folder, string name)
    {
        // A folder with only forward slashes keeps them; any other folder gets a backslash.
        // "/home/x" with "a" gives "/home/x/a", and "C:\" with "a" gives "C:\a".
        var separator = folder.Contains('/') && !folder.Contains('\\') ? '/' : '\\';
        return folder.TrimEnd('\\', '/') + separator + name;
    }

    FileRow? Selected => FilesList.SelectedItem as FileRow;

    async void DriveCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // NavigateAsync catches its own expected failures. That matters here, because an async
        // void handler has no caller to receive an exception.
        if (DriveCombo.SelectedItem is RemoteFileEntry root) await NavigateAsync(root.FullPath);
    }

    async void Up_Click(object sender, RoutedEventArgs e)
    {
        if (ParentPath(_path) is { } parent) await NavigateAsync(parent);
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await NavigateAsync(_path);

    async void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The path is sent trimmed, as typed. If the listing fails, _path keeps the previous
        // folder while the box still shows the typed text.
        if (e.Key == Key.Enter) await NavigateAsync(PathBox.Text.Trim());
    }

    async void FilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is not { } row) return;
        if (row.Entry.IsDirectory) await NavigateAsync(row.Entry.FullPath);
        else await DownloadAsync(row.Entry);
    }

    async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { Entry.IsDirectory: false } row) await DownloadAsync(row.Entry);
        else ShowStatus(L.T("client.files.pickFile"));
    }

    async Task DownloadAsync(RemoteFileEntry entry)
    {
        var dialog = new SaveFileDialog { FileName = entry.Name, Title = L.T("client.files.saveTitle") };
        if (dialog.ShowDialog(this) != true) return;
        var local = dialog.FileName;
        var row = AddTransfer(entry.Name, upload: false, entry.Size);
        await TransferAsync(row, () => _session.DownloadFileAsync(entry.FullPath, local, row.Progress, row.Cts.Token));
    }

    async void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = L.T("client.files.uploadTitle") };
        if (dialog.ShowDialog(this) != true) return;
        // The folder is captured at the click, so navigating away during the uploads does not move
        // their target.
        var folder = _path;
        // Each waits for the one before it in the session.
        await Task.WhenAll(dialog.FileNames.Select(file => UploadAsync(file, folder)));
    }

    async Task UploadAsync(string local, string folder)
    {
        var name = Path.GetFileName(local);
        var target = Combine(folder, name);
        long size;
        // The size is read before any row is made. If that fails, the error goes to the status
        // line and no row is added.
        try { size = new FileInfo(local).Length; }
        catch (Exception ex) when (IsFailure(ex)) { ShowError(ex); return; }
        var row = AddTransfer(name, upload: true, size);
        // The first attempt never overwrites. If the host reports that the target exists while the
        // window is open, the user is asked. A No ends the row as cancelled, and a Yes repeats the
        // upload with overwrite on, reusing the row's progress and token.
        var uploaded = await TransferAsync(row, async () =>
        {
            try
            {
                await _session.UploadFileAsync(local, target, false, row.Progress, row.Cts.Token);
            }
            catch (RemoteException ex) when (ex.Key == "client.filesvc.targetExists" && !_closed)
            {
                if (MessageDialog.Show(this, L.T("client.files.overwrite", ("name", name)), Title,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    throw new OperationCanceledException();
                await _session.UploadFileAsync(local, target, true, row.Progress, row.Cts.Token);
            }
        });
        // The listing is refreshed only after a success, and only while the same folder is still
        // shown.
        if (uploaded && !_closed && folder == _path) await NavigateAsync(_path);
    }

    TransferRow AddTransfer(string name, bool upload, long size)
    {
        var row = new TransferRow(name, upload, size, _cts.Token);
        _transfers.Add(row);
        // Only finished rows are removed, oldest first. With 21 rows and the first one finished,
        // that row goes and 20 remain; with none finished, the list grows past the limit.
        while (_transfers.Count > KeptTransfers && _transfers.FirstOrDefault(t => t.Finished) is { } old)
            _transfers.Remove(old);
        TransfersList.ScrollIntoView(row);
        return row;
    }

    /// <summary>Runs one transfer and shows how it ended; true when it succeeded.</summary>
    async Task<bool> TransferAsync(TransferRow row, Func<Task> transfer)
    {
        // Every path marks the row before the finally disposes its linked source. A cancellation,
        // including a refused overwrite, shows as cancelled, and a caught failure shows its
        // message.
        try
        {
            await transfer();
            row.Finish(L.T("client.files.done"));
            return true;
        }
        catch (OperationCanceledException) { row.Finish(L.T("client.files.cancelled")); }
        catch (Exception ex) when (IsFailure(ex)) { row.Finish(L.T("client.files.failed", ("error", ex.Message))); }
        finally { row.Cts.Dispose(); }
        return false;
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The selected transfer, or every running one when none is selected.
        TransferRow[] rows = TransfersList.SelectedItem is TransferRow selected ? [selected] : _transfers.Where(t => !t.Finished).ToArray();
        // Finished rows are skipped even when selected. The catch covers a row whose source
        // TransferAsync has already disposed.
        foreach (var row in rows.Where(r => !r.Finished))
            try { row.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
        {
            ShowStatus(L.T("client.files.pickEntry"));
            return;
        }
        var entry = row.Entry;
        // The question says whether a file or a folder will go, and the folder flag is passed on
        // to the host.
        var question = L.T(entry.IsDirectory ? "client.files.confirmDeleteFolder" : "client.files.confirmDelete", ("name", entry.Name));
        if (MessageDialog.Show(this, question, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _session.DeleteFileAsync(entry.FullPath, entry.IsDirectory, _cts.Token);
            await NavigateAsync(_path);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (IsFailure(ex)) { ShowError(ex); }
    }

    async void FolderNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await CreateFolderAsync();
    }

    async void NewFolder_Click(object sender, RoutedEventArgs e) => await CreateFolderAsync();

    async Task CreateFolderAsync()
    {
        var name = FolderNameBox.Text.Trim();
        // Empty names, "." and "..", and names such as "a/b" or "x:y" are refused, and focus
        // returns to the box.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(BadNameChars) >= 0)
        {
            ShowStatus(L.T("client.files.badName"));
            FolderNameBox.Focus();
            return;
        }
        try
        {
            await _session.CreateFolderAsync(Combine(_path, name), _cts.Token);
            // The box is cleared only after the host has created the folder, so on failure the
            // typed name stays for another try.
            FolderNameBox.Clear();
            await NavigateAsync(_path);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (IsFailure(ex)) { ShowError(ex); }
    }
}
