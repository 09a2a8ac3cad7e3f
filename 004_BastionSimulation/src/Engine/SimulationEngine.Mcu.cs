using System;
using System.Collections.Generic;
using System.Linq;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Engine;

/// <summary>
/// The microcontrollers and displays of the running circuit. Each step every microcontroller runs
/// its firmware over the step before the circuit is solved at the step's end; what they printed
/// and sent is raised after the frame, on the caller's thread. The displays are published in
/// <see cref="DisplayRegistry"/> for the canvas and the Display Monitor.
/// </summary>
public sealed partial class SimulationEngine
{
    private List<McuDevice> _mcus = new();

    /// <summary>The microcontrollers of the running circuit, rebuilt (firmware restarted) on every load.</summary>
    public IReadOnlyList<McuDevice> Mcus => _mcus;

    private void StartMcus(MnaSolver solver)
    {
        _mcus = solver.Devices.OfType<McuDevice>().ToList();
        DisplayRegistry.Clear(this);
        foreach (var d in solver.Devices.OfType<DisplayDevice>())
            DisplayRegistry.Register(this, new DisplayRegistry.Entry(d.ComponentId, d, () => d.Powered));
    }

    /// <summary>Ends the firmware of the circuit being replaced (a sketch holds a parked thread).</summary>
    private void StopMcus()
    {
        foreach (var mcu in _mcus) mcu.Dispose();
        _mcus = new();
    }

    private void RaiseMcuOutput()
    {
        foreach (var mcu in _mcus)
        {
            var (lines, bytes) = mcu.TakeOutput();
            foreach (var (uart, b) in bytes) McuUartByte?.Invoke(mcu.Id, uart, b);
            foreach (var line in lines) McuSerialLine?.Invoke(mcu.Id, line);
        }
    }
}
