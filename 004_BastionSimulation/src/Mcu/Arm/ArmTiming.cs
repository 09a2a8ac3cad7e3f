namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// Cycle counts of one Cortex-M core with zero-wait-state memory: what an instruction class costs
/// on top of nothing, so <see cref="ArmCpu"/> can count the cycles simulated time is made of.
/// </summary>
public sealed class ArmTiming
{
    /// <summary>A taken branch, BX, or a write to the PC (the pipeline refills).</summary>
    public int Branch { get; init; }
    /// <summary>BL and BLX.</summary>
    public int BranchLink { get; init; }
    /// <summary>A single load or store.</summary>
    public int Load { get; init; }
    public int Store { get; init; }
    /// <summary>LDM, STM, PUSH and POP: this many cycles plus one per register.</summary>
    public int MultipleBase { get; init; }
    public int Multiply { get; init; }
    /// <summary>UMULL and SMULL with operands of 16 bits or less; wider ones take two more, the accumulating forms one more (ARMv7-M).</summary>
    public int LongMultiply { get; init; }
    /// <summary>SDIV and UDIV at most; early termination makes a short quotient cheaper (ARMv7-M).</summary>
    public int Divide { get; init; }
    /// <summary>MSR, MRS and the barriers.</summary>
    public int System { get; init; }
    /// <summary>From the pending exception to the handler's first instruction (stacking and the vector fetch).</summary>
    public int ExceptionEntry { get; init; }
    /// <summary>Unstacking on an exception return, on top of the returning instruction.</summary>
    public int ExceptionReturn { get; init; }

    /// <summary>The Cortex-M0+ with the single-cycle multiplier (as in the RP2040).</summary>
    public static ArmTiming CortexM0Plus { get; } = new()
    {
        Branch = 2, BranchLink = 3, Load = 2, Store = 2, MultipleBase = 1, Multiply = 1, System = 3,
        ExceptionEntry = 15, ExceptionReturn = 10,
    };

    /// <summary>The Cortex-M3 (as in the STM32F103): a pipeline refill of two cycles after a branch.</summary>
    public static ArmTiming CortexM3 { get; } = new()
    {
        Branch = 3, BranchLink = 3, Load = 2, Store = 2, MultipleBase = 1, Multiply = 1, LongMultiply = 3, Divide = 12,
        System = 2, ExceptionEntry = 12, ExceptionReturn = 10,
    };
}
