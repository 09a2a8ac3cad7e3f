namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// Privilege levels as the ISA numbers them (2 is the reserved hypervisor slot), so they can be
/// compared with &lt; and stored straight into mstatus.MPP.
/// </summary>
public static class Rv64Privilege
{
    public const int User = 0;
    public const int Supervisor = 1;
    public const int Machine = 3;
}
