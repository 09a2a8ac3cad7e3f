namespace Bastion.Core.Diagnostics;

/// <summary>
/// Severity and priority level of a log event.
/// </summary>
public enum LogLevel
{
    /// <summary>Detailed development diagnostics and verbose tracers.</summary>
    Debug,

    /// <summary>Optimistic operational state milestones.</summary>
    Info,

    /// <summary>Anomalies or non-critical modeling warnings.</summary>
    Warning,

    /// <summary>Execution failures, compilation violations, and false SPICE parses.</summary>
    Error,

    /// <summary>Critical runtime crashes or engine terminations.</summary>
    Fatal,

    /// <summary>Direct matrix simulator execution and matrix analyzer telemetry output.</summary>
    Spice
}
