namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// QEMU-virt-style syscon test device: 0x5555 = poweroff (code 0), (code << 16 | 0x3333) = failure,
/// 0x7777 = reset. A halt ends the whole machine — the device stops EVERY hart.
/// </summary>
public sealed class Rv64Syscon : IRv64Device
{
    private readonly IReadOnlyList<Rv64Cpu> _harts;
    /// <summary>
    /// -1 means still running; -2 marks a reset request.
    /// </summary>
    public int ExitCode { get; private set; } = -1;

    public Rv64Syscon(Rv64Cpu cpu) : this([cpu])
    {
    }

    public Rv64Syscon(IReadOnlyList<Rv64Cpu> harts)
    {
        _harts = harts;
    }

    public ulong Read(ulong offset, int size) => 0;

    private void Halt(string reason)
    {
        // Every hart halts with the same reason, ending the whole machine.
        foreach (var h in _harts) { h.Halted = true; h.HaltReason = reason; }
    }

    public void Write(ulong offset, int size, ulong value)
    {
        // Only the low 32 bits count; the low 16 select the command.
        var v = (uint)value;
        if ((v & 0xFFFF) == 0x5555)
        {
            ExitCode = 0;
            Halt("power off");
        }
        else if ((v & 0xFFFF) == 0x3333)
        {
            // The upper 16 bits are the exit code, so 0x0003_3333 gives code 3.
            ExitCode = (int)(v >> 16);
            Halt($"power off with failure {ExitCode}");
        }
        else if ((v & 0xFFFF) == 0x7777)
        {
            ExitCode = -2;
            Halt("reset");
        }
    }
}
