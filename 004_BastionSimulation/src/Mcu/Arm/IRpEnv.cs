using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// What an RP2040 peripheral block sees of its chip: the board's pins (GPIO number to the host's pin
/// index, and which GPIO a unit's signal is muxed to), the clocks, virtual time, and the interrupt
/// lines it makes the chip re-push after it changes.
/// </summary>
public interface IRpEnv
{
    IRvHost Host { get; }
    /// <summary>False until the core is attached; Now is only meaningful once it is.</summary>
    bool Started { get; }
    double Now { get; }
    double PeriHz { get; }
    double SysHz { get; }
    int PinCount { get; }
    /// <summary>The host's pin index of a GPIO; -1 when the board does not bring it out.</summary>
    int PinIndex(int gpio);
    /// <summary>The GPIO whose function select puts a unit's signal on it, or -1: UART role 0 TX, 1 RX;
    /// I2C role 0 SDA, 1 SCL; SPI role 0 RX, 1 CSn, 2 SCK, 3 TX.</summary>
    int PinForUart(int uart, int role);
    int PinForI2c(int unit, int role);
    int PinForSpi(int unit, int role);
    IEnumerable<int> PinsForPwm(int slice, int channel);
    void UpdateLines();
}

/// <summary>
/// What PIO and DMA see beyond the other blocks: the bus DMA moves data on, the pads PIO reads and
/// drives, and the blocks whose FIFOs pace DMA transfers (their DREQs).
/// </summary>
public interface IRpPioDmaEnv : IRpEnv
{
    RvBus Bus { get; }
    bool PadLevel(int gpio);
    /// <summary>Pushes one GPIO's drive to the host after a PIO output changed.</summary>
    void ApplyPin(int gpio);
    RpPioBlock[] Pio { get; }
    RpUart[] Uarts { get; }
    RpSpi[] Spi { get; }
}
