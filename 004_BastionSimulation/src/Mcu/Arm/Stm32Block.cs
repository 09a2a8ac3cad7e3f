using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// A peripheral block of an STM32 on its bus: 32-bit registers (narrower accesses merge into them)
/// and the chip it belongs to, whose interrupt lines are pushed again after every access.
/// </summary>
public abstract class Stm32Block : RvReg32Device
{
    protected readonly IStm32Env Soc;

    protected Stm32Block(IStm32Env soc) { Soc = soc; }

    protected override void Touched() => Soc.UpdateLines();
}
