namespace Bastion.Simulation.Mna;

/// <summary>One frequency of a small-signal sweep: gain in dB and phase in degrees (−180..180) of V(out) / V(source).</summary>
public sealed record AcPoint(double FrequencyHz, double MagnitudeDb, double PhaseDegrees);
