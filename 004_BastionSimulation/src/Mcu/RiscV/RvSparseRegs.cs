namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// Reads back what was written and zero otherwise: the stand-in for a peripheral block a SoC model
/// does not fill, so start-up code that sets it up does not fault.
/// </summary>
internal sealed class RvSparseRegs : RvReg32Device
{
    private readonly Dictionary<uint, uint> _r = [];
    protected override uint ReadReg(uint offset) => _r.GetValueOrDefault(offset);
    protected override void WriteReg(uint offset, uint value) => _r[offset] = value;
}
