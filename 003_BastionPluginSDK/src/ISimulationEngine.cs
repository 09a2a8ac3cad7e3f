using System.Collections.Generic;
using Bastion.Core.Models;

namespace Bastion.PluginSDK;

/// <summary>
/// Interface for custom real-time or post-process simulation solvers.
/// Plugins can evaluate net nodes, override static Ohm's Law,
/// or solve complex differential equations (e.g. electromagnetic devices).
/// </summary>
public interface ISimulationEngine
{
    /// <summary>Unique solver engine identifier.</summary>
    string EngineName { get; }

    /// <summary>
    /// Return true if this custom engine can evaluate this specific component instance.
    /// </summary>
    bool CanSimulate(ComponentInstance component);

    /// <summary>
    /// Evaluate dynamic state for a single tick/time-step.
    /// </summary>
    /// <param name="timeSeconds">Current time.</param>
    /// <param name="dtSeconds">Simulation time resolution step.</param>
    /// <param name="pinVoltages">Read-only snapshot of net voltages at pins.</param>
    /// <returns>Dictionary mapping pin index or name to updated drive current/voltage states.</returns>
    Dictionary<string, double> Step(double timeSeconds, double dtSeconds, IReadOnlyDictionary<string, double> pinVoltages);

    /// <summary>Reset dynamic solver state between simulation runs.</summary>
    void Reset();
}
