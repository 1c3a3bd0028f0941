namespace TimeToStart.Models;

/// <summary>
/// What the clock's small label shows: nothing for a licensed copy, "Demo" during the trial, and
/// the app's name, faintly, in the free version after it.
/// </summary>
public enum DemoStage { None, Free, Demo }
