namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// A RISC-V system on chip around one <see cref="RvCpu"/>: its memory map and peripherals, and the
/// mapping from executed cycles to simulated time (Now = base time + cycles since the base / CoreHz).
/// <see cref="RiscVProgram"/> drives it between runs of the core.
/// </summary>
public interface IRvSoc
{
    string Name { get; }
    string Isa { get; }
    /// <summary>Where execution starts when the image names no entry point.</summary>
    uint FlashBase { get; }
    /// <summary>The core clock now; firmware may change it (PLL).</summary>
    double CoreHz { get; }
    double Now { get; }
    RvBus Bus { get; }

    void Attach(RvCpu cpu, IRvHost host);
    void Reset(double now);
    /// <summary>Ties the core's current cycle count to the given time.</summary>
    void Rebase(double time);
    /// <summary>Before a run: takes the pins' levels from the board.</summary>
    void BeginStep(double now);
    /// <summary>After a run: brings timers and ports up to now and updates the interrupt lines.</summary>
    void Advance(double now);
    /// <summary>Seconds until the next timer event the core could wake on; infinity when none.</summary>
    double SecondsToNextEvent(double now);
}
