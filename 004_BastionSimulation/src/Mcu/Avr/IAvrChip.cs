namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// What an <see cref="AvrCpu"/> needs from the chip around it: its I/O registers (data addresses
/// 0x20 up to the end of the extended I/O space, less the CPU's own SREG, SP, RAMPZ and EIND), its
/// interrupt lines and clock, and the few instructions that reach outside the core (SLEEP, WDR, SPM,
/// the signature read of LPM).
/// </summary>
public interface IAvrChip
{
    /// <summary>The core clock now (the board's crystal through the clock prescaler).</summary>
    double CoreHz { get; }

    /// <summary>Re-evaluates the interrupt flags and enables into the CPU's <see cref="AvrCpu.Pending"/> vector.</summary>
    void UpdatePending();

    byte ReadIo(int address);
    void WriteIo(int address, byte value);

    /// <summary>SBI/CBI: one bit of a low I/O register (flag and PIN registers take only that bit).</summary>
    void WriteIoBit(int address, int bit, bool set);

    /// <summary>The CPU reached <see cref="AvrCpu.NextEvent"/>: the timed blocks catch up with its cycle count.</summary>
    void Sync();

    /// <summary>The CPU jumped to interrupt vector n: flags that clear on their vector clear.</summary>
    void Acknowledge(int vector);

    /// <summary>SLEEP: true when sleep is enabled (SMCR.SE), so the core stops until an interrupt.</summary>
    bool Sleep();

    void WatchdogReset();

    /// <summary>SPM, with the program counter already past the instruction.</summary>
    void Spm(AvrCpu cpu);

    /// <summary>LPM while a signature-row read is armed; false for an ordinary flash read.</summary>
    bool TryLpm(int z, out byte value);
}
