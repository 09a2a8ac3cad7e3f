namespace Bastion.Simulation.Spice;

public enum CrossCheckAnalysis
{
    OperatingPoint,
    Transient,
    // The short names the App and the MCP server pass.
    Op = OperatingPoint,
    Tran = Transient
}

/// <summary>Supported circuit-solve backends.</summary>
public enum SpiceBackend
{
    SpiceSharp,
    /// <summary>NgSpice if available, else SpiceSharp.</summary>
    Auto,
    /// <summary>ngspice subprocess (requires ngspice on PATH).</summary>
    NgSpice,
    /// <summary>In-process solve (the built-in MNA solver), no external simulator.</summary>
    SpiceSharpInMemory
}
