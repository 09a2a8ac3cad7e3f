using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// A Cortex-M core running Thumb code: the ARMv6-M instruction set (the 16-bit encodings and the
/// 32-bit BL, MSR, MRS and barriers), with Thumb-2 on an ARMv7-M chip (<see cref="V7M"/>), and the
/// M-profile exception model — reset from the vector
/// table, HardFault, SVCall, PendSV, SysTick and NVIC lines with priorities, the eight-word stack
/// frame and EXC_RETURN — with its System Control Space in <see cref="Sys"/>. The SoC's
/// configuration (<see cref="IArmSoc"/>) sets the line count, the priority bits and the cycle
/// counts. Every field is live state the host may read or write.
/// </summary>
public sealed partial class ArmCpu
{
    /// <summary>r0-r15: r13 is the stack pointer in use, r14 LR, r15 the address of the instruction being run.</summary>
    public readonly uint[] R = new uint[16];
    public bool N, Z, C, V;
    /// <summary>The banked stack pointers; the one in use lives in R[13].</summary>
    public uint Msp, Psp;
    public bool Primask;
    /// <summary>ARMv7-M: BASEPRI masks exceptions of this priority and below (0 masks none); FAULTMASK all but NMI.</summary>
    public uint Basepri;
    public bool Faultmask;
    /// <summary>CONTROL: bit 0 nPRIV, bit 1 SPSEL.</summary>
    public uint Control;
    /// <summary>The exception number being handled; 0 in thread mode.</summary>
    public int Ipsr;
    public ulong Cycles;
    public ulong InstructionsRetired;
    public bool Halted { get; set; }
    public bool Sleeping { get; private set; }
    /// <summary>Why the core stopped on its own (a breakpoint, a lockup); null while it runs or after a plain halt.</summary>
    public string? StopReason { get; private set; }
    /// <summary>The cause of the last HardFault, for the user; null if none.</summary>
    public string? LastFault { get; private set; }

    /// <summary>Simulated time in nanoseconds, which the fault reports carry.</summary>
    public Func<ulong>? TimeSource { get; set; }
    /// <summary>Boot ROM routines: `bkpt 0xE0 + n` calls it with n; true when routine n ran, and the stub's `bx lr` follows.</summary>
    public Func<int, bool>? RomHook { get; set; }

    public readonly RvBus Bus;
    public readonly ArmSystemControl Sys;
    public readonly ArmTiming Timing;
    public readonly bool V7M;

    private readonly List<int> _active = new();
    private bool _event;
    private bool _stall;
    /// <summary>The reset vector had no Thumb bit: the first instruction faults.</summary>
    private bool _pendingInvState;
    /// <summary>Set whenever something that decides the next exception changed (a line, an enable, a priority, PRIMASK).</summary>
    internal bool IrqCheck;
    /// <summary>The address of the instruction after the one being run; branches overwrite it.</summary>
    private uint _next;

    public ArmCpu(IArmSoc soc)
    {
        Bus = soc.Bus;
        Timing = soc.Timing;
        V7M = soc.V7M;
        Sys = new ArmSystemControl(this, soc.IrqCount, soc.PriorityBits, soc.CpuId);
        // The private peripheral bus (SysTick, NVIC, SCB) is the core's own, at the same address on every chip.
        Bus.AddDevice("ppb", 0xE0000000, 0x100000, Sys);
    }

    private bool Handler => Ipsr != 0;

    internal bool IsActive(int exc) => _active.Contains(exc);

    public uint Xpsr => (N ? 1u << 31 : 0) | (Z ? 1u << 30 : 0) | (C ? 1u << 29 : 0) | (V ? 1u << 28 : 0) | 1u << 24 | (uint)Ipsr
        | (_it & 3) << 25 | (_it & 0xFC) << 8;

    /// <summary>Power-on reset: the stack pointer and the entry point come from the vector table at <paramref name="vectorTable"/>.</summary>
    public void Reset(uint vectorTable)
    {
        Array.Clear(R);
        N = Z = C = V = Primask = Faultmask = false;
        Control = 0; Ipsr = 0; Psp = 0; Basepri = 0; _it = 0;
        _active.Clear();
        Sys.Reset(vectorTable);
        Cycles = InstructionsRetired = 0;
        Halted = Sleeping = _event = _stall = false;
        StopReason = LastFault = null;
        Bus.TryRead(vectorTable, 4, out Msp);
        Bus.TryRead(vectorTable + 4, 4, out var entry);
        R[13] = Msp &= ~3u;
        R[15] = entry & ~1u;
        // A reset vector without the Thumb bit faults on its first instruction, as the core would.
        if ((entry & 1) == 0) _pendingInvState = true;
        IrqCheck = true;
    }

    public RvStop Run(long maxCycles, out long used)
    {
        ulong start = Cycles, stop = start + (ulong)maxCycles;
        RvStop verdict = RvStop.Budget;
        var bus = Bus;
        while (Cycles < stop)
        {
            if (Halted) { verdict = RvStop.Halted; break; }
            if (Cycles >= Sys.SysTickDue) Sys.SysTickElapsed();
            if (IrqCheck && TakeException()) continue;
            if (Sleeping)
            {
                if (!WakeUpPending) { verdict = RvStop.Sleeping; break; }
                Sleeping = false;
            }
            uint pc = R[15];
            if (_pendingInvState) { _pendingInvState = false; Fault($"the entry point 0x{pc:X8} has no Thumb bit"); continue; }
            if (!bus.TryFetch16(pc, out ushort op)) { Fault($"instruction fetch from 0x{pc:X8}, which holds no code"); continue; }
            int cost;
            if (op >> 11 >= 0b11101)
            {
                if (!bus.TryFetch16(pc + 2, out ushort low)) { Fault($"instruction fetch from 0x{pc + 2:X8}, which holds no code"); continue; }
                _next = pc + 4;
                cost = _it != 0 ? InItBlock((uint)op << 16 | low, true, pc) : Execute32((uint)op << 16 | low, pc);
            }
            else
            {
                _next = pc + 2;
                cost = _it != 0 ? InItBlock(op, false, pc) : Execute16(op, pc);
            }
            if (_stall)
            {
                // The load is replayed from the same instruction once the board has settled.
                _stall = false;
                verdict = RvStop.Stalled;
                break;
            }
            if (cost < 0) continue; // a fault or a stop: the exception entry has set the PC
            R[15] = _next;
            Cycles += (ulong)cost;
            InstructionsRetired++;
        }
        used = Cycles >= start ? (long)(Cycles - start) : 0;
        if (verdict == RvStop.Budget && Sleeping) verdict = RvStop.Sleeping;
        return verdict;
    }

    /// <summary>The core clock keeps running while it sleeps (SysTick counts on); the program moves it on.</summary>
    public void Idle(ulong cycles)
    {
        Cycles += cycles;
        if (Cycles >= Sys.SysTickDue) Sys.SysTickElapsed();
    }

    // ---- Exceptions ----------------------------------------------------------------------

    /// <summary>The priority the core runs at: that of the most urgent active exception, PRIMASK lifting it to 0.</summary>
    private int ExecutionPriority(bool withPrimask)
    {
        int p = 256;
        foreach (var e in _active) p = Math.Min(p, Sys.PriorityOf(e));
        if (Basepri != 0) p = Math.Min(p, (int)Basepri);
        return withPrimask && (Primask || Faultmask) ? Math.Min(p, Faultmask ? -1 : 0) : p;
    }

    /// <summary>An enabled pending exception would run if PRIMASK allowed it: what ends WFI.</summary>
    private bool WakeUpPending => Sys.BestPending(out int prio) >= 0 && prio < ExecutionPriority(false);

    private bool TakeException()
    {
        IrqCheck = false;
        int exc = Sys.BestPending(out int prio);
        if (exc < 0 || prio >= ExecutionPriority(true)) return false;
        Sleeping = false;
        Enter(exc, R[15]);
        return true;
    }

    /// <summary>Stacks r0-r3, r12, LR, the return address and xPSR and vectors to the handler.</summary>
    private void Enter(int exc, uint returnAddress)
    {
        Sys.Unpend(exc);
        uint sp = R[13];
        uint frame = (sp - 32) & ~7u;
        uint xpsr = Xpsr | ((sp & 4) != 0 ? 0x200u : 0);
        Span<uint> words = [R[0], R[1], R[2], R[3], R[12], R[14], returnAddress, xpsr];
        for (int i = 0; i < 8; i++)
            if (!Bus.TryWrite(frame + (uint)(4 * i), 4, words[i]))
            {
                Lockup($"the stack pointer 0x{sp:X8} is not in RAM when exception {exc} is taken");
                return;
            }
        // Handlers always run on the main stack; SPSEL reads 0 in handler mode.
        bool psp = (Control & 2) != 0;
        R[14] = Handler ? 0xFFFFFFF1 : psp ? 0xFFFFFFFD : 0xFFFFFFF9;
        if (psp) Psp = frame; else Msp = frame;
        Control &= ~2u;
        R[13] = Msp;
        Ipsr = exc;
        _active.Add(exc);
        _event = true;
        ExceptionBoundary(0);
        if (!Bus.TryRead(Sys.Vtor + (uint)(4 * exc), 4, out uint handler) || (handler & 1) == 0)
        {
            Lockup($"the vector of exception {exc} at 0x{Sys.Vtor + 4 * exc:X8} is not a Thumb address");
            return;
        }
        R[15] = handler & ~1u;
        Cycles += (ulong)Timing.ExceptionEntry;
        IrqCheck = true;
    }

    /// <summary>A branch to 0xFFFFFFxx in handler mode: unstacks the frame the EXC_RETURN value names.</summary>
    private bool Return(uint excReturn)
    {
        uint kind = excReturn & 0xF;
        if ((excReturn & 0x0FFFFFF0) != 0x0FFFFFF0 || kind is not (1 or 9 or 0xD))
        {
            Fault($"exception return with the invalid value 0x{excReturn:X8}");
            return false;
        }
        int exc = Ipsr;
        _active.Remove(exc);
        Sys.Exited(exc);
        bool toThread = kind != 1, psp = kind == 0xD;
        Msp = R[13];
        uint frame = psp ? Psp : Msp;
        Span<uint> words = stackalloc uint[8];
        for (int i = 0; i < 8; i++)
            if (!Bus.TryRead(frame + (uint)(4 * i), 4, out words[i]))
            {
                Lockup($"the stack frame at 0x{frame:X8} cannot be read on the return from exception {exc}");
                return false;
            }
        R[0] = words[0]; R[1] = words[1]; R[2] = words[2]; R[3] = words[3]; R[12] = words[4]; R[14] = words[5];
        uint xpsr = words[7];
        uint sp = frame + 32 | ((xpsr & 0x200) != 0 ? 4u : 0);
        if (psp) { Psp = sp; Control |= 2; } else Msp = sp;
        R[13] = sp;
        N = (xpsr & 1u << 31) != 0; Z = (xpsr & 1u << 30) != 0; C = (xpsr & 1u << 29) != 0; V = (xpsr & 1u << 28) != 0;
        Ipsr = toThread ? 0 : (int)(xpsr & 0x1FF);
        if (exc != 2) Faultmask = false;
        ExceptionBoundary(xpsr >> 25 & 3 | xpsr >> 8 & 0xFC);
        _next = words[6] & ~1u;
        _event = true;
        IrqCheck = true;
        Cycles += (ulong)Timing.ExceptionReturn;
        if (toThread && Sys.SleepOnExit) Sleeping = true;
        return true;
    }

    /// <summary>A fault: HardFault at the faulting instruction, or a lockup when the HardFault or NMI handler itself faults.</summary>
    private void Fault(string why)
    {
        string at = $" at pc=0x{R[15]:X8}" + (TimeSource is { } t ? $", t={t() / 1e6:0.###} ms" : "");
        if (Ipsr is 2 or 3) { Lockup(why + at + " in the " + (Ipsr == 3 ? "HardFault" : "NMI") + " handler"); return; }
        LastFault = "HardFault: " + why + at;
        Enter(3, R[15]);
    }

    private void Lockup(string why)
    {
        StopReason = "lockup: " + why;
        Halted = true;
    }

    /// <summary>A write to the PC that may change state (BX, BLX, POP): EXC_RETURN in handler mode, else the Thumb bit must be set.</summary>
    private int BxWritePc(uint target, int cost)
    {
        if (Handler && target >= 0xF0000000) return Return(target) ? cost : -1;
        if ((target & 1) == 0) { Fault($"a branch to 0x{target:X8} without the Thumb bit"); return -1; }
        _next = target & ~1u;
        return cost;
    }

    // ---- Memory --------------------------------------------------------------------------

    private bool Load(uint address, int width, out uint value)
    {
        value = 0;
        if (!V7M && (address & (uint)(width - 1)) != 0) { Fault($"unaligned {width}-byte load from 0x{address:X8}"); return false; }
        if (!Bus.TryRead(address, width, out value)) { Fault($"load from the unmapped address 0x{address:X8}"); return false; }
        if (Bus.StallRequested) { Bus.StallRequested = false; _stall = true; return false; }
        return true;
    }

    private bool Store(uint address, int width, uint value)
    {
        if (!V7M && (address & (uint)(width - 1)) != 0) { Fault($"unaligned {width}-byte store to 0x{address:X8}"); return false; }
        if (!Bus.TryWrite(address, width, value)) { Fault($"store to the unmapped or read-only address 0x{address:X8}"); return false; }
        return true;
    }

    // ---- Flags ---------------------------------------------------------------------------

    private void SetNz(uint v) { N = (int)v < 0; Z = v == 0; }

    private uint AddWithCarry(uint a, uint b, bool carry)
    {
        ulong wide = (ulong)a + b + (carry ? 1u : 0u);
        uint r = (uint)wide;
        C = wide > uint.MaxValue;
        V = ((a ^ r) & (b ^ r) & 0x80000000) != 0;
        SetNz(r);
        return r;
    }

    private uint Sub(uint a, uint b) => AddWithCarry(a, ~b, true);

    private bool Condition(int cond) => cond switch
    {
        0 => Z, 1 => !Z, 2 => C, 3 => !C, 4 => N, 5 => !N, 6 => V, 7 => !V,
        8 => C && !Z, 9 => !C || Z, 10 => N == V, 11 => N != V, 12 => !Z && N == V, 13 => Z || N != V,
        _ => true,
    };

    /// <summary>LSL, LSR, ASR and ROR by a register, with the carry out (an amount of 0 keeps C).</summary>
    private uint ShiftByRegister(int kind, uint v, uint amount)
    {
        int n = (int)(amount & 0xFF);
        if (n == 0) return v;
        switch (kind)
        {
            case 0: C = n <= 32 && (v >> (32 - n) & 1) != 0; return n < 32 ? v << n : 0;
            case 1: C = n <= 32 && (v >> (n - 1) & 1) != 0; return n < 32 ? v >> n : 0;
            case 2: C = (v >> Math.Min(n - 1, 31) & 1) != 0; return (uint)((int)v >> Math.Min(n, 31));
            default:
                n &= 31;
                uint r = n == 0 ? v : v >> n | v << (32 - n);
                C = (int)r < 0;
                return r;
        }
    }

    // ---- Special registers ---------------------------------------------------------------

    private uint ReadSpecial(int sysm) => sysm switch
    {
        <= 7 => ((sysm & 4) == 0 ? Xpsr & 0xF0000000 : 0) | ((sysm & 1) != 0 ? (uint)Ipsr : 0),
        8 => (Control & 2) == 0 ? R[13] : Msp,
        9 => (Control & 2) != 0 ? R[13] : Psp,
        16 => Primask ? 1u : 0,
        17 or 18 => Basepri,
        19 => Faultmask ? 1u : 0,
        20 => Control,
        _ => 0,
    };

    private void WriteSpecial(int sysm, uint v)
    {
        bool onPsp = (Control & 2) != 0;
        switch (sysm)
        {
            case <= 3:
                N = (v & 1u << 31) != 0; Z = (v & 1u << 30) != 0; C = (v & 1u << 29) != 0; V = (v & 1u << 28) != 0;
                break;
            case 8: Msp = v & ~3u; if (!onPsp) R[13] = Msp; break;
            case 9: Psp = v & ~3u; if (onPsp) R[13] = Psp; break;
            case 16: Primask = (v & 1) != 0; IrqCheck = true; break;
            // BASEPRI_MAX (18) only raises the masking; neither it nor FAULTMASK exists on ARMv6-M.
            case 17 or 18 when V7M:
                if (sysm == 17 || (v & 0xFF) != 0 && ((v & 0xFF) < Basepri || Basepri == 0)) Basepri = v & 0xFF;
                IrqCheck = true;
                break;
            case 19 when V7M: Faultmask = (v & 1) != 0 && Ipsr != 2; IrqCheck = true; break;
            case 20:
                // SPSEL can only change in thread mode; the stack pointer in use follows it.
                if (onPsp) Psp = R[13]; else Msp = R[13];
                Control = Handler ? (Control & 2) | (v & 1) : v & 3;
                R[13] = (Control & 2) != 0 ? Psp : Msp;
                break;
        }
    }
}
