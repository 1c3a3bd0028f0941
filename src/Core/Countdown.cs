namespace TimeToStart.Core;

/// <summary>
/// Wall-clock based countdown: the instant it ends is a real time, so the
/// clock can never be off by a frame even if rendering stalls. Local times
/// accepted from the UI are converted to UTC the instant they arrive, so
/// every piece of arithmetic in here is time zone agnostic.
/// </summary>
public sealed class Countdown
{
    private DateTime _endUtc;
    private TimeSpan _pausedRemaining;

    public bool IsRunning { get; private set; }
    public bool IsPaused { get; private set; }

    public TimeSpan Remaining =>
        IsRunning ? (IsPaused ? _pausedRemaining : _endUtc - DateTime.UtcNow) : TimeSpan.Zero;

    /// <summary>The end point in local time for the “Ends at …” readout.</summary>
    public DateTime EndLocal => IsPaused ? DateTime.Now + _pausedRemaining : _endUtc.ToLocalTime();

    /// <summary>
    /// Any earlier pause or end time is discarded.
    /// </summary>
    public void Start(TimeSpan duration)
    {
        _endUtc = DateTime.UtcNow + duration;
        IsRunning = true;
        IsPaused = false;
    }

    /// <summary>
    /// The local end is stored as UTC at once, so the countdown stays correct if the clock shifts
    /// between now and the end.
    /// </summary>
    public void StartUntil(DateTime localEnd)
    {
        _endUtc = localEnd.ToUniversalTime();
        IsRunning = true;
        IsPaused = false;
    }

    public void Add(TimeSpan delta)
    {
        if (!IsRunning) return;
        // While paused the frozen remainder is what Resume reads, so the added time goes there.
        if (IsPaused) _pausedRemaining += delta;
        else _endUtc += delta;
    }

    public void Pause()
    {
        if (!IsRunning || IsPaused) return;
        // Freezes the remaining time; it can be negative if the end has already passed.
        _pausedRemaining = Remaining;
        IsPaused = true;
    }

    public void Resume()
    {
        if (!IsPaused) return;
        // The end is recomputed from now, so the paused interval never counts down.
        _endUtc = DateTime.UtcNow + _pausedRemaining;
        IsPaused = false;
    }

    public void Stop()
    {
        IsRunning = false;
        IsPaused = false;
    }
}
