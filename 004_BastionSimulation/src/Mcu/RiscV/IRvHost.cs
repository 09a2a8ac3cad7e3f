using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// The board that owns a machine-code MCU's pins and serial ports. A core drives the same pins a
/// sketch would, so the host is the sketch host; GPIO names resolve through ResolvePinName to ids
/// of 100000 and above (pin index + 100000).
/// </summary>
public interface IRvHost : ISketchHost
{
}
