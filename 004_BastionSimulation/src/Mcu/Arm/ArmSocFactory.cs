using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>The memory layout and construction of a chip's ARM system on chip.</summary>
public static class ArmSocFactory
{
    /// <summary>Where a raw binary loads on this chip; null for a chip no ARM system on chip models.</summary>
    public static uint? FlashBase(string kind) => kind switch
    {
        "rp2040" => Rp2040Soc.XipBase,
        "stm32f103" => Stm32F103Soc.FlashBase,
        _ => null,
    };

    /// <summary>The system on chip for one chip, its flash sized for the loaded image.</summary>
    public static IArmSoc Create(string kind, RvImage image) => kind switch
    {
        "rp2040" => new Rp2040Soc(FirmwareLoader.FlashBytesFor(image, Rp2040Soc.XipBase)),
        "stm32f103" => new Stm32F103Soc(),
        _ => throw new ArgumentException($"unknown ARM system on chip '{kind}'"),
    };
}
