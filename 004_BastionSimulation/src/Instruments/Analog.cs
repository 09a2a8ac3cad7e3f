using Bastion.Simulation.Engine;
using Bastion.Simulation.Instruments;

namespace Bastion.Simulation;

/// <summary>
/// Taps on the analog (MNA) simulation. A class rather than a namespace, because the App names
/// <c>Analog.AnalogSimulationEngine</c> with only <c>using Bastion.Simulation;</c> in scope.
/// </summary>
public static class Analog
{
    /// <summary>
    /// Feeds a logic analyzer from the live engine: after each frame the solved voltages of the
    /// nets on its channels are compared with a logic threshold and recorded as one sample, so the
    /// analyzer shows (and decodes) what the circuit's digital lines did.
    /// </summary>
    public sealed class AnalogSimulationEngine(SimulationEngine? engine = null)
    {
        /// <summary>The live engine; the App hands it on once it exists.</summary>
        public SimulationEngine? Engine { get; set; } = engine;

        public LogicAnalyzer LogicAnalyzer { get; } = new();

        /// <summary>Per channel, the id or name of the net it watches (null = unused).</summary>
        public string?[] ChannelNets { get; } = new string?[LogicAnalyzer.ChannelCount];

        /// <summary>Volts at or above which a net reads high; 1.5 V serves both 3.3 V and 5 V logic.</summary>
        public double ThresholdVolts { get; set; } = 1.5;

        /// <summary>Records the engine's latest solution; the App calls it after each StepFrame.</summary>
        public void Capture()
        {
            var sol = Engine?.LastSolution;
            if (sol is null || ChannelNets.All(n => n is null)) return;
            double timeUs = sol.Time * 1e6;
            // The engine restarts time at 0 on reload or loop: a new capture begins.
            if (LogicAnalyzer.Samples.Count > 0 && timeUs < LogicAnalyzer.Samples[^1].TimeUs) LogicAnalyzer.Clear();

            byte mask = 0;
            for (int ch = 0; ch < ChannelNets.Length; ch++)
            {
                string? key = ChannelNets[ch];
                if (key is null) continue;
                string id = Engine!.FlatSchematic?.Nets.FirstOrDefault(n => n.Id == key || n.Name == key)?.Id ?? key;
                if (sol.NetVoltages.TryGetValue(id, out double v) && v >= ThresholdVolts) mask |= (byte)(1 << ch);
            }
            LogicAnalyzer.AddSamples([new DigitalSample(timeUs, mask)]);
        }
    }
}
