namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// The exception codes written to mcause/scause, as ulong because they go into those registers as
/// they are.
/// </summary>
public static class Rv64Csr
{
    public const ulong CauseInstructionAddressMisaligned = 0;
    public const ulong CauseIllegalInstruction = 2;
    public const ulong CauseBreakpoint = 3;
    public const ulong CauseLoadAddressMisaligned = 4;
    public const ulong CauseStoreAddressMisaligned = 6;
    public const ulong CauseUserEcall = 8;
    public const ulong CauseSupervisorEcall = 9;
    public const ulong CauseMachineEcall = 11;
}
