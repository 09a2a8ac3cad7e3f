namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// A memory-mapped peripheral on an <see cref="RvBus"/>. Offsets are relative to the device's
/// base so one block can be mapped at several addresses (aliases, atomic views).
/// </summary>
public interface IRvDevice
{
    uint Read(uint offset, int bytes);
    void Write(uint offset, uint value, int bytes);
}
