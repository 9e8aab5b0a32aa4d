/*
 * Shows one remote-desktop session in a WPF window. It draws incoming JPEG frames or a
 * session-managed canvas and overlays the host's cursor. It maps local mouse and keyboard input to
 * the host and offers menus for quality, scaling, resolution, audio, clipboard and power actions.
 * Session events may arrive off the UI thread, so frames, cursor moves and screen info are handed
 * to the Dispatcher, and frames and cursor moves are coalesced so only the newest is drawn. When
 * the session ends, the window either retries through the Reconnect delegate for a limited time or
 * shows a final ended overlay. Closing unhooks every session event and disposes the session.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RemoteClient.Services;
using RemoteClient.Services.Audio;
using Shared;

namespace RemoteClient;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Debounce delay for automatic resolution fitting. Each window resize restarts the timer, so a
    /// host resolution change is sent only after resizing has paused this long.
    /// </summary>
    static readonly TimeSpan FitDelay = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// A decoded cursor shape in two forms: a frozen bitmap for the overlay image and a native
    /// Cursor used when the local pointer is over the screen image. The original shape is kept for
    /// its hotspot and size.
    /// </summary>
    sealed record CursorLook(BitmapSource Image, Cursor Cursor, CursorShape Shape);
    /// <summary>
    /// Shapes cached by ShapeId. It is written from the session's thread in OnCursorReceived and
    /// read on the UI thread, hence the concurrent dictionary. Later updates can refer to a shape
    /// only by its id.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<int, CursorLook> _cursorLooks = new();
    /// <summary>
    /// Newest cursor update not yet applied. Each new update overwrites it, so intermediate
    /// movements are dropped.
    /// </summary>
    CursorUpdate? _pendingCursor;
    CursorUpdate? _cursor;
    /// <summary>
    /// 1 while an ApplyPendingCursor call is queued on the Dispatcher, 0 otherwise. This keeps at
    /// most one such call queued.
    /// </summary>
    int _cursorQueued;
    /// <summary>
    /// Set once any cursor update has been applied. Until then the cursor is treated as drawn into
    /// the frame, and the Show cursor option stays disabled.
    /// </summary>
    bool _cursorStream;
    DispatcherTimer? _fitTimer;
    (int Monitor, int Width, int Height)? _fitRequested;

    /// <summary>
    /// Runs on the session's thread. A shape arriving with the update is cached first, so the
    /// queued UI call can find it by ShapeId.
    /// </summary>
    void OnCursorReceived(CursorUpdate update)
    {
        if (update.Shape is { } shape)
        {
            // A shape that fails to build is skipped. Updates naming that id then fall back to the
            // Arrow cursor or to no overlay.
            try
            {
                _cursorLooks[update.ShapeId] = CreateLook(shape);
            }
            catch
            {
            }
        }

        // Drop older movements.
        Volatile.Write(ref _pendingCursor, update);
        // Only the caller that flips the flag from 0 to 1 queues work. Later updates just replace
        // _pendingCursor and are picked up by that queued call.
        if (Interlocked.CompareExchange(ref _cursorQueued, 1, 0) == 0)
        {
            Dispatcher.BeginInvoke(new Action(ApplyPendingCursor), DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Clears the queued flag before taking the update. An update arriving after this point then
    /// queues a fresh call instead of being stranded.
    /// </summary>
    void ApplyPendingCursor()
    {
        Volatile.Write(ref _cursorQueued, 0);
        var update = Interlocked.Exchange(ref _pendingCursor, null);
        if (update is null)
        {
            return;
        }

        _cursor = update;
        _cursorStream = true;
        UpdateCursorView();
    }

    /// <summary>
    /// Builds both cursor forms from raw BGRA pixels. The stride is four bytes per pixel, so a
    /// 32×32 shape uses 128 bytes per row.
    /// </summary>
    static CursorLook CreateLook(CursorShape shape)
    {
        var image = BitmapSource.Create(shape.Width, shape.Height, 96, 96, PixelFormats.Bgra32, null,
            shape.Pixels, shape.Width * 4);
        // Freezing makes the bitmap read-only and usable across threads, because this runs on the
        // session's thread and the image is shown on the UI thread.
        image.Freeze();

        // The stream is disposed when the method returns, after the Cursor constructor has read
        // it.
        using var stream = new MemoryStream(CursorFile.Build(shape));
        return new CursorLook(image, new Cursor(stream), shape);
    }

    void ScreenImage_MouseEnterLeave(object sender, MouseEventArgs e) => UpdateCursorView();
    void ScreenImage_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateCursorView();

    /// <summary>
    /// Chooses between two ways of showing the remote pointer. While the mouse is over the screen
    /// image and control is allowed, the local pointer takes the remote shape. Otherwise the shape
    /// is drawn as an overlay image at the remote position. With the option off or no cursor data
    /// yet, both are cleared.
    /// </summary>
    void UpdateCursorView()
    {
        if (!_cursorStream || !_settings.ViewerShowCursor || _cursor is not { } cursor)
        {
            ScreenImage.Cursor = null;
            RemoteCursor.Visibility = Visibility.Collapsed;
            return;
        }

        _cursorLooks.TryGetValue(cursor.ShapeId, out var look);

        // The local pointer only mirrors the remote one while it can actually drive the host:
        // control granted, session not ended, and the mouse over the image.
        var overImage = _hostControl && !_ended && ScreenImage.IsMouseOver;
        // Hidden remote cursor gives Cursors.None. An unknown shape id gives Arrow. Off the image,
        // null restores the inherited cursor.
        ScreenImage.Cursor = overImage
            ? (cursor.Visible ? look?.Cursor ?? Cursors.Arrow : Cursors.None)
            : null;

        // The overlay is hidden whenever the local pointer already stands in for it, the remote
        // cursor is hidden, the shape is unknown, or placement fails. Otherwise
        // TryPlaceRemoteCursor has already made it visible.
        if (overImage || !cursor.Visible || look is null || !TryPlaceRemoteCursor(cursor, look))
        {
            RemoteCursor.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Places the overlay using the same centered uniform fit as the displayed image, scaled from
    /// the cursor's region to the image. Example: a 960×600 image element with a 1920×1080 frame
    /// gives fit 0.5, image 960×540, left 0, top 30. A 1920×1080 region then gives scale 0.5, so
    /// cursor (100,200) with hotspot (0,0) lands at (50,130).
    /// </summary>
    bool TryPlaceRemoteCursor(CursorUpdate cursor, CursorLook look)
    {
        if (_frameWidth <= 0 || _frameHeight <= 0 || cursor.RegionWidth <= 0 || cursor.RegionHeight <= 0)
        {
            return false;
        }

        var layoutWidth = ScreenImage.ActualWidth;
        var layoutHeight = ScreenImage.ActualHeight;
        if (layoutWidth <= 0 || layoutHeight <= 0)
        {
            return false;
        }

        // The smaller ratio matches Stretch.Uniform, so the computed rectangle is where the frame
        // really appears inside the element, letterbox bars excluded.
        var fit = Math.Min(layoutWidth / _frameWidth, layoutHeight / _frameHeight);
        var imageWidth = _frameWidth * fit;
        var imageHeight = _frameHeight * fit;
        var left = (layoutWidth - imageWidth) / 2;
        var top = (layoutHeight - imageHeight) / 2;
        var scaleX = imageWidth / cursor.RegionWidth;
        var scaleY = imageHeight / cursor.RegionHeight;

        // Subtracting the hotspot puts the image's top-left corner so that its click point sits on
        // the reported position.
        var x = left + (cursor.X - look.Shape.HotspotX) * scaleX;
        var y = top + (cursor.Y - look.Shape.HotspotY) * scaleY;

        // Positions outside the captured region get no overlay. Such a cursor is on another
        // monitor or outside the frame.
        if (cursor.X < 0 || cursor.Y < 0 || cursor.X >= cursor.RegionWidth || cursor.Y >= cursor.RegionHeight)
        {
            return false;
        }

        // The overlay lives on a separate canvas, so the point is converted from the image's
        // coordinate space to that canvas.
        var screenPoint = ScreenImage.TranslatePoint(new Point(x, y), CursorLayer);
        RemoteCursor.Source = look.Image;
        // The overlay is scaled with the frame, so it keeps its size relative to the remote
        // screen.
        RemoteCursor.Width = look.Shape.Width * scaleX;
        RemoteCursor.Height = look.Shape.Height * scaleY;
        Canvas.SetLeft(RemoteCursor, screenPoint.X);
        Canvas.SetTop(RemoteCursor, screenPoint.Y);
        RemoteCursor.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Toggles automatic host-resolution fitting and persists it. Clearing _fitRequested lets the
    /// next fit send a request even if the target matches an earlier one.
    /// </summary>
    void ToggleFitResolution()
    {
        _settings.ViewerFitResolution = !_settings.ViewerFitResolution;
        SaveSettings();
        _fitRequested = null;

        ApplyScaleLayout();

        if (_settings.ViewerFitResolution)
        {
            ShowToast(L.T("client.viewer.toast.fitResolutionOn"));
            // Fits almost at once (50 ms) instead of waiting for the resize debounce.
            ScheduleResolutionFit(true);
            return;
        }

        _fitTimer?.Stop();

        // Turning fitting off restores the host's original resolution when the monitor reports it
        // was changed. Width and height 0 ask for a restore, and SetResolution shows its own
        // toast.
        var monitor = ResolutionMonitorIndex();
        if (monitor < _monitors.Count && _monitors[monitor].ResolutionChanged)
        {
            SetResolution(monitor, 0, 0);
            return;
        }

        ShowToast(L.T("client.viewer.toast.fitResolutionOff"));
    }

    /// <summary>
    /// Debounces fit requests. Every call restarts one shared timer, so a burst of size changes
    /// results in a single FitResolutionToWindow after the last one.
    /// </summary>
    void ScheduleResolutionFit(bool immediately = false)
    {
        if (!_settings.ViewerFitResolution || _closing)
        {
            return;
        }

        // The timer and its handler are created once and reused. The handler stops the timer so
        // each scheduling fires only once.
        if (_fitTimer is null)
        {
            _fitTimer = new DispatcherTimer { Interval = FitDelay };
            _fitTimer.Tick += (_, _) =>
            {
                _fitTimer.Stop();
                FitResolutionToWindow();
            };
        }

        _fitTimer.Stop();
        _fitTimer.Interval = immediately ? TimeSpan.FromMilliseconds(50) : FitDelay;
        _fitTimer.Start();
    }

    /// <summary>
    /// Asks the host to switch the chosen monitor to the supported mode that best suits the
    /// viewport's size in physical pixels. The choice comes from ResolutionFit.Choose. It needs
    /// control rights and a live session.
    /// </summary>
    void FitResolutionToWindow()
    {
        if (!_settings.ViewerFitResolution || _closing || _ended || !_hostControl)
        {
            return;
        }

        // With several monitors and the "all monitors" view selected (index -1), no single monitor
        // matches the viewport, so nothing is fitted.
        if (_monitors.Count > 1 && _activeMonitor < 0)
        {
            return;
        }

        var monitor = ResolutionMonitorIndex();
        if (monitor >= _monitors.Count || _monitors[monitor].Modes is not { Count: > 0 } supported)
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        // The viewport is measured in device-independent units and converted to pixels. A 1280×720
        // viewport at 125% scaling gives 1600×900.
        var width = (int)Math.Floor(ScreenScroll.ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Floor(ScreenScroll.ActualHeight * dpi.DpiScaleY);
        var target = ResolutionFit.Choose(supported, width, height);

        var monitorInfo = _monitors[monitor];
        // No request when nothing fits or the monitor already has the chosen size.
        if (target is null || (target.Width == monitorInfo.Width && target.Height == monitorInfo.Height))
        {
            return;
        }

        var key = (monitor, target.Width, target.Height);
        if (_fitRequested == key)
        {
            return;
        }

        _fitRequested = key;
        SetResolution(monitor, target.Width, target.Height);
    }

    /// <summary>
    /// Monitor that resolution commands target: the selected one if valid, otherwise the primary,
    /// otherwise index 0. With no primary, FindIndex returns -1 and Math.Max turns it into 0. An
    /// empty list also yields 0, so callers check the index against the count.
    /// </summary>
    int ResolutionMonitorIndex()
    {
        if (_activeMonitor < 0 || _activeMonitor >= _monitors.Count)
        {
            return Math.Max(0, _monitors.ToList().FindIndex(m => m.Primary));
        }

        return _activeMonitor;
    }

    readonly ViewerSession _session;
    readonly ClientSettings _settings;
    readonly ClipboardSync _clipboard;
    readonly PressedKeys _pressed = new();
    readonly SystemKeyHook _systemKeys;
    readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Factory for a new session, called with a cancellation token during automatic reconnection.
    /// Without it, a dropped connection is shown as ended at once.
    /// </summary>
    public Func<CancellationToken, Task<ViewerSession>>? Reconnect { get; set; }
    /// <summary>
    /// Raised with the new session after a successful reconnect. This window does not attach to the
    /// new session itself.
    /// </summary>
    public event Action<ViewerWindow, ViewerSession>? Reconnected;

    /// <summary>
    /// InitializeComponent must run first, because the rest of the constructor uses named elements.
    /// The audio player field is already initialized, so its methods can be subscribed here.
    /// </summary>
    public ViewerWindow(ViewerSession session, ClientSettings settings)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        _session = session;
        _settings = settings;
        _scale = settings.EffectiveViewerScale;
        // The custom scale percent is held between 25 and 400, whatever the settings file
        // contains.
        _scalePercent = Math.Clamp(settings.ViewerScalePercent, 25, 400);
        // Local clipboard changes are forwarded to the host through the session.
        _clipboard = new ClipboardSync(text => _session.SendClipboard(text));

        var displayedId = Format.PeerId(session.PeerId);
        TitleText.Text = session.PeerName + "  [" + displayedId + "]";
        E2eText.Text = "🔒 E2E " + session.VerificationCode;
        UpdatePath();
        Title = $"ARA — {session.PeerName} [{displayedId}]";

        session.FrameReceived += OnFrameReceived;
        session.ScreenInfoReceived += OnScreenInfoReceived;
        session.CursorReceived += OnCursorReceived;
        session.CanvasUpdated += OnCanvasUpdated;
        session.StatsChanged += OnStatsChanged;
        session.Ended += OnEnded;
        session.PathChanged += OnPathChanged;
        session.ClipboardReceived += OnClipboardReceived;
        session.NoticeReceived += OnNoticeReceived;
        session.AudioReceived += _player.Enqueue;
        session.VideoTimestampReceived += _player.OnVideoFrame;
        UpdateTopBar();
        DpiChanged += (_, _) => ApplyScaleLayout();

        // The keyboard hook forwards system keys only while this window is active, control is
        // granted and the session is live. It sends through SendKey, so those keys are tracked as
        // pressed too.
        _systemKeys = new SystemKeyHook(() => IsActive && _hostControl && !_ended, SendKey);

        Loaded += OnLoaded;
        Closed += OnClosed;
        // Losing focus resets the hook and sends key-ups for everything still held. The host does
        // not keep keys down that the local window will never see released.
        Deactivated += (_, _) => { _systemKeys.Reset(); ReleasePressedKeys(); };
    }

    /// <summary>
    /// Applies layout and sends the initial quality and options before starting the session loop,
    /// then waits until the session ends.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Focus();
        Keyboard.Focus(this);
        ApplyScaleLayout();
        UpdateSystemKeyHook();
        SendQuality();
        SendOptions();

        try
        {
            await _session.RunAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            // An exception ending the loop becomes the reason shown in the ended overlay.
            _endReason = ex.Message;
        }

        // When the window itself is closing, no ended overlay is shown. Otherwise the reason from
        // OnEnded, the exception, or a generic text is used, in that order.
        if (!_closing)
        {
            _ended = true;
            ShowEnded(_endReason ?? L.T("client.viewer.connectionClosed"));
        }
    }

    /// <summary>
    /// Guards _pending, which the session thread writes and the UI thread takes.
    /// </summary>
    readonly object _frameGate = new();
    (byte[] Jpeg, int Width, int Height)? _pending;
    /// <summary>
    /// 1 while a RenderNextFrame call is queued or running, so frames arriving meanwhile only
    /// replace _pending.
    /// </summary>
    int _renderQueued;
    WriteableBitmap? _canvasBitmap;
    /// <summary>
    /// Same single-queued-call flag for canvas redraws.
    /// </summary>
    int _canvasQueued;

    /// <summary>
    /// Runs on the session's thread. Only the newest frame is kept; a frame replaced before
    /// rendering is never decoded.
    /// </summary>
    void OnFrameReceived(byte[] jpeg, int width, int height)
    {
        lock (_frameGate)
        {
            _pending = (jpeg, width, height);
        }

        if (Interlocked.CompareExchange(ref _renderQueued, 1, 0) == 0)
        {
            Dispatcher.BeginInvoke(new Action(RenderNextFrame), DispatcherPriority.Render);
        }
    }

    void OnCanvasUpdated()
    {
        if (Interlocked.CompareExchange(ref _canvasQueued, 1, 0) == 0)
        {
            Dispatcher.BeginInvoke(new Action(RenderCanvas), DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Draws the session-managed canvas. Render may create or reuse the WriteableBitmap through the
    /// ref argument, and returns false when there is nothing to show.
    /// </summary>
    void RenderCanvas()
    {
        Volatile.Write(ref _canvasQueued, 0);
        if (!_session.Canvas.Render(ref _canvasBitmap, out _) || _canvasBitmap is null)
        {
            return;
        }

        // Source is reassigned only when the bitmap object changes. An updated in-place bitmap
        // does not need it.
        if (!ReferenceEquals(ScreenImage.Source, _canvasBitmap))
        {
            ScreenImage.Source = _canvasBitmap;
        }

        // A new frame size changes the layout and the cursor mapping, so both are redone only
        // then.
        var sizeChanged = _canvasBitmap.PixelWidth != _frameWidth
            || _canvasBitmap.PixelHeight != _frameHeight;
        _frameWidth = _canvasBitmap.PixelWidth;
        _frameHeight = _canvasBitmap.PixelHeight;
        if (sizeChanged)
        {
            ApplyScaleLayout();
            UpdateCursorView();
        }

        // The first drawn frame hides the connecting overlay. After the session ends the ended
        // overlay stays up.
        if (!_ended)
        {
            StatusOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Decodes and shows the newest pending frame, then either queues itself again or clears the
    /// queued flag.
    /// </summary>
    void RenderNextFrame()
    {
        (byte[] Jpeg, int Width, int Height)? frame;
        lock (_frameGate)
        {
            frame = _pending;
            _pending = null;
        }

        if (frame is not { } f)
        {
            Volatile.Write(ref _renderQueued, 0);
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully during EndInit, so the MemoryStream is not read later and the
            // bitmap can be frozen.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.StreamSource = new MemoryStream(f.Jpeg);
            bitmap.EndInit();
            bitmap.Freeze();

            ScreenImage.Source = bitmap;
            var sizeChanged = f.Width != _frameWidth || f.Height != _frameHeight;
            _frameWidth = f.Width;
            _frameHeight = f.Height;
            if (sizeChanged)
            {
                ApplyScaleLayout();
                UpdateCursorView();
            }

            if (!_ended)
            {
                StatusOverlay.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
        }

        // The check for a newer frame and the clearing of the flag happen under the same lock the
        // producer uses. A frame stored just before is seen here; one stored after finds the flag
        // at 0 and queues its own call.
        lock (_frameGate)
        {
            if (_pending is not null)
            {
                Dispatcher.BeginInvoke(new Action(RenderNextFrame), DispatcherPriority.Render);
                return;
            }

            Volatile.Write(ref _renderQueued, 0);
        }
    }

    /// <summary>
    /// Size in pixels of the last drawn frame or canvas. 0 means nothing has been drawn yet, and
    /// layout and mouse mapping bail out.
    /// </summary>
    int _frameWidth;
    int _frameHeight;
    /// <summary>
    /// Scaling mode: "fit", "original" or "custom", the last using _scalePercent.
    /// </summary>
    string _scale;
    int _scalePercent;
    /// <summary>
    /// Rights reported by the host in screen info. They gate the clipboard, mouse and keyboard
    /// control, and audio.
    /// </summary>
    bool _hostClipboard;
    bool _hostControl;
    bool _hostAudio;
    readonly AudioPlayer _player = new(AudioRenderer.TryOpen);
    /// <summary>
    /// Monitors from the last screen info. It is never null; an absent or empty list becomes an
    /// empty array.
    /// </summary>
    IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
    string _machineName = string.Empty;
    string? _desktop;
    /// <summary>
    /// Selected monitor index, or -1 for all monitors.
    /// </summary>
    int _activeMonitor = -1;
    /// <summary>
    /// True while the combo box is changed from code, so its SelectionChanged handler does not send
    /// a monitor selection back to the host.
    /// </summary>
    bool _updatingMonitors;

    /// <summary>
    /// Screen info arrives on the session's thread. The whole update runs on the UI thread and
    /// refreshes everything that depends on host rights, desktop and monitors.
    /// </summary>
    void OnScreenInfoReceived(ScreenInfoMessage info)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _machineName = info.MachineName;
            _desktop = info.Desktop;
            _activeMonitor = info.ActiveMonitor;
            _hostClipboard = info.Clipboard;
            _hostControl = info.Control;
            _hostAudio = info.Audio;
            UpdateAudioState();
            UpdateCursorView();
            _hostTerminal = info.Terminal;
            _hostTunnels = info.Tunnels;
            UpdateClipboardState();
            UpdateMonitorList(info.Monitors);
            UpdateTitle();
            UpdateSecureAttentionButton();
            // Rights or monitor sizes may have changed, so a fit is rescheduled. It does nothing
            // if fitting is off.
            ScheduleResolutionFit();
        }));
    }

    /// <summary>
    /// Rebuilds the monitor combo only when the list differs in index, position, size, primary flag
    /// or ResolutionChanged. It always stores the new list and reselects the active monitor.
    /// </summary>
    void UpdateMonitorList(IReadOnlyList<MonitorInfo>? monitors)
    {
        var list = monitors is { Count: > 0 } ? monitors : Array.Empty<MonitorInfo>();
        var changed = list.Count != _monitors.Count;
        if (!changed)
        {
            for (var i = 0; i < list.Count && !changed; i++)
            {
                var a = list[i];
                var b = _monitors[i];
                changed = a.Index != b.Index || a.X != b.X || a.Y != b.Y
                    || a.Width != b.Width || a.Height != b.Height || a.Primary != b.Primary
                    || a.ResolutionChanged != b.ResolutionChanged;
            }
        }

        _monitors = list;
        if (changed)
        {
            _updatingMonitors = true;
            try
            {
                MonitorCombo.Items.Clear();
                // The combo is filled only for more than one monitor, with "all monitors" (index
                // -1) first. With one monitor it stays empty and hidden.
                if (list.Count > 1)
                {
                    MonitorCombo.Items.Add(new MonitorChoice(-1, L.T("client.viewer.allMonitors")));
                    foreach (var monitor in list)
                    {
                        MonitorCombo.Items.Add(new MonitorChoice(monitor.Index, monitor.Label));
                    }
                }
            }
            finally
            {
                _updatingMonitors = false;
            }
        }

        MonitorCombo.Visibility = list.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        SelectMonitorInCombo();
    }

    /// <summary>
    /// Selects the entry for the active monitor. An out-of-range index maps to -1, which is the
    /// first entry, "all monitors".
    /// </summary>
    void SelectMonitorInCombo()
    {
        _updatingMonitors = true;
        try
        {
            var wanted = _activeMonitor >= 0 && _activeMonitor < _monitors.Count ? _activeMonitor : -1;
            var position = 0;
            for (var i = 0; i < MonitorCombo.Items.Count; i++)
            {
                if (MonitorCombo.Items[i] is MonitorChoice choice && choice.Index == wanted)
                {
                    position = i;
                    break;
                }
            }

            MonitorCombo.SelectedIndex = MonitorCombo.Items.Count > 0 ? position : -1;
        }
        finally
        {
            _updatingMonitors = false;
        }
    }

    /// <summary>
    /// User picks in the combo, including those made by CycleMonitor, are sent to the host.
    /// Reselecting the current monitor does nothing.
    /// </summary>
    void MonitorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingMonitors || MonitorCombo.SelectedItem is not MonitorChoice choice)
        {
            return;
        }

        if (choice.Index == _activeMonitor)
        {
            return;
        }

        _activeMonitor = choice.Index;
        _session.SendSelectMonitor(choice.Index);
        UpdateTitle();
        ShowMonitorToast(choice.Index);
        Focus();
        Keyboard.Focus(this);
    }

    void ShowMonitorToast(int index)
    {
        MonitorToastText.Text = index >= 0 && index < _monitors.Count
            ? _monitors[index].Label
            : L.T("client.viewer.allMonitors");
        ShowToast();
    }

    DispatcherTimer? _toastTimer;

    /// <summary>
    /// Shows the shared toast for a number of seconds. Each call restarts one reused timer, so a
    /// newer toast gets its full duration.
    /// </summary>
    void ShowToast(double seconds = 2)
    {
        MonitorToast.Visibility = Visibility.Visible;
        if (_toastTimer is null)
        {
            _toastTimer = new DispatcherTimer();
            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); MonitorToast.Visibility = Visibility.Collapsed; };
        }

        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        _toastTimer.Start();
    }

    /// <summary>
    /// Toasts are ignored once the window is closing, because late async callbacks can still call
    /// this.
    /// </summary>
    void ShowToast(string text, double seconds = 2)
    {
        if (_closing)
        {
            return;
        }

        MonitorToastText.Text = text;
        ShowToast(seconds);
    }

    /// <summary>
    /// Steps through the combo entries and wraps to the first. Setting SelectedIndex triggers the
    /// selection handler, which tells the host.
    /// </summary>
    void CycleMonitor()
    {
        if (MonitorCombo.Items.Count <= 1)
        {
            return;
        }

        var next = MonitorCombo.SelectedIndex + 1;
        MonitorCombo.SelectedIndex = next >= MonitorCombo.Items.Count ? 0 : next;
    }

    /// <summary>
    /// Builds the title from the peer, the host machine name, a login-screen note when the desktop
    /// is "Winlogon", and the selected monitor. Monitor numbers are shown starting at 1.
    /// </summary>
    void UpdateTitle()
    {
        var name = _session.PeerName + "  [" + Format.PeerId(_session.PeerId) + "]";
        if (!string.IsNullOrWhiteSpace(_machineName))
        {
            name += "  •  " + _machineName;
        }

        if (string.Equals(_desktop, "Winlogon", StringComparison.OrdinalIgnoreCase))
        {
            name += L.T("client.viewer.title.loginScreen");
        }

        if (_monitors.Count > 1)
        {
            name += _activeMonitor >= 0 && _activeMonitor < _monitors.Count
                ? L.T("client.viewer.title.monitor", ("n", _activeMonitor + 1), ("width", _monitors[_activeMonitor].Width), ("height", _monitors[_activeMonitor].Height))
                : L.T("client.viewer.title.allMonitors");
        }

        TitleText.Text = name;
        Title = "ARA — " + name;
    }

    /// <summary>
    /// Stats come from the session's thread and are formatted on the UI thread.
    /// </summary>
    void OnStatsChanged(ViewerStats stats)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            StatsText.Text = L.T("client.viewer.stats", ("fps", stats.Fps.ToString("0")), ("rate", Format.Rate(stats.BytesPerSecond)), ("total", Format.Bytes(stats.TotalBytes)));
        }));
    }

    /// <summary>
    /// Flags are set at once on the calling thread, so input handlers and the hook predicate stop
    /// sending before the UI update runs.
    /// </summary>
    void OnEnded(string reason)
    {
        _ended = true;
        _endReason = reason;
        Dispatcher.BeginInvoke(new Action(() => ShowEnded(reason)));
    }

    /// <summary>
    /// Called on the UI thread when the session stops. It may start automatic reconnection or show
    /// the final ended state.
    /// </summary>
    void ShowEnded(string reason)
    {
        // The connection has ended.
        _player.Dispose();

        // A non-null _reconnectCts means reconnection is running or the final ended state was
        // already shown, so repeated calls do nothing.
        if (_reconnectCts is not null)
        {
            return;
        }

        _toastTimer?.Stop();
        MonitorToast.Visibility = Visibility.Collapsed;

        // On temporary drops (IP change, internet outage and so on) it tries to reconnect automatically for a while.
        if (Reconnect is { } && _session.ConnectionLost && _desktop is not null && !_closing)
        {
            _ = ReconnectAsync(reason);
            return;
        }

        _files?.Close();
        StatusTitle.Text = L.T("client.viewer.sessionEnded");
        StatusDetail.Text = reason;
        StatusOverlay.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
        LiveDot.Fill = (Brush)FindResource("Bad");
        HandleDot.Fill = LiveDot.Fill;
        StatsText.Text = string.Empty;
    }

    static readonly TimeSpan ReconnectWindow = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Retries Reconnect for up to 90 seconds. It waits 2 seconds before the first attempt and 3
    /// seconds before each later one, and gives each attempt at most 20 seconds. Closing the window
    /// cancels cts, which ends the loop silently.
    /// </summary>
    async Task ReconnectAsync(string reason)
    {
        var cts = _reconnectCts = new CancellationTokenSource();
        var deadline = DateTime.UtcNow + ReconnectWindow;
        var attempt = 0;
        var error = (string?)null;

        _files?.Close();

        LiveDot.Fill = (Brush)FindResource("Warn");
        HandleDot.Fill = LiveDot.Fill;
        StatsText.Text = string.Empty;
        StatusTitle.Text = L.T("client.viewer.reconnecting");
        StatusOverlay.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;

        try
        {
            while (DateTime.UtcNow < deadline)
            {
                attempt++;
                StatusDetail.Text = L.T("client.viewer.sessionSwitch", ("attempt", attempt))
                    + (error is null ? string.Empty : "\n" + error);

                // Cancellation during the wait throws OperationCanceledException, which the outer
                // catch turns into a silent return.
                await Task.Delay(TimeSpan.FromSeconds(attempt == 1 ? 2 : 3), cts.Token);

                try
                {
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    attemptCts.CancelAfter(TimeSpan.FromSeconds(20));

                    var session = await Reconnect!(attemptCts.Token);
                    // If the window closed while the attempt finished, the new session is disposed
                    // instead of handed on.
                    if (cts.IsCancellationRequested)
                    {
                        session.Dispose();
                        return;
                    }

                    // On success _reconnectCts stays set, so a later ShowEnded on this window does
                    // not start another retry.
                    Reconnected?.Invoke(this, session);
                    return;
                }
                catch (HostCertificateChangedException ex)
                {
                    error = ex.Message;
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cts.IsCancellationRequested)
                {
                    error = ex.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_closing)
        {
            return;
        }

        // The token is cleared only so ShowEndedFinal can set its own.
        _reconnectCts = null;
        ShowEndedFinal(reason + (error is null ? string.Empty : "\n" + L.T("client.viewer.reconnectFailed", ("error", error))));
    }

    /// <summary>
    /// Shows the terminal ended state. Setting a fresh _reconnectCts makes any later ShowEnded call
    /// return early instead of retrying again.
    /// </summary>
    void ShowEndedFinal(string reason)
    {
        _reconnectCts = new CancellationTokenSource();
        _files?.Close();
        StatusTitle.Text = L.T("client.viewer.sessionEnded");
        StatusDetail.Text = reason;
        StatusOverlay.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;
        LiveDot.Fill = (Brush)FindResource("Bad");
        HandleDot.Fill = LiveDot.Fill;
        StatsText.Text = string.Empty;
    }
    /// <summary>
    /// Copies size, position and window mode from the window this one replaces. A fullscreen or
    /// maximized window contributes its restore bounds, not its current size.
    /// </summary>
    public void TakePlacementFrom(ViewerWindow previous)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        var bounds = previous._fullscreen
            ? previous._restoreBounds
            : (previous.WindowState == WindowState.Normal
                ? new Rect(previous.Left, previous.Top, previous.Width, previous.Height)
                : previous.RestoreBounds);
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;

        if (previous._fullscreen)
        {
            // Fullscreen can only be re-entered once this window is loaded, so it is deferred to
            // the Loaded event.
            Loaded += (_, _) =>
            {
                if (!_fullscreen)
                {
                    ToggleFullscreen();
                }
            };
            return;
        }

        if (previous.WindowState == WindowState.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Stores the scaling mode in fields and settings. OneToOne is kept in step as true only for
    /// "original".
    /// </summary>
    void SetScale(string mode, int percent)
    {
        _scale = mode;
        _scalePercent = percent;
        _settings.ViewerScale = mode;
        _settings.ViewerScalePercent = percent;
        _settings.OneToOne = mode == "original";
        SaveSettings();
        ApplyScaleLayout();

        var modeName = mode switch
        {
            "original" => L.T("client.viewer.scale.original"),
            "custom" => L.T("client.viewer.scale.custom", ("percent", percent)),
            _ => L.T("client.viewer.scale.fit")
        };
        ShowToast(modeName);
    }


    /// <summary>
    /// The bar handle is not re-placed while it is being dragged, so the drag does not fight with
    /// resizing.
    /// </summary>
    void ScreenScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_handleDragStart is null)
        {
            PlaceBarHandle();
        }

        if (_scale == "fit")
        {
            UpdateFitSize();
        }

        ScheduleResolutionFit();
    }

    void UpdateFitSize()
    {
        var width = ScreenScroll.ActualWidth;
        var height = ScreenScroll.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // The 0.5 tolerance stops repeated assignments of an equal size from triggering another
        // layout pass. An unset (NaN) size is always assigned.
        if (double.IsNaN(ImageHost.Width) || Math.Abs(ImageHost.Width - width) > 0.5)
        {
            ImageHost.Width = width;
        }

        if (double.IsNaN(ImageHost.Height) || Math.Abs(ImageHost.Height - height) > 0.5)
        {
            ImageHost.Height = height;
        }
    }

    /// <summary>
    /// Lays out the screen image for the current scaling mode. "original" and "custom" give fixed
    /// sizes with scrollbars. "fit" stretches uniformly into the viewport. Frame pixels are divided
    /// by the DPI scale, so "original" shows one frame pixel per screen pixel. Example: 1920 pixels
    /// at 150% scaling gives 1280 units; at custom 150% it gives 1920 units.
    /// </summary>
    void ApplyScaleLayout()
    {
        // Without a frame size the fixed modes cannot be computed, so they fall back to the fit
        // layout until a frame arrives.
        if (_scale != "fit" && _frameWidth > 0 && _frameHeight > 0)
        {
            var factor = _scale == "custom" ? _scalePercent / 100.0 : 1.0;
            var dpi = VisualTreeHelper.GetDpi(this);
            var width = Math.Max(1, _frameWidth / dpi.DpiScaleX * factor);
            var height = Math.Max(1, _frameHeight / dpi.DpiScaleY * factor);

            ScreenScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            ScreenScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            ImageHost.HorizontalAlignment = HorizontalAlignment.Center;
            ImageHost.VerticalAlignment = VerticalAlignment.Center;
            ImageHost.Width = width;
            ImageHost.Height = height;

            ScreenImage.Stretch = Stretch.Fill;
            ScreenImage.MaxWidth = double.PositiveInfinity;
            ScreenImage.MaxHeight = double.PositiveInfinity;
            ScreenImage.Width = width;
            ScreenImage.Height = height;

            // At exactly 1:1 nearest-neighbor keeps pixels sharp, because no resampling is needed.
            // Any other factor uses smooth scaling.
            RenderOptions.SetBitmapScalingMode(ScreenImage, Math.Abs(factor - 1.0) < 0.001
                ? BitmapScalingMode.NearestNeighbor
                : BitmapScalingMode.HighQuality);
            return;
        }

        ScreenScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        ScreenScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

        ImageHost.HorizontalAlignment = HorizontalAlignment.Left;
        ImageHost.VerticalAlignment = VerticalAlignment.Top;
        ImageHost.Width = double.NaN;
        ImageHost.Height = double.NaN;

        ScreenImage.Stretch = Stretch.Uniform;
        ScreenImage.Width = double.NaN;
        ScreenImage.Height = double.NaN;
        var dpiFit = VisualTreeHelper.GetDpi(this);
        // With resolution fitting on, the image is capped at the frame's own pixel size, so it is
        // never enlarged beyond 1:1 in fit mode.
        var hasFrame = _settings.ViewerFitResolution && _frameWidth > 0 && _frameHeight > 0;
        ScreenImage.MaxWidth = hasFrame ? _frameWidth / dpiFit.DpiScaleX : double.PositiveInfinity;
        ScreenImage.MaxHeight = hasFrame ? _frameHeight / dpiFit.DpiScaleY : double.PositiveInfinity;
        ScreenImage.HorizontalAlignment = HorizontalAlignment.Center;
        ScreenImage.VerticalAlignment = VerticalAlignment.Center;
        RenderOptions.SetBitmapScalingMode(ScreenImage, BitmapScalingMode.HighQuality);

        UpdateFitSize();
    }
    /// <summary>
    /// Converts a point on the image element to host coordinates normalized to 0–65535 across the
    /// frame. It uses the same centered uniform fit as the overlay, and points on the letterbox
    /// bars are rejected. Example: a 1000×1000 element showing 1920×1080 has an image 1000×562.5 at
    /// top 218.75, so (500,500) maps to about (32767,32767).
    /// </summary>
    bool TryMapToRemote(Point point, out ushort nx, out ushort ny)
    {
        nx = 0;
        ny = 0;
        if (_frameWidth <= 0 || _frameHeight <= 0)
        {
            return false;
        }

        double width = ScreenImage.ActualWidth;
        double height = ScreenImage.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        var scale = Math.Min(width / _frameWidth, height / _frameHeight);
        var imageWidth = _frameWidth * scale;
        var imageHeight = _frameHeight * scale;
        var left = (width - imageWidth) / 2;
        var top = (height - imageHeight) / 2;

        if (point.X < left || point.Y < top || point.X > left + imageWidth || point.Y > top + imageHeight)
        {
            return false;
        }

        nx = (ushort)Math.Clamp((int)((point.X - left) / imageWidth * 65535), 0, 65535);
        ny = (ushort)Math.Clamp((int)((point.Y - top) / imageHeight * 65535), 0, 65535);
        return true;
    }

    /// <summary>
    /// Moves over the letterbox area send nothing, so the host pointer stays at the last mapped
    /// spot.
    /// </summary>
    void ScreenImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (!TryMapToRemote(e.GetPosition(ScreenImage), out var nx, out var ny))
        {
            return;
        }

        _session.SendInput(InputCodec.Move(nx, ny));
    }

    /// <summary>
    /// Takes focus so later key presses go to this window. Capturing the mouse keeps moves and the
    /// release delivered even when the pointer leaves the image mid-drag.
    /// </summary>
    void ScreenImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        Keyboard.Focus(this);
        ScreenImage.CaptureMouse();

        // Wire button codes: 1 left, 2 right, 3 middle. Other buttons map to 0 and are not sent.
        var button = e.ChangedButton switch
        {
            MouseButton.Left => (byte)1,
            MouseButton.Right => (byte)2,
            MouseButton.Middle => (byte)3,
            _ => (byte)0,
        };
        if (button != 0)
        {
            _session.SendInput(InputCodec.Button(button, true));
        }

        e.Handled = true;
    }

    void ScreenImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        var button = e.ChangedButton switch
        {
            MouseButton.Left => (byte)1,
            MouseButton.Right => (byte)2,
            MouseButton.Middle => (byte)3,
            _ => (byte)0,
        };
        if (button != 0)
        {
            _session.SendInput(InputCodec.Button(button, false));
        }

        // Capture is kept until no button is held, so a drag with several buttons keeps receiving
        // events.
        if (e.LeftButton == MouseButtonState.Released
            && e.RightButton == MouseButtonState.Released
            && e.MiddleButton == MouseButtonState.Released)
        {
            ScreenImage.ReleaseMouseCapture();
        }

        e.Handled = true;
    }

    void ScreenImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel delta is sent as a signed 16-bit value, as received.
        _session.SendInput(InputCodec.Wheel((short)e.Delta));
        e.Handled = true;
    }

    /// <summary>
    /// Windows virtual-key codes used for the fixed combinations in the keyboard menu.
    /// </summary>
    const ushort VkTab = 0x09;
    const ushort VkEscape = 0x1B;
    const ushort VkEnd = 0x23;
    const ushort VkHome = 0x24;
    const ushort VkSnapshot = 0x2C;
    const ushort VkD = 0x44;
    const ushort VkE = 0x45;
    const ushort VkR = 0x52;
    const ushort VkLWin = 0x5B;
    const ushort VkF4 = 0x73;
    const ushort VkLShift = 0xA0;
    const ushort VkLControl = 0xA2;
    const ushort VkLMenu = 0xA4;

    /// <summary>
    /// Handles local shortcuts first (fullscreen, monitor cycling, bar toggle, Ctrl+Alt+End) and
    /// forwards any other key to the host as a virtual-key press. The Key.System mapping recovers
    /// the real key when Alt is held.
    /// </summary>
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // While the monitor drop-down is open, its navigation keys stay local so the list can be
        // used.
        if (MonitorCombo.IsDropDownOpen && key is Key.Tab or Key.Enter or Key.Escape or Key.Space or Key.Up or Key.Down)
        {
            return;
        }

        if (key == Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        if (key == Key.Escape && _fullscreen)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        if (key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            CycleMonitor();
            e.Handled = true;
            return;
        }

        if (key == Key.H && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            SetBarCollapsed(!_barCollapsed);
            e.Handled = true;
            return;
        }

        // Ctrl+Alt+End becomes a secure-attention request instead of plain keystrokes, but only
        // when the host reported a desktop.
        if (key == Key.End && IsSecureAttentionShortcut())
        {
            SendSecureAttention();
            e.Handled = true;
            return;
        }

        if (key is Key.ImeProcessed or Key.None)
        {
            return;
        }

        // Keys with no virtual-key equivalent give 0 and are left to WPF.
        var vk = (ushort)KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0)
        {
            return;
        }

        SendKey(vk, true);
        e.Handled = true;
    }

    /// <summary>
    /// Applies the same filters as the key-down handler, so a key whose press stayed local never
    /// sends an unmatched release to the host.
    /// </summary>
    void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (MonitorCombo.IsDropDownOpen && key is Key.Tab or Key.Enter or Key.Escape or Key.Space or Key.Up or Key.Down)
        {
            return;
        }

        if (key == Key.F11)
        {
            return;
        }

        if (key == Key.Escape && _fullscreen)
        {
            return;
        }

        if (key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            return;
        }

        if (key == Key.H && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            return;
        }

        if (key == Key.End && IsSecureAttentionShortcut())
        {
            return;
        }

        if (key is Key.ImeProcessed or Key.None)
        {
            return;
        }

        var vk = (ushort)KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0)
        {
            return;
        }

        SendKey(vk, false);
        e.Handled = true;
    }

    /// <summary>
    /// Every key sent goes through the pressed-key set, including those from the system hook, so
    /// ReleasePressedKeys can later release exactly what is still down.
    /// </summary>
    void SendKey(ushort virtualKey, bool down)
    {
        if (down)
        {
            _pressed.Press(virtualKey);
        }
        else
        {
            _pressed.Release(virtualKey);
        }

        _session.SendInput(InputCodec.KeyPress(virtualKey, down));
    }

    /// <summary>
    /// Installs or removes the low-level hook according to the setting. An install failure only
    /// shows a toast, and keys then stay local.
    /// </summary>
    void UpdateSystemKeyHook()
    {
        if (!_settings.ViewerCaptureSystemKeys)
        {
            _systemKeys.Uninstall();
            return;
        }

        try
        {
            _systemKeys.Install();
        }
        catch (Exception ex)
        {
            ShowToast(L.T("client.viewer.hookFailed", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// Sends a key-up for each key still recorded as down. TakeAll is expected to empty the set, so
    /// a second call sends nothing for those keys.
    /// </summary>
    void ReleasePressedKeys()
    {
        foreach (ushort key in _pressed.TakeAll())
        {
            _session.SendInput(InputCodec.KeyPress(key, false));
        }
    }

    /// <summary>
    /// On the login desktop the keyboard button is highlighted, since Ctrl+Alt+Del from its menu is
    /// the usual next step there.
    /// </summary>
    void UpdateSecureAttentionButton()
    {
        if (string.Equals(_desktop, "Winlogon", StringComparison.OrdinalIgnoreCase))
        {
            KeyboardButton.Style = (Style)FindResource("PrimaryButton");
        }
        else
        {
            KeyboardButton.ClearValue(StyleProperty);
        }
    }

    /// <summary>
    /// Checks Control and Alt with bit masks, so extra modifiers such as Shift still match.
    /// </summary>
    bool IsSecureAttentionShortcut()
    {
        return _desktop is not null
            && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
            && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
    }

    void SendSecureAttention()
    {
        if (_desktop is null)
        {
            return;
        }

        _session.SendSecureAttention();
        MonitorToastText.Text = L.T("client.viewer.cadSent");
        ShowToast();
    }

    static string ControlRequired => L.T("client.viewer.controlRequired");

    void ViewMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenMenu(ViewButton, BuildViewMenu());
    }

    void KeyboardMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenMenu(KeyboardButton, BuildKeyboardMenu());
    }

    void SessionMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenMenu(SessionButton, BuildSessionMenu());
    }

    void OptionsMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenMenu(OptionsButton, BuildOptionsMenu());
    }

    /// <summary>
    /// Menus are rebuilt on each open, so checks and enabled states reflect current settings. Focus
    /// returns to the window on close so typing goes to the host again.
    /// </summary>
    void OpenMenu(Button button, ContextMenu menu)
    {
        menu.PlacementTarget = button;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.Closed += (_, _) =>
        {
            Focus();
            Keyboard.Focus(this);
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds a menu item. Tooltips stay visible on disabled items, so an item can explain why it
    /// is unavailable.
    /// </summary>
    static MenuItem Item(string header, Action? click, bool isChecked = false,
        bool enabled = true, string? gesture = null, string? tooltip = null)
    {
        var item = new MenuItem { Header = header, IsChecked = isChecked, IsEnabled = enabled, InputGestureText = gesture ?? string.Empty, ToolTip = tooltip };
        ToolTipService.SetShowOnDisabled(item, true);
        if (click is not null)
        {
            item.Click += (_, _) => click();
        }

        return item;
    }

    /// <summary>
    /// Presets passed to the session as frame rate, JPEG quality, width and video flag. The first
    /// entry is also the fallback for an unknown setting in SendQuality.
    /// </summary>
    static readonly QualityPreset[] QualityPresets =
    {
        new("host", L.T("client.viewer.q.host"), 0, 0, 0),
        new("quality", L.T("client.viewer.q.quality"), 20, 90, -1),
        new("balanced", L.T("client.viewer.q.balanced"), 20, 70, 1920),
        new("speed", L.T("client.viewer.q.speed"), 30, 50, 1280),
        new("video", L.T("client.viewer.q.video"), 30, 60, 1920, true),
    };

    sealed record QualityPreset(string Key, string Name, int Fps, int Jpeg, int Width, bool Video = false);

    /// <summary>
    /// ToString returns the label, which is what the combo box displays for each item.
    /// </summary>
    sealed record MonitorChoice(int Index, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Fixed choices for the custom scaling submenu.
    /// </summary>
    static readonly int[] ScalePercents = { 50, 67, 75, 90, 110, 125, 150, 175, 200 };

    ContextMenu BuildViewMenu()
    {
        var menu = new ContextMenu();

        var quality = Item(L.T("client.viewer.menu.quality"), null);
        foreach (var preset in QualityPresets)
        {
            var key = preset.Key;
            if (preset.Video)
            {
                // Without H.264 it cannot be chosen; the menu tooltip says why.
                var available = ViewerSession.CanReceiveVideo;
                // The video preset is shown but disabled when the session cannot receive video.
                quality.Items.Add(Item(preset.Name, () => SetQuality(key), _settings.ViewerQuality == key, available,
                    null, available ? L.T("client.viewer.videoTip") : L.T("client.viewer.noH264")));
                continue;
            }

            quality.Items.Add(Item(preset.Name, () => SetQuality(key), _settings.ViewerQuality == key));
        }

        quality.Items.Add(new Separator());
        quality.Items.Add(Item(L.T("client.viewer.menu.custom", ("fps", _settings.ViewerCustomFps), ("jpeg", _settings.ViewerCustomJpeg)), ShowCustomQuality, _settings.ViewerQuality == "custom"));
        menu.Items.Add(quality);
        menu.Items.Add(BuildResolutionMenu());

        var scale = Item(L.T("client.viewer.menu.scaling"), null);
        scale.Items.Add(Item(L.T("client.viewer.menu.original"), () => SetScale("original", _scalePercent), _scale == "original"));
        scale.Items.Add(Item(L.T("client.viewer.menu.fit"), () => SetScale("fit", _scalePercent), _scale == "fit"));
        var scalePercent = Item(L.T("client.viewer.menu.userScale"), null, _scale == "custom");
        foreach (var percent in ScalePercents)
        {
            // Copied into a local so each lambda keeps its own percent.
            var value = percent;
            scalePercent.Items.Add(Item($"{value}%", () => SetScale("custom", value), _scale == "custom" && _scalePercent == value));
        }

        scale.Items.Add(scalePercent);
        menu.Items.Add(scale);

        return menu;
    }

    /// <summary>
    /// Builds the resolution submenu for the monitor from ResolutionMonitorIndex. It is disabled
    /// with an explanation when the host lists no modes or control is not granted.
    /// </summary>
    MenuItem BuildResolutionMenu()
    {
        var index = ResolutionMonitorIndex();
        var resolution = Item(_monitors.Count > 1 ? L.T("client.viewer.menu.resolutionMonitor", ("n", index + 1)) : L.T("client.viewer.menu.resolution"), null);
        if (index >= _monitors.Count || _monitors[index].Modes is not { Count: > 0 } supported)
        {
            resolution.IsEnabled = false;
            resolution.ToolTip = L.T("client.viewer.noModes");
            return resolution;
        }

        if (!_hostControl)
        {
            resolution.IsEnabled = false;
            resolution.ToolTip = ControlRequired;
            return resolution;
        }

        var current = _monitors[index];
        resolution.ToolTip = L.T("client.viewer.resolutionTip");
        resolution.Items.Add(Item(L.T("client.viewer.menu.fitResolution"), ToggleFitResolution, _settings.ViewerFitResolution, true, null, L.T("client.viewer.fitResolutionTip")));
        // Width and height 0 ask the host to restore the original resolution. The item is only
        // enabled when the monitor reports a change.
        resolution.Items.Add(Item(L.T("client.viewer.menu.restoreResolution"), () => SetResolution(index, 0, 0), false, current.ResolutionChanged));
        resolution.Items.Add(new Separator());
        foreach (var mode in supported)
        {
            var target = mode;
            resolution.Items.Add(Item(target.ToString(), () => SetResolution(index, target.Width, target.Height),
                target.Width == current.Width && target.Height == current.Height));
        }

        return resolution;
    }

    ContextMenu BuildSessionMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item(L.T("client.viewer.menu.screenshot"), TakeScreenshot, gesture: null, tooltip: L.T("client.viewer.screenshotTip")));
        menu.Items.Add(new Separator());

        var off = L.T("client.viewer.terminalOff");
        menu.Items.Add(Item(L.T("client.viewer.menu.cmd"), () => OpenTerminal("cmd"), false,
            _hostTerminal && !_ended, null, _hostTerminal ? L.T("client.viewer.cmdTip") : off));
        menu.Items.Add(Item(L.T("client.viewer.menu.powershell"), () => OpenTerminal("powershell"), false,
            _hostTerminal && !_ended, null, _hostTerminal ? L.T("client.viewer.powershellTip") : off));
        // Tunnels stay reachable after the session ends if their window already exists, so it can
        // still be shown.
        menu.Items.Add(Item(L.T("client.viewer.menu.tunnels"), OpenTunnels, false,
            _hostTunnels && (!_ended || _tunnelWindow is not null), null,
            _hostTunnels ? L.T("client.viewer.tunnelsTip") : L.T("client.viewer.tunnelsOff")));
        menu.Items.Add(new Separator());

        menu.Items.Add(Item(L.T("client.viewer.menu.restart"), ConfirmRestart, false, _hostControl, null, _hostControl ? null : ControlRequired));
        menu.Items.Add(Item(L.T("client.viewer.menu.logoff"), ConfirmLogOff, false, _hostControl, null, _hostControl ? null : ControlRequired));

        return menu;
    }

    ContextMenu BuildOptionsMenu()
    {
        var menu = new ContextMenu();

        // Show cursor is only enabled once cursor updates arrive. Before that the tooltip says the
        // cursor is part of the image.
        menu.Items.Add(Item(L.T("client.viewer.menu.showCursor"), ToggleShowCursor, _settings.ViewerShowCursor,
            _cursorStream, null, _cursorStream ? L.T("client.viewer.showCursorTip") : L.T("client.viewer.cursorInImage")));

        var canHear = _session.CanPlayAudio;
        // Audio needs both a local output (CanPlayAudio) and host permission. The checkbox is
        // shown on only when both hold and the setting is on.
        var available = canHear && _hostAudio;
        menu.Items.Add(Item(L.T("client.viewer.menu.audio"), ToggleAudio, _settings.ViewerAudio && available, available,
            null, !canHear ? L.T("client.viewer.audioNoDevice")
                : !_hostAudio ? L.T("client.viewer.audioNotAllowed") : L.T("client.viewer.audioTip")));
        menu.Items.Add(Item(L.T("client.viewer.menu.muteHost"), ToggleMuteHost, _settings.ViewerMuteHost && _hostAudio,
            _hostAudio, null, _hostAudio ? L.T("client.viewer.muteHostTip") : L.T("client.viewer.audioNotAllowed")));
        menu.Items.Add(Item(L.T("client.viewer.menu.clipboard"), ToggleClipboard, _settings.ViewerClipboard && _hostClipboard,
            _hostClipboard, null, _hostClipboard ? L.T("client.viewer.clipboardTip") : L.T("client.viewer.clipboardNotAllowed")));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(L.T("client.viewer.menu.lockOnEnd"), ToggleLockOnEnd, _settings.ViewerLockOnEnd, tooltip: L.T("client.viewer.lockOnEndTip")));

        return menu;
    }

    /// <summary>
    /// Key sequences for the keyboard menu, pressed in order and released in reverse by
    /// SendKeyCombination. The Ctrl+Alt+End entry sends plain keystrokes, unlike the
    /// secure-attention item.
    /// </summary>
    static readonly (string Name, ushort[] Keys)[] KeyCombinations =
    {
        ("Ctrl+Alt+Home", new ushort[] { VkLControl, VkLMenu, VkHome }),
        ("Ctrl+Alt+End", new ushort[] { VkLControl, VkLMenu, VkEnd }),
        (L.T("client.viewer.combo.taskManager"), new ushort[] { VkLControl, VkLShift, VkEscape }),
        (L.T("client.viewer.combo.start"), new ushort[] { VkLControl, VkEscape }),
        ("Alt+Tab", new ushort[] { VkLMenu, VkTab }),
        ("Alt+F4", new ushort[] { VkLMenu, VkF4 }),
        ("Win", new ushort[] { VkLWin }),
        (L.T("client.viewer.combo.run"), new ushort[] { VkLWin, VkR }),
        (L.T("client.viewer.combo.explorer"), new ushort[] { VkLWin, VkE }),
        (L.T("client.viewer.combo.desktop"), new ushort[] { VkLWin, VkD }),
        ("Print Screen", new ushort[] { VkSnapshot }),
    };

    ContextMenu BuildKeyboardMenu()
    {
        var menu = new ContextMenu();
        // Ctrl+Alt+Del requires a desktop reported by the host and a live session. Otherwise the
        // tooltip explains it.
        menu.Items.Add(Item(L.T("client.session.ctrlAltDel"), SendSecureAttention, enabled: _desktop is not null && !_ended, gesture: "Ctrl+Alt+End", tooltip: _desktop is null ? L.T("client.viewer.cadServiceOnly") : L.T("client.session.ctrlAltDelTip")));
        menu.Items.Add(new Separator());
        var typable = _hostControl && !_ended;
        foreach (var (name, keys) in KeyCombinations)
        {
            menu.Items.Add(Item(name, () => SendKeyCombination(keys), enabled: typable, tooltip: _hostControl ? null : ControlRequired));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item(L.T("client.viewer.menu.captureKeys"), ToggleCaptureSystemKeys, _settings.ViewerCaptureSystemKeys, tooltip: L.T("client.viewer.captureKeysTip")));

        return menu;
    }

    /// <summary>
    /// Presses all keys in order, then releases them last-first, as a person would type a chord.
    /// These keys bypass the pressed-key set, because each is released here.
    /// </summary>
    void SendKeyCombination(ushort[] keys)
    {
        foreach (var key in keys)
        {
            _session.SendInput(InputCodec.KeyPress(key, true));
        }

        for (var i = keys.Length - 1; i >= 0; i--)
        {
            _session.SendInput(InputCodec.KeyPress(keys[i], false));
        }
    }

    void ToggleCaptureSystemKeys()
    {
        _settings.ViewerCaptureSystemKeys = !_settings.ViewerCaptureSystemKeys;
        SaveSettings();
        UpdateSystemKeyHook();

        ShowToast(_settings.ViewerCaptureSystemKeys ? L.T("client.viewer.keysRemote") : L.T("client.viewer.keysLocal"));
    }

    /// <summary>
    /// The toast names the preset; for "custom" it shows the custom frame rate and JPEG values
    /// instead.
    /// </summary>
    void SetQuality(string key)
    {
        _settings.ViewerQuality = key;
        SaveSettings();
        SendQuality();

        ShowToast(L.T("client.viewer.toast.quality", ("name", key == "custom" ? L.T("client.viewer.toast.customQuality", ("fps", _settings.ViewerCustomFps), ("jpeg", _settings.ViewerCustomJpeg)) : QualityPresets.First(p => p.Key == key).Name)));
    }

    /// <summary>
    /// Custom settings never set the video flag. Presets pass theirs, and an unknown key falls back
    /// to the first preset.
    /// </summary>
    void SendQuality()
    {
        if (_settings.ViewerQuality == "custom")
        {
            _session.SendStreamSettings(_settings.ViewerCustomFps, _settings.ViewerCustomJpeg, _settings.ViewerCustomWidth);
            return;
        }

        var preset = QualityPresets.FirstOrDefault(p => p.Key == _settings.ViewerQuality) ?? QualityPresets[0];
        _session.SendStreamSettings(preset.Fps, preset.Jpeg, preset.Width, preset.Video);
    }

    /// <summary>
    /// Settings change only when the dialog returns true. Cancel leaves the current quality
    /// untouched.
    /// </summary>
    void ShowCustomQuality()
    {
        var window = new QualityWindow(_settings.ViewerCustomFps, _settings.ViewerCustomJpeg, _settings.ViewerCustomWidth) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        _settings.ViewerCustomFps = window.Fps;
        _settings.ViewerCustomJpeg = window.Jpeg;
        _settings.ViewerCustomWidth = window.ImageWidth;
        SetQuality("custom");
    }

    void SetResolution(int monitor, int width, int height)
    {
        _session.SendSetResolution(monitor, width, height);
        ShowToast(width > 0 ? L.T("client.viewer.toast.changingResolution", ("width", width), ("height", height)) : L.T("client.viewer.toast.restoringResolution"));
    }

    void SendOptions()
    {
        _session.SendViewerOptions(_settings.ViewerClipboard, _settings.ViewerLockOnEnd, _settings.ViewerAudio, _settings.ViewerMuteHost);
    }

    /// <summary>
    /// Playback runs only when the user wants audio, the host allows it and a local device exists.
    /// Any one missing turns it off.
    /// </summary>
    void UpdateAudioState()
    {
        _player.Enabled = _settings.ViewerAudio && _hostAudio && _session.CanPlayAudio;
    }

    void ToggleAudio()
    {
        _settings.ViewerAudio = !_settings.ViewerAudio;
        SaveSettings();
        UpdateAudioState();
        SendOptions();

        ShowToast(L.T(_settings.ViewerAudio ? "client.viewer.toast.audioOn" : "client.viewer.toast.audioOff"));
    }

    void ToggleMuteHost()
    {
        _settings.ViewerMuteHost = !_settings.ViewerMuteHost;
        SaveSettings();
        SendOptions();

        ShowToast(L.T(_settings.ViewerMuteHost ? "client.viewer.toast.muteHostOn" : "client.viewer.toast.muteHostOff"));
    }

    void UpdateClipboardState()
    {
        _clipboard.Enabled = _settings.ViewerClipboard && _hostClipboard;
    }

    void ToggleClipboard()
    {
        _settings.ViewerClipboard = !_settings.ViewerClipboard;
        SaveSettings();
        UpdateClipboardState();
        SendOptions();
        ShowToast(L.T(_settings.ViewerClipboard ? "client.viewer.toast.clipboardOn" : "client.viewer.toast.clipboardOff"));
    }

    void ToggleShowCursor()
    {
        _settings.ViewerShowCursor = !_settings.ViewerShowCursor;
        SaveSettings();
        UpdateCursorView();
        ShowToast(L.T(_settings.ViewerShowCursor ? "client.viewer.toast.cursorOn" : "client.viewer.toast.cursorOff"));
    }

    void ToggleLockOnEnd()
    {
        _settings.ViewerLockOnEnd = !_settings.ViewerLockOnEnd;
        SaveSettings();
        SendOptions();

        ShowToast(_settings.ViewerLockOnEnd ? L.T("client.viewer.toast.lockOn") : L.T("client.viewer.toast.lockOff"));
    }

    /// <summary>
    /// Name used in confirmations and screenshot file names: the host's machine name if known, else
    /// the peer name.
    /// </summary>
    string RemoteName => string.IsNullOrWhiteSpace(_machineName) ? _session.PeerName : _machineName;

    void ConfirmRestart()
    {
        var result = MessageDialog.Show(this, L.T("client.viewer.restartConfirm", ("name", RemoteName)),
            L.T("client.viewer.restartTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result == MessageBoxResult.Yes)
        {
            _session.SendPowerAction("restart");
        }
    }

    void ConfirmLogOff()
    {
        var result = MessageDialog.Show(this, L.T("client.viewer.logoffConfirm", ("name", RemoteName)),
            L.T("client.viewer.logoffTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result == MessageBoxResult.Yes)
        {
            _session.SendPowerAction("logoff");
        }
    }

    /// <summary>
    /// Requests a PNG from the host and offers to save it. The 30-second toast covers the wait and
    /// is replaced by an error or hidden on success. Only the listed exception types are caught for
    /// the request.
    /// </summary>
    async void TakeScreenshot()
    {
        ShowToast(L.T("client.viewer.toast.takingScreenshot"), 30);
        byte[] data;
        try
        {
            data = await _session.RequestScreenshotAsync(_cts.Token);
        }
        catch (Exception ex) when (ex is RemoteException or OperationCanceledException or ObjectDisposedException)
        {
            ShowToast(L.T("client.viewer.toast.screenshotError", ("error", ex.Message)), 4);
            return;
        }

        // The window may have closed during the await, so no dialog is opened.
        if (_closing)
        {
            return;
        }

        MonitorToast.Visibility = Visibility.Collapsed;

        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_', so "PC:1" becomes "PC_1".
        var machine = new string(RemoteName.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("client.viewer.saveScreenshotTitle"),
            FileName = $"ARA {machine} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png",
            DefaultExt = ".png",
            Filter = L.T("client.viewer.pngFilter"),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };

        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                await File.WriteAllBytesAsync(dialog.FileName, data);
                ShowToast(L.T("client.viewer.toast.screenshotSaved", ("file", Path.GetFileName(dialog.FileName))), 3);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageDialog.Show(this, L.T("client.viewer.screenshotSaveFailed", ("error", ex.Message)),
                    L.T("client.viewer.screenshotTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Incoming clipboard text goes straight to ClipboardSync, which decides whether to apply it
    /// based on its Enabled state.
    /// </summary>
    void OnClipboardReceived(string text)
    {
        _clipboard.Apply(text);
    }

    void OnNoticeReceived(string text, bool error)
    {
        Dispatcher.BeginInvoke(new Action(() => ShowToast((error ? "⚠ " : "") + text, error ? 5 : 3)));
    }

    /// <summary>
    /// Settings that cannot be written for IO or permission reasons are not saved. The in-memory
    /// values still apply for this window.
    /// </summary>
    void SaveSettings()
    {
        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    bool _fullscreen;
    Rect _restoreBounds;

    /// <summary>
    /// Entering fullscreen saves the normal bounds and forces the top bar collapsed. Leaving
    /// restores both bounds and the bar state from before fullscreen.
    /// </summary>
    void ToggleFullscreen()
    {
        if (!_fullscreen)
        {
            _restoreBounds = new Rect(Left, Top, Width, Height);
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _fullscreen = true;
            _barCollapsedBeforeFullscreen = _barCollapsed;
            _barCollapsed = true;
            UpdateTopBar();
            return;
        }

        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        Left = _restoreBounds.Left;
        Top = _restoreBounds.Top;
        Width = _restoreBounds.Width;
        Height = _restoreBounds.Height;
        _fullscreen = false;
        _barCollapsed = _barCollapsedBeforeFullscreen;
        UpdateTopBar();
    }

    void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    /// <summary>
    /// New windows start with the last bar state chosen outside fullscreen, shared across windows
    /// through the static field.
    /// </summary>
    bool _barCollapsed = _rememberBarCollapsed;
    bool _barCollapsedBeforeFullscreen;

    /// <summary>
    /// Only states chosen outside fullscreen are remembered, so fullscreen's forced collapse does
    /// not become the default for new windows.
    /// </summary>
    void SetBarCollapsed(bool collapsed)
    {
        _barCollapsed = collapsed;
        if (!_fullscreen)
        {
            _rememberBarCollapsed = collapsed;
        }

        UpdateTopBar();
        Focus();
        Keyboard.Focus(this);
    }

    void UpdateTopBar()
    {
        TopBar.Visibility = _barCollapsed ? Visibility.Collapsed : Visibility.Visible;
        BarHandle.Visibility = _barCollapsed ? Visibility.Visible : Visibility.Collapsed;
        HandleDot.Fill = LiveDot.Fill;

        // The screen area is pushed down by the bar's height only while the bar is shown outside
        // fullscreen. The 0.5 tolerance stops repeated margin assignments, since
        // TopBar_SizeChanged calls this method too.
        var offset = !_barCollapsed && !_fullscreen ? TopBar.ActualHeight : 0.0;
        if (Math.Abs(ScreenScroll.Margin.Top - offset) > 0.5)
        {
            ScreenScroll.Margin = new Thickness(0, offset, 0, 0);
        }
    }

    void TopBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTopBar();
    }

    static bool _rememberBarCollapsed;

    void CollapseBar_Click(object sender, RoutedEventArgs e) => SetBarCollapsed(true);

    /// <summary>
    /// Pointer travel, in units, before a press on the handle counts as a drag rather than a click.
    /// </summary>
    const double HandleDragThreshold = 4;
    Point? _handleDragStart;
    double _handleDragOrigin;
    bool _handleDragging;

    /// <summary>
    /// Horizontal room the handle can move in, its parent's width minus its own, never negative.
    /// </summary>
    double HandleTrack => Math.Max(0, ((FrameworkElement)BarHandle.Parent).ActualWidth - BarHandle.ActualWidth);

    /// <summary>
    /// The saved position is a 0–1 ratio of the track, so it survives window resizes. A 0.25 ratio
    /// on an 800-wide track gives a 200 margin.
    /// </summary>
    void PlaceBarHandle()
    {
        var ratio = Math.Clamp(_settings.ViewerHandlePosition, 0.0, 1.0);
        BarHandle.Margin = new Thickness(Math.Round(HandleTrack * ratio), 0, 0, 0);
    }

    void BarHandle_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        PlaceBarHandle();
    }

    void BarHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _handleDragStart = e.GetPosition(this);
        _handleDragOrigin = BarHandle.Margin.Left;
        _handleDragging = false;
        BarHandle.CaptureMouse();
        e.Handled = true;
    }

    void BarHandle_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_handleDragStart.HasValue || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var delta = e.GetPosition(this).X - _handleDragStart.Value.X;
        if (!_handleDragging && Math.Abs(delta) < HandleDragThreshold)
        {
            return;
        }

        _handleDragging = true;
        BarHandle.Cursor = Cursors.SizeWE;
        BarHandle.Margin = new Thickness(Math.Clamp(_handleDragOrigin + delta, 0, HandleTrack), 0, 0, 0);
        e.Handled = true;
    }

    /// <summary>
    /// A release without dragging expands the bar. After a drag the position is saved as a ratio;
    /// with no track it defaults to the middle.
    /// </summary>
    void BarHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var dragged = _handleDragging;
        EndHandleDrag();
        e.Handled = true;
        if (!dragged)
        {
            SetBarCollapsed(false);
            return;
        }

        var track = HandleTrack;
        _settings.ViewerHandlePosition = track > 0 ? BarHandle.Margin.Left / track : 0.5;
        SaveSettings();
        Focus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Handles capture loss not caused by EndHandleDrag, for example when another window takes the
    /// mouse, so a half-finished drag is dropped.
    /// </summary>
    void BarHandle_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_handleDragStart.HasValue)
        {
            return;
        }

        _handleDragStart = null;
        _handleDragging = false;
        BarHandle.Cursor = Cursors.Hand;
    }

    void EndHandleDrag()
    {
        _handleDragStart = null;
        BarHandle.Cursor = Cursors.Hand;
        if (BarHandle.IsMouseCaptured)
        {
            BarHandle.ReleaseMouseCapture();
        }

        _handleDragging = false;
    }

    FileTransferWindow? _files;
    TunnelWindow? _tunnelWindow;

    /// <summary>
    /// A loaded transfer window is reused and brought to front. Its Closed handler clears the field
    /// so the next click opens a new one.
    /// </summary>
    void Files_Click(object sender, RoutedEventArgs e)
    {
        if (_files is { IsLoaded: true })
        {
            _files.Activate();
            return;
        }

        _files = new FileTransferWindow(_session) { Owner = this };
        _files.Closed += (_, _) => _files = null;
        _files.Show();
    }

    readonly List<TerminalWindow> _terminals = new();
    bool _hostTerminal;
    bool _hostTunnels;

    /// <summary>
    /// Several terminals may be open at once. Each is tracked until closed, so OnClosed can close
    /// the remaining ones.
    /// </summary>
    void OpenTerminal(string shell)
    {
        var window = new TerminalWindow(_session, shell) { Owner = this };
        _terminals.Add(window);
        window.Closed += (_, _) => _terminals.Remove(window);
        window.Show();
    }

    /// <summary>
    /// The tunnel window is created once and reused. It is only shown and activated on later calls,
    /// and is finally closed through CloseForGood when this window closes.
    /// </summary>
    void OpenTunnels()
    {
        _tunnelWindow ??= new TunnelWindow(_session, _settings) { Owner = this };
        _tunnelWindow.Show();
        _tunnelWindow.Activate();
    }

    void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    void OnPathChanged(string path)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_closing)
            {
                return;
            }

            UpdatePath();
            // Path change text is shown with its first letter upper-cased.
            MonitorToastText.Text = "⇄ " + char.ToUpper(path[0]) + path[1..];
            ShowToast();
        }));
    }

    /// <summary>
    /// Shows whether traffic goes directly or through a relay. The tooltip includes the session's
    /// path description.
    /// </summary>
    void UpdatePath()
    {
        var direct = _session.IsDirect;
        PathText.Text = L.T(direct ? "client.viewer.path.direct" : "client.viewer.path.relay");
        PathText.Foreground = (Brush)FindResource(direct ? "Good" : "Muted");
        PathText.ToolTip = L.T(direct ? "client.viewer.path.directTip" : "client.viewer.path.relayTip", ("path", _session.ConnectionPath));
    }
    bool _closing;
    /// <summary>
    /// Volatile because the session thread sets it in OnEnded while the UI thread and the key hook
    /// predicate read it.
    /// </summary>
    volatile bool _ended;
    string? _endReason;
    CancellationTokenSource? _reconnectCts;

    /// <summary>
    /// Sets _closing first, so async continuations and dispatched callbacks skip UI work. Held keys
    /// are released while the session can still send. All handlers are detached before the session
    /// is disposed, then the run token is cancelled so RunAsync returns.
    /// </summary>
    void OnClosed(object? sender, EventArgs e)
    {
        _closing = true;
        _systemKeys.Dispose();
        ReleasePressedKeys();
        try { _reconnectCts?.Cancel(); } catch { }
        _toastTimer?.Stop();
        _files?.Close();
        foreach (var window in _terminals.ToList())
        {
            window.Close();
        }

        _tunnelWindow?.CloseForGood();
        _session.FrameReceived -= OnFrameReceived;
        _session.ScreenInfoReceived -= OnScreenInfoReceived;
        _session.CursorReceived -= OnCursorReceived;
        _session.CanvasUpdated -= OnCanvasUpdated;
        _session.StatsChanged -= OnStatsChanged;
        _session.Ended -= OnEnded;
        _session.PathChanged -= OnPathChanged;
        _session.ClipboardReceived -= OnClipboardReceived;
        _session.NoticeReceived -= OnNoticeReceived;
        _session.AudioReceived -= _player.Enqueue;
        _session.VideoTimestampReceived -= _player.OnVideoFrame;
        _player.Dispose();
        try { _cts.Cancel(); } catch { }
        _clipboard.Dispose();
        _session.Dispose();
        _cts.Dispose();
    }
}
