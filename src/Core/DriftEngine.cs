using System.Diagnostics;
using System.Windows.Media;
using TimeToStart.Models;
using TimeToStart.Views;

namespace TimeToStart.Core;

/// <summary>
/// Lets the clock slide around on its own, driven by the render loop instead
/// of a timer: straight movement is a steady diagonal that bounces off every
/// edge of the screen the clock is on, and Curvy adds a bounded turn rate that
/// steers the diagonal.
/// </summary>
public sealed class DriftEngine
{
    private readonly CountdownWindow _window;
    private readonly Random _rng = new();
    private readonly Stopwatch _clock = new();
    private bool _running;
    private bool _resync = true;
    private double _x, _y;
    private double _angle; // radians, screen space (clockwise positive, y down)
    private double _turnRate;
    private double _nextTurnChange;
    private double _last;
    // The display the clock is on, cached so every frame isn't a HMONITOR
    // query; dragging and monitor changes re-resolve it from the real position.
    private System.Windows.Forms.Screen? _screen;

    /// <summary>
    /// While suspended the window is left where it is. Suspending resyncs from
    /// the window's real position on resume instead of snapping it home.
    /// </summary>
    public bool Suspended
    {
        get => _suspended;
        set
        {
            _suspended = value;
            // Only entering suspension flags a resync; clearing it leaves the flag for the next
            // frame to act on.
            if (value) _resync = true;
        }
    }
    private bool _suspended;

    public DriftMode Mode { get; set; }
    public double Speed { get; set; } = 3;

    public DriftEngine(CountdownWindow window) => _window = window;

    public void Start()
    {
        if (_running) return;
        _running = true;
        // A new random heading on every start; the turn timer fires on the first frame.
        _resync = true; // the window may have moved while drifting was off
        _angle = RandomDiagonal();
        _turnRate = 0;
        _clock.Restart();
        _last = 0;
        _nextTurnChange = 0;
        CompositionTarget.Rendering += OnFrame;
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnFrame;
        _clock.Stop();
        Stopped?.Invoke();
    }

    /// <summary>Raised when drifting stops.</summary>
    public event Action? Stopped;

    /// <summary>Forget the position and re-read it from the window: a monitor
    /// change or a drag can move the window under the engine's own bookkeeping.</summary>
    public void Resync() => _resync = true;

    private double RandomDiagonal()
    {
        // Off-axis diagonals: 25 to 65 degrees into a random quadrant.
        double a = 25 + _rng.NextDouble() * 40 + 90 * _rng.Next(4);
        // Example: quadrant 2 with a 30 degree offset gives 210 degrees, about 3.67 radians.
        return a * Math.PI / 180;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        double now = _clock.Elapsed.TotalSeconds;
        // Clamping the frame delta keeps a stalled (minimised or backgrounded)
        // renderer from catapulting the clock across the screen on resume.
        double dt = Math.Clamp(now - _last, 0, 0.1);
        _last = now;

        if (Mode == DriftMode.Off) { Stop(); return; }
        // Rests while suspended or hidden, and re-reads the position afterwards.
        if (Suspended || !_window.IsVisible) { _resync = true; return; }
        if (!_window.TryGetPixelRect(out var rect)) return;

        // A drift of more than 2 px from the tracked position means something else moved the
        // window, such as a drag, so the position is re-read rather than fought.
        if (_resync || Math.Abs(rect.Left - Math.Round(_x)) > 2 || Math.Abs(rect.Top - Math.Round(_y)) > 2)
        {
            _x = rect.Left;
            _y = rect.Top;
            _screen = _window.CurrentScreen;
            _resync = false;
        }
        var area = (_screen ?? _window.CurrentScreen).Bounds;

        // Speed is clamped to 1..10 and scaled to the screen height. At speed 3 on a 1080 px
        // screen that is 3 × 1080 × 0.012 ≈ 38.9 px/s.
        double pixelsPerSecond = Math.Clamp(Speed, 1, 10) * area.Height * 0.012;

        if (Mode == DriftMode.Curvy)
        {
            if (now >= _nextTurnChange)
            {
                // A new turn rate every 3 to 9 seconds keeps the curves varied without spinning.
                _turnRate = (_rng.NextDouble() * 2 - 1) * 0.7; // ±0.7 rad/s
                _nextTurnChange = now + 3 + _rng.NextDouble() * 6;
            }
            _angle += _turnRate * dt;
        }

        _x += Math.Cos(_angle) * pixelsPerSecond * dt;
        _y += Math.Sin(_angle) * pixelsPerSecond * dt;

        // Bounce off whichever edge the clock met, with a touch of jitter so
        // the path doesn't retrace itself forever.
        double maxX = area.Right - rect.Width;
        double maxY = area.Bottom - rect.Height;
        // Reflecting off a vertical edge mirrors the angle about the y axis (π − a); a horizontal
        // edge negates it.
        if (_x < area.Left) { _x = area.Left; _angle = Math.PI - _angle + Jitter(); }
        else if (_x > maxX) { _x = Math.Max(area.Left, maxX); _angle = Math.PI - _angle + Jitter(); }
        if (_y < area.Top) { _y = area.Top; _angle = -_angle + Jitter(); }
        else if (_y > maxY) { _y = Math.Max(area.Top, maxY); _angle = -_angle + Jitter(); }

        int nx = (int)Math.Round(_x), ny = (int)Math.Round(_y);
        // Moves the window only when the rounded pixel changes, to avoid redundant window moves.
        if (nx != rect.Left || ny != rect.Top)
            _window.MoveToPixel(nx, ny);
    }

    private double Jitter() => (_rng.NextDouble() - 0.5) * 0.25;
}
