namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>What a firmware source is, as <see cref="FirmwareLoader.Detect"/> tells it.</summary>
public enum FirmwareKind { Sketch, IntelHex, Binary, RiscVAssembly }
