namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>The memory layout and construction of a chip's system on chip.</summary>
public static class RvSocFactory {
    /// (flashBase, ramBase, textBase) for a chip with a system on chip.
    public static (uint FlashBase, uint RamBase, uint TextBase) MemoryMap(string kind) =>
        kind == "esp32c3" ? (0x4200_0000u, 0x3FC8_0000u, 0x4200_0000u)
                          : (0x2000_0000u, 0x80000000u, 0x2040_0000u);

    /// The system on chip for one chip; sized for the loaded image's flash use.
    public static IRvSoc Create(string kind, RvImage? image) => kind switch {
        "fe310" => new Fe310Soc(image == null ? 0x100000 : FirmwareLoader.FlashBytesFor(image, 0x2000_0000u)),
        "esp32c3" => new Esp32C3Soc(image == null ? 0x100000 : FirmwareLoader.FlashBytesFor(image, 0x4200_0000u)),
        _ => throw new ArgumentException($"unknown RISC-V system on chip '{kind}'"),
    };
}
