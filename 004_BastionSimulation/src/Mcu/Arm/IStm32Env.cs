using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// What an STM32 peripheral block sees of its chip: the board's pins (a port pin is port * 16 + bit,
/// PA0 = 0, PB0 = 16), which pin a unit's signal is routed to, the bus clocks, virtual time, and the
/// interrupt lines it makes the chip re-push after it changes.
/// </summary>
public interface IStm32Env
{
    IRvHost Host { get; }
    double Now { get; }
    /// <summary>The clock of APB bus 1 or 2.</summary>
    double ApbHz(int bus);
    /// <summary>The clock the timers on APB bus 1 or 2 count: twice the bus clock when its prescaler divides.</summary>
    double TimerHz(int bus);
    /// <summary>The port pin a unit's signal ("USART1_TX", "TIM3_CH2", "SPI1_SCK", "I2C1_SDA", "ADC_IN4") is on after remapping; -1 for none.</summary>
    int SignalPin(string signal);
    /// <summary>The host's pin index of a port pin; -1 when the board does not bring it out.</summary>
    int PinIndex(int gpio);
    /// <summary>What the units drive on a pin set to an alternate function: a PWM duty from 0 to 1, or 1 (a serial line's idle level).</summary>
    double AltLevel(int gpio);
    /// <summary>A unit changed what it drives: the pins set to alternate functions are pushed again.</summary>
    void PinsChanged();
    void UpdateLines();
}
