using System;
using TimeToStart.Models;
using TimeToStart.Services;

namespace TimeToStart.Core;

/// <summary>
/// Everything another process can tell a running instance to do.
///
/// Nullable members mean "not mentioned on the command line, keep whatever is saved" — which
/// is not the same thing as false, 0, or empty.
/// </summary>
public sealed class CommandOptions
{
    /// <summary>
    /// A length, not a clock time; Until carries the clock-time form as unparsed text.
    /// </summary>
    public TimeSpan? Minutes { get; set; }
    public string? Until { get; set; }
    public string? Caption { get; set; }

    /// <summary>
    /// A saved preset, by name.
    /// </summary>
    public string? Preset { get; set; }

    /// <summary>
    /// The screen to move the clock to, numbered from 1 as on the command line.
    /// </summary>
    public int? Monitor { get; set; }

    public bool? ClickThrough { get; set; }
    public bool? Streaming { get; set; }
    public DriftMode? Drift { get; set; }
    public double? AddMinutes { get; set; }
    /// <summary>
    /// Pause, Resume and the other plain flags have no "not mentioned" state; false is both the
    /// default and absent.
    /// </summary>
    public bool Pause { get; set; }
    public bool Resume { get; set; }
    public bool TogglePause { get; set; }
    public bool Show { get; set; }
    public bool Hide { get; set; }
    public bool Stop { get; set; }
    public bool Quit { get; set; }
    public bool OpenSettings { get; set; }

    /// <summary>
    /// Open the New countdown window.
    /// </summary>
    public bool OpenNew { get; set; }

    public bool ShowHelp { get; set; }
    /// <summary>
    /// Install, Uninstall, the worker options, Quit, OpenSettings and OpenNew are outside
    /// ControlsTheClock and leave a running countdown alone.
    /// </summary>
    public bool Install { get; set; }
    public bool Uninstall { get; set; }

    /// <summary>
    /// Quiet, NoDesktop and ParentPid are left out of IsEmpty, so a command line holding only these
    /// still counts as empty.
    /// </summary>
    public bool Quiet { get; set; }

    /// <summary>
    /// Run as the elevated worker that installs this copy for the given scope.
    /// </summary>
    public InstallScope? InstallWorker { get; set; }

    public bool NoDesktop { get; set; }

    /// <summary>
    /// Run as the worker that removes the copy installed for the given scope.
    /// </summary>
    public InstallScope? UninstallWorker { get; set; }

    /// <summary>
    /// The process id of the process that started this one.
    /// </summary>
    public int? ParentPid { get; set; }

    /// <summary>
    /// A license key to activate.
    /// </summary>
    public string? ActivateKey { get; set; }

    /// <summary>
    /// True when this invocation describes a countdown to display.
    /// </summary>
    public bool StartsCountdown => Minutes.HasValue || Until != null || Preset != null;

    /// <summary>Takes effect on the countdown that already exists.</summary>
    public bool ControlsTheClock
        => StartsCountdown || Caption != null || Monitor != null || ClickThrough != null
           || Streaming != null || Drift != null || AddMinutes != null
           || Pause || Resume || TogglePause || Show || Hide || Stop;

    /// <summary>
    /// Nothing recognized on the command line.
    /// </summary>
    public bool IsEmpty => !StartsCountdown && Caption == null && Monitor == null && ClickThrough == null
        && Streaming == null && Drift == null && AddMinutes == null
        && !Pause && !Resume && !TogglePause && !Show && !Hide && !Stop && !Quit && !OpenSettings && !OpenNew
        && !ShowHelp && !Install && !Uninstall && InstallWorker == null && UninstallWorker == null
        && ActivateKey == null;
}
