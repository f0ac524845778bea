namespace RokAccountNotes.Interop;

/// <summary>A monitor's work area in physical pixels.</summary>
public sealed record MonitorInfo(int WorkX, int WorkY, int WorkWidth, int WorkHeight);
