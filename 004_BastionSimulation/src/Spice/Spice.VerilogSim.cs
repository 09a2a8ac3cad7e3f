namespace Bastion.Simulation.Spice;

public enum CrossCheckAnalysis
{
    OperatingPoint,
    Transient
}

/// <summary>Supported circuit-solve backends.</summary>
public enum SpiceBackend
{
    SpiceSharp,
    /// <summary>NgSpice if available, else SpiceSharp.</summary>
    Auto,
    /// <summary>ngspice subprocess (requires ngspice on PATH).</summary>
    NgSpice
}

public enum PhysicsViolationSeverity
{
    Warning,
    Error,
    Critical
}

public enum PhysicsViolationType
{
    WattageLimitBreach,
    OverVoltage,
    /// <summary>
    /// A node with no DC path to ground makes the MNA matrix singular.
    /// </summary>
    FloatingNode,
    ConvergenceFailure,
    ExcessiveCurrent
}
