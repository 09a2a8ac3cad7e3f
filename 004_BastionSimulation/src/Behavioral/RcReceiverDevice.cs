using Bastion.Core.Models;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A six-channel RC receiver: every 20 ms each CHn output gives a pulse as long as the part's "chN"
/// parameter (1000–2000 µs), all six starting together, driven from its supply through the
/// output's resistance. The sticks are those parameters, re-read every frame; with "signalLost"
/// set the transmitter is gone and the outputs stay low, as a receiver without failsafe pulses does.
/// </summary>
public sealed class RcReceiverDevice : CircuitDevice
{
    public const double FrameSeconds = 0.020;
    private const double OutputOhms = 100, SupplyAmps = 0.03, MinVolts = 3.5;

    private readonly double[] _us = [1500, 1500, 1000, 1500, 1500, 1500];
    private bool _lost, _powered;

    public ComponentInstance? Component { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    /// <summary>The CH1..CH6 outputs (−1 when not wired).</summary>
    public int[] NodeChannels { get; init; } = [];

    public override void BeginFrame()
    {
        if (Component is null) return;
        for (int i = 0; i < _us.Length; i++)
            _us[i] = Math.Clamp(MnaSolver.Param(Component, "ch" + (i + 1), _us[i]), 1000, 2000);
        _lost = MnaSolver.Flag(Component, "signalLost", false);
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        StampConductance(A, NodeVcc, NodeGnd, SupplyAmps / 5.0);
        double phase = Now % FrameSeconds;
        for (int i = 0; i < NodeChannels.Length && i < _us.Length; i++)
        {
            if (NodeChannels[i] <= 0) continue;
            bool high = _powered && !_lost && phase < _us[i] * 1e-6;
            StampConductance(A, NodeChannels[i], high ? NodeVcc : NodeGnd, 1 / OutputOhms);
        }
    }

    public override void UpdateState(double[] solution, double dt)
        => _powered = Volt(solution, NodeVcc) - Volt(solution, NodeGnd) > MinVolts;
}
