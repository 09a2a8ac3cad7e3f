namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>One descriptor of a virtqueue chain.</summary>
public readonly record struct VirtioDesc(ulong Addr, uint Len, bool DeviceWrites);
