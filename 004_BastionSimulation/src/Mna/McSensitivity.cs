namespace Bastion.Simulation.Mna;

/// <summary>How far the metric moves when one value goes from −tolerance to +tolerance, the others nominal.</summary>
public sealed record McSensitivity(string ComponentId, string Parameter, double TolerancePercent, double Swing);
