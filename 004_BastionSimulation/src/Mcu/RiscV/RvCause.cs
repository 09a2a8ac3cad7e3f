namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>The mcause codes of the synchronous exceptions an M-mode RV32 core raises.</summary>
public static class RvCause
{
    public const uint InstructionAddressMisaligned = 0;
    public const uint InstructionAccessFault = 1;
    public const uint IllegalInstruction = 2;
    public const uint Breakpoint = 3;
    public const uint LoadAddressMisaligned = 4;
    public const uint LoadAccessFault = 5;
    public const uint StoreAddressMisaligned = 6;
    public const uint StoreAccessFault = 7;
    public const uint EnvironmentCallFromMMode = 11;
}
