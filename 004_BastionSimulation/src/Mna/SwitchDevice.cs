using Bastion.Core.Models;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A switch or push button: a 10 mΩ contact when closed, nothing when open. The state is read
/// from the component (<see cref="MnaSolver.IsSwitchOpen"/>) before every frame, so a click on the
/// canvas opens or closes it in the running circuit.
/// </summary>
public sealed class SwitchDevice : CircuitDevice
{
    public int NodeA { get; init; }
    public int NodeB { get; init; }
    public ComponentInstance? Component { get; init; }
    public bool IsOpen { get; set; } = true;

    public const double ContactOhms = 0.01;

    public override void BeginFrame()
    {
        if (Component is not null) IsOpen = MnaSolver.IsSwitchOpen(Component);
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        if (!IsOpen) StampConductance(A, NodeA, NodeB, 1.0 / ContactOhms);
    }
}
