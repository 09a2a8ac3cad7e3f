using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// An ARM Cortex-M system on chip around one <see cref="ArmCpu"/>: the core's configuration, the
/// memory map and peripherals, and the mapping from executed cycles to simulated time (Now = base
/// time + cycles since the base / CoreHz). <see cref="ArmProgram"/> drives it between runs of the core.
/// </summary>
public interface IArmSoc
{
    string Name { get; }
    string Isa { get; }
    /// <summary>True for an ARMv7-M core (Thumb-2); false for ARMv6-M.</summary>
    bool V7M { get; }
    /// <summary>NVIC lines, priority bits implemented per priority field, and the SCB's CPUID.</summary>
    int IrqCount { get; }
    int PriorityBits { get; }
    uint CpuId { get; }
    ArmTiming Timing { get; }
    /// <summary>The core clock now; firmware may change it (PLL).</summary>
    double CoreHz { get; }
    double Now { get; }
    RvBus Bus { get; }
    /// <summary>Set when the chip asks for a restart (a watchdog); the program performs it.</summary>
    bool ResetRequested { get; }
    /// <summary>The chip's USB device controller, which the program plugs into a host; null without one.</summary>
    IUsbDevicePort? UsbPort { get; }

    void Attach(ArmCpu cpu, IRvHost host);
    /// <summary>Where the core finds its initial stack pointer and reset vector in this image.</summary>
    uint VectorTableOf(RvImage image);
    void Reset(double now);
    /// <summary>Ties the core's current cycle count to the given time.</summary>
    void Rebase(double time);
    /// <summary>Before a run: takes the pins' levels from the board.</summary>
    void BeginStep(double now);
    /// <summary>After a run: brings timers and ports up to now and updates the interrupt lines.</summary>
    void Advance(double now);
    /// <summary>Seconds until the next peripheral event the core could wake on; infinity when none.</summary>
    double SecondsToNextEvent(double now);
}
