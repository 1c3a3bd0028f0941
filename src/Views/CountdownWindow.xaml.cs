using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using TimeToStart.Controls;
using TimeToStart.Core;
using TimeToStart.Interop;
using TimeToStart.Models;
using TimeToStart.Services;
using Screen = System.Windows.Forms.Screen;

namespace TimeToStart.Views;

/// <summary>The clock toolbar's buttons.</summary>
public enum ClockAction { SubtractMinute, AddMinute, TogglePause, Settings, EditCaption, Stop }

/// <summary>
/// The clock window: a borderless, always-on-top window showing a large outlined clock.
/// Resize the text by dragging any edge (rounded to a tenth of a percent).
/// </summary>
public partial class CountdownWindow : Window
{
    const int GWL_EXSTYLE = -20;
    const long WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;
    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
        SWP_FRAMECHANGED = 0x20, SWP_NOOWNERZORDER = 0x200;

    readonly nint _hwnd;
    readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    readonly DispatcherTimer _displayTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    DisplaySettings? _display;
    /// <summary>
    /// An alpha of 1 looks invisible but still receives mouse input. Fully transparent pixels in a
    /// layered window would let clicks fall through.
    /// </summary>
    static readonly Brush HitBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0)));
    static readonly Brush DemoBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x66)));
    Brush _normalFill = Brushes.White;
    bool _clickThrough, _streaming, _controlsShown, _dragging;
    bool _anchor;               // keep centered on the visible clock when the window resizes
    bool _allowClose;           // true only when the app is really shutting down
    bool _showingTime = true;   // clock mode vs caption+demo mode
    bool _settling;             // hidden while re-centering after being shown
    double _targetOpacity = 1;
    DemoStage _stage = DemoStage.None;
    Screen? _lastScreen;
    // Edge resizing (mouse capture on a grip, measured in physical pixels so it stays
    // responsive even when dragging to another monitor with a different DPI).
    const int EdgeLeft = 1, EdgeTop = 2, EdgeRight = 4, EdgeBottom = 8;
    bool _resizing;
    int _resizeEdges;
    Native.RECT _resizeStartRect;
    System.Drawing.Point _resizeStartMouse;
    double _resizeStartPercent;

    /// <summary>Where the next show should put the clock (set by the app beforehand).</summary>
    public Screen? PendingCenter { get; set; }

    public event Action<ClockAction>? ToolbarAction;
    public event Action<double>? ResizeTo;   // live size percentage while dragging an edge
    public event Action? MenuRequested;
    public event Action? Moved;
    public event Action? SettingsRequested;  // double-click opens settings
    public event Action<bool>? HoverChanged; // cursor entered/left the clock
    public event Action? DisplaysChanged;    // monitor configuration settled after changing

    public CountdownWindow()
    {
        InitializeComponent();
        // The handle is created now so that _hwnd is valid for the native calls and
        // Screen.FromHandle before the window is first shown.
        _hwnd = new WindowInteropHelper(this).EnsureHandle();

        _hideTimer.Tick += (_, _) =>
        {
            // The toolbar stays up while the cursor is over it, even after the timeout.
            if (Toolbar.IsMouseOver) return;
            HideControls();
        };
        SizeChanged += OnSizeChanged;
        DpiChanged += (_, _) => RecomputeSize();

        _displayTimer.Tick += (_, _) =>
        {
            // One-shot timer: it fires once after the last display notification of a burst.
            _displayTimer.Stop();
            RecomputeSize();
            UpdateLayout();
            EnsureOnScreen();
            DisplaysChanged?.Invoke();
        };
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // SystemEvents is static and would keep the closed window referenced if the handler were
        // not removed.
        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;

        LocationChanged += (_, _) => CheckScreenChange();
        Root.MouseEnter += (_, _) => { HoverChanged?.Invoke(true); ShowControls(); };
        Root.MouseMove += (_, _) => ShowControls();
        Root.MouseLeave += (_, _) =>
        {
            if (!_dragging) HoverChanged?.Invoke(false);
            _hideTimer.Stop();
            // After the cursor leaves, the controls hide after 1 second instead of the 3 used
            // while hovering.
            _hideTimer.Interval = TimeSpan.FromSeconds(1);
            _hideTimer.Start();
        };
        Root.MouseLeftButtonDown += OnMouseDown;
        Root.MouseRightButtonUp += (_, e) => { e.Handled = true; MenuRequested?.Invoke(); };

        foreach (FrameworkElement grip in Grips.Children)
        {
            grip.MouseLeftButtonDown += OnGripDown;
            grip.MouseMove += OnGripMove;
            grip.MouseLeftButtonUp += (_, e) => { e.Handled = true; EndResize(); };
            grip.LostMouseCapture += (_, _) => EndResize();
        }
    }

    /// <summary>Begin an edge resize from the grip that was pressed.</summary>
    void OnGripDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_display is null || sender is not FrameworkElement grip
            || !TryGetPixelRect(out var rect)) return;
        // The Tag is a bit mask of EdgeLeft/Top/Right/Bottom, so corner tags combine two edges.
        // For example, 3 is left plus top, and 12 is right plus bottom.
        _resizeEdges = int.Parse((string)grip.Tag, System.Globalization.CultureInfo.InvariantCulture);
        _resizeStartRect = rect;
        _resizeStartMouse = System.Windows.Forms.Cursor.Position;
        _resizeStartPercent = _display.SizePercent;
        _resizing = true;
        // Anchoring is turned off for the whole drag. PlaceForResize positions the window until
        // EndResize turns anchoring back on.
        _anchor = false;
        HoverChanged?.Invoke(true);
        grip.CaptureMouse();
    }

    void OnGripMove(object sender, MouseEventArgs e)
    {
        if (!_resizing) return;
        var mouse = System.Windows.Forms.Cursor.Position;
        // Cursor.Position is in physical pixels, the same units as GetWindowRect. The deltas
        // therefore stay consistent across monitors with different DPI.
        double dx = mouse.X - _resizeStartMouse.X, dy = mouse.Y - _resizeStartMouse.Y;
        // Math.Max(1, …) guards against dividing by zero if the window rect is empty.
        double w = Math.Max(1, _resizeStartRect.Width), h = Math.Max(1, _resizeStartRect.Height);
        // Single-edge drags scale one dimension; corner drags use the larger of the two.
        double? ratioX = (_resizeEdges & EdgeLeft) != 0 ? (w - dx) / w
            : (_resizeEdges & EdgeRight) != 0 ? (w + dx) / w : null;
        double? ratioY = (_resizeEdges & EdgeTop) != 0 ? (h - dy) / h
            : (_resizeEdges & EdgeBottom) != 0 ? (h + dy) / h : null;
        // For a corner, the axis that moved further from 1 wins. The text scales uniformly, so
        // only one ratio can be used.
        double ratio = ratioX is not null && ratioY is not null
            ? (Math.Abs(ratioX.Value - 1) >= Math.Abs(ratioY.Value - 1) ? ratioX.Value : ratioY.Value)
            : ratioX ?? ratioY ?? 1;
        // Clamped to 3–60 percent and rounded to a tenth. Math.Max(0.05, ratio) keeps a drag past
        // the opposite edge from giving a zero or negative size. Example: at 20% on a 400 px wide
        // window, dragging the right edge 100 px right gives a ratio of 1.25, so the new size is
        // 25.0%.
        double percent = Math.Round(Math.Clamp(
            _resizeStartPercent * Math.Max(0.05, ratio), 3, 60), 1);
        // Nothing is raised unless the size changed by at least one rounded step. This keeps every
        // small mouse move from triggering a relayout.
        if (_display is not null && Math.Abs(percent - _display.SizePercent) < 0.05) return;
        ResizeTo?.Invoke(percent);
        UpdateLayout();
        PlaceForResize();
    }

    /// <summary>Keep the edge opposite the dragged one fixed (centered along an axis
    /// that is not being dragged).</summary>
    void PlaceForResize()
    {
        if (!TryGetPixelRect(out var cur)) return;
        var start = _resizeStartRect;
        // When dragging the left edge, the right edge stays where it started, so left is
        // start.Right minus the new width. An axis that is not being dragged stays centered on its
        // starting midpoint.
        int left = (_resizeEdges & EdgeLeft) != 0 ? start.Right - cur.Width
            : (_resizeEdges & EdgeRight) != 0 ? start.Left
            : start.Left + start.Width / 2 - cur.Width / 2;
        int top = (_resizeEdges & EdgeTop) != 0 ? start.Bottom - cur.Height
            : (_resizeEdges & EdgeBottom) != 0 ? start.Top
            : start.Top + start.Height / 2 - cur.Height / 2;
        if (left != cur.Left || top != cur.Top) MoveToPixel(left, top);
    }

    void EndResize()
    {
        if (!_resizing) return;
        // Cleared before the capture is released. Releasing raises LostMouseCapture, which calls
        // EndResize again, and that second call must return early.
        _resizing = false;
        // Capture is released only if a grip holds it, so capture owned by another element is left
        // alone.
        if (Mouse.Captured is UIElement captured && Grips.Children.Contains(captured))
            captured.ReleaseMouseCapture();
        _anchor = true;
        HoverChanged?.Invoke(Root.IsMouseOver);
        EnsureOnScreen();
        Moved?.Invoke();
    }

    /// <summary>Applies display settings and recomputes the size.</summary>
    public void ApplyAppearance(DisplaySettings d, bool customColors = true,
        DemoStage stage = DemoStage.None)
    {
        _display = d;
        var family = new FontFamily(string.IsNullOrWhiteSpace(d.FontFamily) ? "Segoe UI" : d.FontFamily);
        var weight = ParseWeight(d.FontWeight);
        var style = d.Italic ? FontStyles.Italic : FontStyles.Normal;
        _normalFill = ColorUtil.ToBrush(customColors ? d.TextColor : "#FFFFFF", Colors.White);
        var stroke = ColorUtil.ToBrush(customColors ? d.OutlineColor : "#111111", Colors.Black);
        foreach (var text in new[] { TimeText, CaptionText, DemoText })
        {
            text.FontFamily = family;
            text.FontWeight = weight;
            text.FontStyle = style;
            text.Stroke = stroke;
        }
        CaptionText.Fill = _normalFill;
        DemoText.Fill = DemoBrush;
        _stage = stage;

        // Caption above or below the clock; the demo label sits before the caption.
        bool below = d.CaptionPosition == CaptionPosition.Below;
        // The stack is rebuilt in order on every call, so changing the caption position takes
        // effect immediately.
        TextStack.Children.Clear();
        if (below) TextStack.Children.Add(TimeText);
        TextStack.Children.Add(DemoText);
        TextStack.Children.Add(CaptionText);
        if (!below) TextStack.Children.Add(TimeText);
        DemoText.Text = stage == DemoStage.Demo ? "TimeToStart Demo" : "TimeToStart";
        DemoText.Visibility = stage == DemoStage.None ? Visibility.Collapsed : Visibility.Visible;
        // Opacity is kept at 0.1 or higher so the clock can never become fully invisible. While
        // settling, only the target is stored, and CenterAt reveals it later.
        _targetOpacity = Math.Clamp(d.Opacity, 0.1, 1);
        if (!_settling) Opacity = _targetOpacity;
        RecomputeSize();
    }

    /// <summary>Resize the text from the current monitor and size setting (no-op without settings).</summary>
    public void RecomputeSize()
    {
        if (_display is null) return;
        var screen = Screen.FromHandle(_hwnd);
        _lastScreen = screen;
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleY;
        // The reference height is limited to a 16:9 share of the width. Example: on 1920×1200,
        // min(1200, 1080) gives 1080. At 10% with DPI scale 1.5, that is 108 px, or 72 DIP.
        double height = Math.Min(screen.Bounds.Height, screen.Bounds.Width * 9.0 / 16.0);
        double sizePercent = Math.Clamp(_display.SizePercent, 2, 90);
        double s = sizePercent / 100.0 * height / dpi;     // WPF device-independent size
        double captionScale = Math.Clamp(_display.CaptionScale, 0.1, 1);
        double caption = s * captionScale;
        double outline = Math.Clamp(_display.OutlineThickness, 0, 20) / 100.0;
        // Non-time text, such as a message, is drawn at 60% of the clock size.
        double timeSize = _showingTime ? s : s * 0.6;
        TimeText.FontSize = timeSize;
        TimeText.StrokeThickness = timeSize * outline;
        CaptionText.FontSize = caption;
        // When an outline is on, the caption stroke never drops below 1 DIP, so small captions
        // still show an outline.
        CaptionText.StrokeThickness = outline > 0 ? Math.Max(1, caption * outline) : 0;
        double gap = s * 0.06;                            // spacing between clock text and caption
        CaptionText.Margin = _display.CaptionPosition == CaptionPosition.Below
            ? new Thickness(0, _stage != DemoStage.None ? gap * 0.4 : gap, 0, 0)
            : new Thickness(0, 0, 0, gap);
        // Demo label: small text, half transparent unless in the demo stage, with a negative
        // bottom margin. Its outline follows the main text outline (zero when it is off).
        double demoSize = Math.Max(9, caption / 3);
        DemoText.FontSize = demoSize;
        DemoText.StrokeThickness = outline > 0 ? Math.Max(0.75, demoSize * outline) : 0;
        DemoText.Opacity = _stage == DemoStage.Demo ? 1 : 0.5;
        // The negative bottom margin pulls the next element up by 70% of the demo label's font
        // size. The label therefore overlaps the text instead of adding a full line of height.
        double demoOverflow = demoSize * 0.7;
        DemoText.Margin = _display.CaptionPosition == CaptionPosition.Below
            ? new Thickness(0, gap, 0, -demoOverflow)
            : new Thickness(0, 0, 0, -demoOverflow);
        TextStack.Margin = new Thickness(s * 0.16, s * 0.10, s * 0.16, s * 0.12);

        TextStack.Effect = _display.Shadow
            ? new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = Math.Max(6, s * 0.07),
                ShadowDepth = Math.Max(2, s * 0.025),
                Direction = 300,
                Opacity = 0.55,
                RenderingBias = RenderingBias.Performance,
            }
            : null;
    }

    /// <summary>
    /// Update displayed text. <paramref name="isTime"/>: tabular digits trimmed to digits;
    /// otherwise the main text is drawn smaller. <paramref name="fillOverride"/> colors the
    /// main text.
    /// </summary>
    public void SetContent(string? caption, string text, bool isTime, string? fillOverride)
    {
        CaptionText.Text = caption;
        CaptionText.Visibility = string.IsNullOrEmpty(caption) ? Visibility.Collapsed : Visibility.Visible;
        TimeText.TabularDigits = isTime;
        TimeText.TrimToDigits = isTime;
        if (_showingTime != isTime)
        {
            _showingTime = isTime;
            RecomputeSize();   // the non-time main text is smaller
        }
        TimeText.Text = text;
        TimeText.Fill = fillOverride is null ? _normalFill : ColorUtil.ToBrush(fillOverride, Colors.Red);
        string title = string.IsNullOrEmpty(text) ? "TimeToStart" : "TimeToStart – " + text;
        if (Title != title) Title = title;
    }

    public void SetPaused(bool paused)
    {
        PauseButton.Content = paused ? "\uE768" : "\uE769";
        PauseButton.ToolTip = paused ? "Resume" : "Pause";
    }

    public void SetClickThrough(bool on)
    {
        _clickThrough = on;
        if (on) HideControls();
        ApplyExStyle();
    }

    /// <summary>Streaming: optional solid background and a taskbar button.</summary>
    public void SetStreaming(bool on, string background)
    {
        _streaming = on;
        Root.Background = on && !ColorUtil.IsTransparent(background)
            ? ColorUtil.ToBrush(background, Colors.Lime)
            : HitBrush;
        if (ShowInTaskbar != on) ShowInTaskbar = on;
        ApplyExStyle();
    }

    void ApplyExStyle()
    {
        long ex = Native.GetWindowLongPtr(_hwnd, GWL_EXSTYLE).ToInt64();
        // WS_EX_TRANSPARENT makes mouse input pass through to the windows beneath.
        ex = _clickThrough ? ex | WS_EX_TRANSPARENT : ex & ~WS_EX_TRANSPARENT;
        // A tool window has no taskbar button. Streaming removes that style so the window can
        // appear in the taskbar and be captured.
        ex = _streaming ? ex & ~WS_EX_TOOLWINDOW : ex | WS_EX_TOOLWINDOW;
        Native.SetWindowLongPtr(_hwnd, GWL_EXSTYLE, new IntPtr(ex));
        // Re-apply extended styles without moving/resizing/activating or changing the z-order.
        Native.SetWindowPos(_hwnd, IntPtr.Zero, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    public bool TryGetPixelRect(out Native.RECT rect) => Native.GetWindowRect(_hwnd, out rect);

    /// <summary>Move the window so its top-left is the given physical-pixel position.</summary>
    public void MoveToPixel(int x, int y)
    {
        Native.SetWindowPos(_hwnd, IntPtr.Zero, x, y, 0, 0,
            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    public void EnsureTopmost()
    {
        Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    public Screen CurrentScreen => Screen.FromHandle(_hwnd);

    /// <summary>Center the whole window on a screen.</summary>
    public void CenterOn(Screen screen)
    {
        var r = screen.Bounds;
        CenterAt(r.Left + r.Width / 2, r.Top + r.Height / 2);
    }

    /// <summary>Center the whole window on a global point.</summary>
    void CenterAt(int cx, int cy)
    {
        _anchor = false;
        MoveToPixel(cx, cy);
        RecomputeSize();
        UpdateLayout();
        void Place()
        {
            if (!TryGetPixelRect(out var rect)) return;
            MoveToPixel(cx - rect.Width / 2, cy - rect.Height / 2);
        }
        Place();
        // Deferred to ContextIdle so the layout and any DPI change from the move have finished
        // before the final placement.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            Place();
            EnsureOnScreen();
            // Anchoring is left off if the window was hidden in the meantime.
            _anchor = IsVisible;   // anchor only while shown; never anchor a hidden window
            // Reveal the clock at its settled size and position.
            if (_settling)
            {
                _settling = false;
                Opacity = _targetOpacity;
            }
            Moved?.Invoke();
        });
    }

    /// <summary>
    /// Show the clock on the target screen: the size is measured while fully
    /// transparent, then it is revealed already settled (no size jump, no flicker).
    /// </summary>
    public void ShowClock(int? centerX, int? centerY)
    {
        // Showing an already visible clock only reasserts topmost. It does not move or re-measure
        // the window.
        if (IsVisible) { EnsureTopmost(); return; }
        _anchor = false;
        var target = PendingCenter;
        PendingCenter = null;
        int cx, cy;
        if (target is null && centerX is not null && centerY is not null
            && IsOnAnyScreen(centerX.Value, centerY.Value))
        {
            cx = centerX.Value;
            cy = centerY.Value;
        }
        else
        {
            // Screen.PrimaryScreen is nullable, so the first screen is the fallback.
            target ??= Screen.PrimaryScreen ?? Screen.AllScreens[0];
            cx = target.Bounds.Left + target.Bounds.Width / 2;
            cy = target.Bounds.Top + target.Bounds.Height / 2;
        }
        // Moved to the target point before Show, so the first RecomputeSize sizes the text for the
        // target monitor.
        MoveToPixel(cx, cy);
        _settling = true;
        // Kept invisible until CenterAt's deferred pass has measured and placed the window.
        Opacity = 0;
        Show();
        ApplyExStyle();
        EnsureTopmost();
        CenterAt(cx, cy);   // measures the real size, then reveals the clock
    }

    /// <summary>Move back onto the largest-overlap screen, or recenter if it has left all screens.</summary>
    public void EnsureOnScreen()
    {
        if (!IsVisible || _dragging || _resizing || !TryGetPixelRect(out var rect)) return;
        var window = new System.Drawing.Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
        Screen? best = null;
        long bestOverlap = 0;
        foreach (var screen in Screen.AllScreens)
        {
            var inter = System.Drawing.Rectangle.Intersect(screen.Bounds, window);
            // Computed as long, because the pixel product of a large window could overflow an int.
            long overlap = (long)inter.Width * inter.Height;
            if (overlap > bestOverlap) { bestOverlap = overlap; best = screen; }
        }
        if (best is null)
        {
            // With no overlap at all, the window is recentered on the screen nearest to its
            // rectangle.
            CenterOn(Screen.FromRectangle(window));
            return;
        }
        var b = best.Bounds;
        // Math.Max covers a window wider or taller than the screen: it is pinned to the left or
        // top edge instead of giving Clamp an inverted range.
        int x = Math.Clamp(rect.Left, b.Left, Math.Max(b.Left, b.Right - rect.Width));
        int y = Math.Clamp(rect.Top, b.Top, Math.Max(b.Top, b.Bottom - rect.Height));
        if (x != rect.Left || y != rect.Top)
        {
            MoveToPixel(x, y);
            Moved?.Invoke();
        }
    }

    /// <summary>Monitor configuration notifications arrive in bursts; recenter/size once
    /// after the burst has settled instead of on every notification.</summary>
    void OnDisplaySettingsChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        _displayTimer.Stop();
        _displayTimer.Start();
    });

    static bool IsOnAnyScreen(int x, int y)
    {
        foreach (var screen in Screen.AllScreens)
            if (screen.Bounds.Contains(x, y)) return true;
        return false;
    }

    /// <summary>Re-anchor horizontally after autosize changes.</summary>
    void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // During an edge drag, the dragged-edge placement takes over from the centering below.
        if (_resizing) { PlaceForResize(); return; }
        if (!_anchor || _dragging || !IsVisible) return;
        // A previous width of 0 is the first layout, not a resize, so the window is not shifted.
        if (e.PreviousSize.Width <= 0 || !e.WidthChanged) return;
        double dpiX = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The width change is split evenly to both sides and converted from DIP to pixels.
        // Example: growing by 40 DIP at scale 1.25 moves the left edge 25 px left.
        int shift = (int)Math.Round((e.NewSize.Width - e.PreviousSize.Width) * dpiX / 2);
        if (shift == 0 || !TryGetPixelRect(out var rect)) return;
        MoveToPixel(rect.Left - shift, rect.Top);
    }

    /// <summary>Detect a screen change that fires no size change (same pixel size).</summary>
    void CheckScreenChange()
    {
        // RecomputeSize sets _lastScreen, so before the first sizing there is nothing to compare.
        if (_lastScreen is null) return;          // not sized yet
        var screen = Screen.FromHandle(_hwnd);
        if (screen.DeviceName != _lastScreen.DeviceName) RecomputeSize();
    }

    void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            SettingsRequested?.Invoke();    // no drag on double-click
            return;
        }
        _dragging = true;
        // DragMove throws if the left button is no longer pressed. That case is treated as a plain
        // click.
        try { DragMove(); }
        catch (InvalidOperationException) { } // button already released: just a click
        finally
        {
            _dragging = false;
            HoverChanged?.Invoke(Root.IsMouseOver);
        }
        // Recomputed after every press, because a drag may have crossed onto a monitor with a
        // different size or DPI.
        RecomputeSize();                    // the clock may now be on another monitor
        UpdateLayout();
        EnsureOnScreen();
        Moved?.Invoke();
    }

    void ShowControls()
    {
        // In click-through mode the controls could not be clicked, so they are never shown.
        if (_clickThrough) return;
        if (!_controlsShown)
        {
            _controlsShown = true;
            Fade(Toolbar, 1);
            Fade(HoverFrame, 1);
            Toolbar.IsHitTestVisible = true;
        }
        _hideTimer.Stop();
        _hideTimer.Interval = TimeSpan.FromSeconds(3);
        _hideTimer.Start();
    }

    void HideControls()
    {
        _hideTimer.Stop();
        if (!_controlsShown) return;            // nothing to fade: skip the no-op invalidation
        _controlsShown = false;
        Toolbar.IsHitTestVisible = false;
        Fade(Toolbar, 0);
        Fade(HoverFrame, 0);
    }

    static void Fade(UIElement element, double to)
    {
        element.BeginAnimation(OpacityProperty,
            new DoubleAnimation(to, TimeSpan.FromMilliseconds(160)));
    }

    void Minus_Click(object sender, RoutedEventArgs e) => ToolbarAction?.Invoke(ClockAction.SubtractMinute);
    void Plus_Click(object sender, RoutedEventArgs e) => ToolbarAction?.Invoke(ClockAction.AddMinute);
    void Pause_Click(object sender, RoutedEventArgs e) => ToolbarAction?.Invoke(ClockAction.TogglePause);
    void Settings_Click(object sender, RoutedEventArgs e) => ToolbarAction?.Invoke(ClockAction.Settings);
    void Caption_Click(object sender, RoutedEventArgs e) => ToolbarAction?.Invoke(ClockAction.EditCaption);
    void Stop_Click(object sender, RoutedEventArgs e) => ToolbarAction?.Invoke(ClockAction.Stop);

    public new void Hide()
    {
        HideControls();
        base.Hide();
    }

    public void AllowClose() => _allowClose = true;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unless AllowClose was called, closing only hides the window, so the same instance can be
        // shown again.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>Font weight by name (e.g. "Bold"); Bold for missing/unknown values.</summary>
    static FontWeight ParseWeight(string? name)
    {
        // An unrecognized name can make the converter throw FormatException. Missing, blank or
        // unknown names all fall back to Bold.
        try
        {
            if (!string.IsNullOrWhiteSpace(name)
                && new FontWeightConverter().ConvertFromInvariantString(name) is FontWeight weight)
                return weight;
        }
        catch (FormatException) { }
        return FontWeights.Bold;
    }

    static Brush Frozen(Brush b)
    {
        // Frozen brushes are immutable and can be shared by every instance as static fields.
        b.Freeze();
        return b;
    }
}
