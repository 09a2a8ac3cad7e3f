/*
 * Runs an RV64 hart. Run polls interrupts and fast-forwards idle WFI time to the next timer; Step
 * fetches and decodes one instruction; Execute dispatches it to integer, atomic, system, CSR or
 * floating-point handlers. Step fetches through a cached RAM page or FetchHalf, and expands 16-bit
 * compressed encodings through a 65536-entry table. Exceptions go through Exception and EnterTrap,
 * which pick M or S mode from the delegation registers and set _trapped so Step leaves Pc where
 * the trap put it. Anything that can change pending or enabled interrupts sets _forceIrqCheck, so
 * the next Run iteration polls at once instead of waiting out its 32-step interval.
 */
using System.Numerics;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// An RV64IMA + Zicsr + Zifencei hart with M/S/U privilege, the Sv39 MMU and the trap machinery
/// OpenSBI relies on. The supervisor-facing CSRs live in two places, exactly as the ISA defines
/// them: <c>sstatus/sie/sip</c> are just restricted views onto <c>mstatus/mie/mip</c>, and
/// <c>sepc/scause/stvec/satp</c> hold the S-mode values.
/// </summary>
public sealed partial class Rv64Cpu
{
    /// <summary>
    /// Address of the next instruction to execute. Step copies it into _instrPc before running the
    /// instruction, and traps and returns overwrite it.
    /// </summary>
    public ulong Pc;
    /// <summary>
    /// Integer registers. An instruction may write x0, but Step stores 0 back after each
    /// instruction that completes.
    /// </summary>
    public readonly ulong[] X = new ulong[32];
    public readonly Rv64Bus Bus;
    /// <summary>
    /// Current privilege. Code compares levels with &lt; and writes the value straight into
    /// mstatus.MPP, so the constants must follow the two-bit privilege encoding in increasing
    /// order.
    /// </summary>
    public int Priv = Rv64Privilege.Machine;

    /// <summary>Floating-point registers; single-precision values are NaN-boxed in the upper word.</summary>
    public readonly ulong[] F = new ulong[32];

    /// <summary>Core cycles per mtime tick.</summary>
    public ulong TimeDivider = 100;

    // --- M-mode CSRs ---
    public ulong Mstatus;
    /// <summary>
    /// One bit per cause number. EnterTrap sends a trap to S mode when the matching bit is set and
    /// the hart is not in M mode.
    /// </summary>
    public ulong Medeleg, Mideleg;
    /// <summary>
    /// Enable bits; machine-level writes keep only bits 1, 3, 5, 7, 9 and 11 (mask 0xAAA).
    /// </summary>
    public ulong Mie;
    public ulong Mtvec, Mscratch, Mepc, Mcause, Mtval, Mcounteren;
    public ulong Menvcfg, Mcountinhibit;
    /// <summary>
    /// Software-set pending bits (SSIP, STIP, SEIP). Mip ORs them with the bits computed from
    /// timers and interrupt lines.
    /// </summary>
    ulong _mipSoft;
    /// <summary>
    /// pmpaddr0..63 and pmpcfg0..15, indexed by CSR number minus 0x3B0 and 0x3A0 respectively, and
    /// stored as written (pmpaddr masked to 54 bits).
    /// </summary>
    readonly ulong[] _pmpAddr = new ulong[64];
    readonly ulong[] _pmpCfg = new ulong[16];
    /// <summary>
    /// Values of vendor CSRs written while TheadQuirks is on; CSRs never written read as 0.
    /// </summary>
    readonly Dictionary<int, ulong> _customCsr = new();

    // --- S-mode CSRs ---
    public ulong Stvec, Sscratch, Sepc, Scause, Stval, Satp, Scounteren;
    public ulong Senvcfg;
    /// <summary>
    /// MaxValue means the stimecmp timer never fires.
    /// </summary>
    public ulong Stimecmp = ulong.MaxValue;

    // --- Counters ---
    public ulong Cycles;
    /// <summary>
    /// Counts instructions that reached Execute, including ones that then trapped.
    /// </summary>
    public ulong InstructionsRetired;
    /// <summary>
    /// Hart number: used as the CLINT lookup key, passed in a0 by StartSupervisor and returned by
    /// mhartid.
    /// </summary>
    public ulong HartId;

    /// <summary>
    /// These bit positions equal the interrupt cause numbers, which PendingInterrupt relies on when
    /// it tests 1 &lt;&lt; cause.
    /// </summary>
    public const ulong MIP_SSIP = 1UL << 1;
    public const ulong MIP_MSIP = 1UL << 3;
    public const ulong MIP_STIP = 1UL << 5;
    public const ulong MIP_MTIP = 1UL << 7;
    public const ulong MIP_SEIP = 1UL << 9;
    public const ulong MIP_MEIP = 1UL << 11;

    /// <summary>
    /// Access kinds; their values also serve as bit positions in TlbEntry.Perm.
    /// </summary>
    const int AccessFetch = 0, AccessLoad = 1, AccessStore = 2;

    // --- MMU ---
    readonly TlbEntry[] _tlb = new TlbEntry[256];

    /// <summary>The SBI implementation that services S-mode ecalls.</summary>
    public Rv64Sbi Sbi;
    /// <summary>
    /// Compare value in mtime ticks for the SBI timer. SetSbiTimer leaves SbiTimerArmed false while
    /// this is MaxValue, so the timer is then off.
    /// </summary>
    public ulong SbiTimerCmp = ulong.MaxValue;
    public bool SbiTimerArmed;

    /// <summary>Stops the hart on any ecall instead of trapping.</summary>
    public bool HaltOnEcall;

    /// <summary>Called for every ecall from U-mode, before the trap is taken.</summary>
    public Action<Rv64Cpu> UserEcall;

    /// <summary>Re-walks the page table on TLB and fetch-cache hits and reports disagreements.</summary>
    public bool TlbCheck;
    /// <summary>
    /// Receives the virtual address, the cached physical page and the freshly walked page (0 if the
    /// walk failed). Fetch mismatches pass va with bit 0 set and 0 for the cached page.
    /// </summary>
    public Action<ulong, ulong, ulong> TlbMismatch;

    /// <summary>
    /// A stopped hart makes Run consume the whole budget and report Sleeping; StartSupervisor
    /// clears it.
    /// </summary>
    public bool Stopped;

    /// <summary>Enables the T-Head vendor CSRs, custom opcodes and vendor id.</summary>
    public bool TheadQuirks;

    /// <summary>Whether other harts share the bus; SC then re-checks the reserved value.</summary>
    public bool Smp;

    /// <summary>
    /// LR/SC reservation, cleared on every trap entry and by each SC.
    /// </summary>
    bool _reservationValid;
    ulong _reservationAddress;
    /// <summary>
    /// Value loaded by LR; SC compares it again only when Smp is set.
    /// </summary>
    ulong _reservationValue;

    /// <summary>
    /// Set by WFI when nothing is pending. Run then advances Cycles to the next timer instead of
    /// stepping.
    /// </summary>
    bool _sleeping;
    /// <summary>
    /// Address of the instruction being executed. It is used for epc, AUIPC, JAL, branches and trap
    /// messages, because Pc may already have changed.
    /// </summary>
    ulong _instrPc;
    /// <summary>
    /// Set by Exception and by fetch faults during one Step. It tells Step and the helpers that a
    /// trap has been taken and Pc already points at the handler.
    /// </summary>
    bool _trapped;
    /// <summary>
    /// Starts true so that Run checks for interrupts before the first instruction.
    /// </summary>
    bool _forceIrqCheck = true;

    /// <summary>Every trap entry, before delegation. <c>interrupt</c> is false for exceptions.</summary>
    public Action<Rv64Cpu, ulong, bool, ulong, ulong> TrapHook;

    public Action<string> DebugLog;

    /// <summary>
    /// Fetch cache: the RAM array and offset for virtual page _fetchVaPage, valid only while the
    /// privilege equals _fetchPriv.
    /// </summary>
    bool _fetchValid;
    ulong _fetchVaPage;
    byte[] _fetchChunk;
    int _fetchOffset;
    int _fetchPriv;

    /// <summary>
    /// mstatus bit positions used by trap entry, trap return and permission checks.
    /// </summary>
    const ulong MstatusSie = 1UL << 1, MstatusMie = 1UL << 3;
    const ulong MstatusSpie = 1UL << 5, MstatusMpie = 1UL << 7;
    const ulong MstatusSpp = 1UL << 8;
    const ulong MstatusMppMask = 3UL << 11;
    const ulong MstatusFs = 3UL << 13;
    const ulong MstatusMprv = 1UL << 17, MstatusSum = 1UL << 18, MstatusMxr = 1UL << 19;
    const ulong MstatusTvm = 1UL << 20, MstatusTw = 1UL << 21, MstatusTsr = 1UL << 22;

    /// <summary>
    /// Bits software can write in mstatus; WriteMstatus masks every write with it.
    /// </summary>
    const ulong MstatusWritable = 0x7E79AA;
    /// <summary>
    /// Bits of mstatus visible through sstatus. An sstatus write changes only bits that are in both
    /// this mask and MstatusWritable.
    /// </summary>
    const ulong SstatusMask = 0x80000003000C6122UL;
    /// <summary>
    /// UXL and SXL fixed at 2 (64-bit); WriteMstatus and ReadMstatus always put them back.
    /// </summary>
    const ulong Uxl64 = 2UL << 32;
    const ulong Sxl64 = 2UL << 34;

    /// <summary>
    /// Names for exception causes 0..15, indexed by cause; Exception prints higher causes as a
    /// number.
    /// </summary>
    static readonly string[] CauseNames =
    {
        "instruction address misaligned", "instruction access fault", "illegal instruction", "breakpoint",
        "load address misaligned", "load access fault", "store address misaligned", "store access fault",
        "ecall from U-mode", "ecall from S-mode", "exception 10", "ecall from M-mode",
        "instruction page fault", "load page fault", "exception 14", "store page fault",
    };

    /// <summary>
    /// mtime derived from cycles: with TimeDivider 100, cycle 250 reads as time 2.
    /// </summary>
    public ulong Time => Cycles / TimeDivider;

    /// <summary>The CLINT supplying msip and mtimecmp; may be null.</summary>
    public Rv64Clint Clint;

    /// <summary>External interrupt lines driving MEIP and SEIP.</summary>
    public bool ExternalM, ExternalS;

    /// <summary>menvcfg.STCE: the stimecmp CSR is enabled.</summary>
    bool StceEnabled => (Menvcfg >> 63) != 0;

    public bool IsSleeping => _sleeping;

    /// <summary>
    /// A new hart starts in M mode at 0x80000000.
    /// </summary>
    public Rv64Cpu(Rv64Bus bus)
    {
        Bus = bus;
        Reset(0x80000000);
    }

    /// <summary>
    /// Returns the hart to its power-on state at pc: M mode, registers and CSRs zeroed, timers
    /// disarmed, TLB and fetch cache flushed. Configuration such as HartId, TimeDivider, Sbi, Clint
    /// and the quirk flags is kept.
    /// </summary>
    public void Reset(ulong pc)
    {
        Array.Clear(X);
        Array.Clear(F);
        Pc = pc;
        Priv = Rv64Privilege.Machine;
        // Only the fixed XLEN fields are set, so MIE is clear and FS is Off; floating-point
        // instructions are illegal until software enables them.
        Mstatus = Uxl64 | Sxl64;
        Medeleg = Mideleg = Mie = Mtvec = Mscratch = Mepc = Mcause = Mtval = Mcounteren = Menvcfg = Mcountinhibit = 0;
        Stvec = Sscratch = Sepc = Scause = Stval = Satp = Scounteren = Senvcfg = 0;
        Cycles = InstructionsRetired = 0;
        _mipSoft = 0;
        Fcsr = 0;
        _reservationValid = false;
        _sleeping = false;
        Halted = false;
        HaltReason = null;
        SbiTimerCmp = ulong.MaxValue;
        SbiTimerArmed = false;
        Stimecmp = ulong.MaxValue;
        FlushTlb();
        _forceIrqCheck = true;
    }

    /// <summary>Starts the hart directly in S-mode, with the SBI taking the place of M-mode firmware.</summary>
    public void StartSupervisor(ulong pc, ulong opaque, Rv64Sbi sbi)
    {
        // Cycles and Menvcfg survive the reset, so time keeps counting and the stimecmp enable
        // stays in effect.
        ulong cycles = Cycles;
        ulong menvcfg = Menvcfg;
        Reset(pc);
        Cycles = cycles;
        Menvcfg = menvcfg;
        Priv = Rv64Privilege.Supervisor;
        // a0 holds the hart id and a1 the opaque argument, the register convention a supervisor
        // expects from SBI firmware at entry.
        X[10] = HartId;
        X[11] = opaque;
        // Delegates the exceptions selected by this mask, and all three supervisor interrupts, to
        // S mode, so S-mode code handles its own traps with no M-mode firmware present.
        Medeleg = 0xB1FF;
        Mideleg = MIP_SSIP | MIP_STIP | MIP_SEIP;
        // Bits 0..2 enable cycle, time and instret for the lower modes (see CounterAllowed).
        Mcounteren = 7;
        Scounteren = 7;
        Sbi = sbi;
        Stopped = false;
    }

    /// <summary>
    /// Pending bits computed fresh from devices on every read: CLINT msip and mtimecmp, the
    /// external lines, the SBI timer and stimecmp, where the last two both drive STIP.
    /// </summary>
    ulong HardwareMip()
    {
        ulong mip = 0;
        if (Clint != null)
        {
            if (Clint.MsipOf(HartId)) mip |= MIP_MSIP;
            // mtimecmp fires once time reaches it: a compare value of 5 with TimeDivider 100 is
            // pending from cycle 500.
            if (Time >= Clint.CmpOf(HartId)) mip |= MIP_MTIP;
        }
        if (ExternalM) mip |= MIP_MEIP;
        if (ExternalS) mip |= MIP_SEIP;
        if (SbiTimerArmed && Time >= SbiTimerCmp) mip |= MIP_STIP;
        if (StceEnabled && Time >= Stimecmp) mip |= MIP_STIP;
        return mip;
    }

    public ulong Mip => _mipSoft | HardwareMip();

    /// <summary>
    /// Returns the cause number of the interrupt to take now, or -1. Undelegated interrupts are
    /// taken when running below M or with MIE set. Delegated ones are taken only in U mode, or in S
    /// mode with SIE set.
    /// </summary>
    int PendingInterrupt()
    {
        ulong pending = Mip & Mie;
        if (pending == 0) return -1;
        bool machineEnabled = Priv < Rv64Privilege.Machine || (Mstatus & MstatusMie) != 0;
        bool supervisorEnabled = Priv < Rv64Privilege.Supervisor
            || (Priv == Rv64Privilege.Supervisor && (Mstatus & MstatusSie) != 0);
        ulong toMachine = machineEnabled ? pending & ~Mideleg : 0;
        // Delegated interrupts target S mode, so they are masked entirely while the hart is in M
        // mode.
        ulong toSupervisor = Priv <= Rv64Privilege.Supervisor && supervisorEnabled ? pending & Mideleg : 0;
        ulong enabled = toMachine | toSupervisor;
        if (enabled == 0) return -1;
        // Priority: MEI, MSI, MTI, SEI, SSI, STI.
        foreach (int cause in new[] { 11, 3, 7, 9, 1, 5 })
        {
            if ((enabled & (1UL << cause)) != 0) return cause;
        }
        return -1;
    }

    /// <summary>The cycle at which the earliest enabled timer fires, or <see cref="ulong.MaxValue"/>.</summary>
    public ulong NextTimerCycle()
    {
        // Converts each enabled compare value from ticks to cycles; a timer counts only if its Mie
        // bit is set. The MaxValue / TimeDivider guard skips values whose product would overflow
        // and treats them as never firing.
        ulong next = ulong.MaxValue;
        if (Clint != null && (Mie & MIP_MTIP) != 0 && Clint.CmpOf(HartId) < ulong.MaxValue / TimeDivider)
            next = Math.Min(next, Clint.CmpOf(HartId) * TimeDivider);
        if (SbiTimerArmed && (Mie & MIP_STIP) != 0 && SbiTimerCmp < ulong.MaxValue / TimeDivider)
            next = Math.Min(next, SbiTimerCmp * TimeDivider);
        if (StceEnabled && (Mie & MIP_STIP) != 0 && Stimecmp < ulong.MaxValue / TimeDivider)
            next = Math.Min(next, Stimecmp * TimeDivider);
        return next;
    }

    public void SetSbiTimer(ulong compare)
    {
        // MaxValue disarms the timer. Any new value also clears a software-set STIP, so the old
        // timer interrupt stops pending.
        SbiTimerCmp = compare;
        SbiTimerArmed = compare != ulong.MaxValue;
        _mipSoft &= ~MIP_STIP;
        _forceIrqCheck = true;
    }

    public void SetSupervisorSoftwareInterrupt(bool pending)
    {
        _mipSoft = pending ? _mipSoft | MIP_SSIP : _mipSoft & ~MIP_SSIP;
        _forceIrqCheck = true;
    }

    /// <summary>
    /// Raises a synchronous exception for the current instruction. epc is _instrPc, not Pc, so the
    /// handler sees the faulting instruction. _trapped then tells Step not to advance Pc and stops
    /// helpers such as the page-crossing loads from raising a second fault.
    /// </summary>
    void Exception(ulong cause, ulong tval)
    {
        LastTrapDescription = (cause < (ulong)CauseNames.Length ? CauseNames[cause] : $"exception {cause}")
            + $" at 0x{_instrPc:X16} (value 0x{tval:X})";
        EnterTrap(cause, tval, false, _instrPc);
        _trapped = true;
    }

    void EnterTrap(ulong cause, ulong tval, bool interrupt, ulong epc)
    {
        // The hook sees every trap before delegation is decided.
        TrapHook?.Invoke(this, cause, interrupt, epc, tval);
        ulong causeValue = cause | (interrupt ? 1UL << 63 : 0);
        // Only traps taken in S or U mode can be delegated; a trap in M mode always stays in M
        // mode.
        bool delegated = Priv <= Rv64Privilege.Supervisor
            && ((interrupt ? Mideleg : Medeleg) & (1UL << (int)cause)) != 0;
        // Any trap breaks an LR/SC sequence.
        _reservationValid = false;
        if (delegated)
        {
            Sepc = epc;
            Scause = causeValue;
            Stval = tval;
            // S-mode entry: SPIE saves SIE, SIE is cleared, and SPP records whether the trap came
            // from S (set) or U (clear).
            ulong spie = (Mstatus & MstatusSie) != 0 ? MstatusSpie : 0;
            Mstatus = (Mstatus & ~(MstatusSie | MstatusSpie | MstatusSpp)) | spie
                | (Priv == Rv64Privilege.Supervisor ? MstatusSpp : 0);
            Priv = Rv64Privilege.Supervisor;
            Pc = TrapTarget(Stvec, cause, interrupt);
        }
        else
        {
            Mepc = epc;
            Mcause = causeValue;
            Mtval = tval;
            ulong mpie = (Mstatus & MstatusMie) != 0 ? MstatusMpie : 0;
            // M-mode entry: MPIE saves MIE, MIE is cleared, and MPP receives the previous
            // privilege.
            Mstatus = (Mstatus & ~(MstatusMie | MstatusMpie | MstatusMppMask)) | mpie | ((ulong)Priv << 11);
            Priv = Rv64Privilege.Machine;
            Pc = TrapTarget(Mtvec, cause, interrupt);
        }
        // Trap entry changes Pc and usually the privilege, so the handler's first fetch translates
        // afresh.
        _fetchValid = false;
        _forceIrqCheck = true;
    }

    /// <summary>
    /// The low two bits of tvec are the mode. In vectored mode an interrupt goes to base + 4 ×
    /// cause, so tvec 0x80001001 with cause 5 gives 0x80001014; exceptions always go to the base.
    /// </summary>
    static ulong TrapTarget(ulong tvec, ulong cause, bool interrupt)
    {
        // Vectored mode only applies to interrupts.
        if ((tvec & 1) != 0 && interrupt) return (tvec & ~3UL) + 4 * cause;
        return tvec & ~3UL;
    }

    /// <summary>
    /// Read-only window onto the current MMU state, for offline inspection of guest memory. Returns
    /// false if the walk faults.
    /// </summary>
    public bool DebugWalk(ulong va, out ulong pte, out ulong pa)
    {
        // Read-only walk: it checks no permissions, writes no A or D bits, raises no trap and
        // ignores privilege, translating whenever satp selects Sv39.
        pte = 0; pa = 0;
        // satp not in Sv39 mode means an identity mapping.
        if (Satp >> 60 != 8) { pa = va; return true; }
        ulong table = (Satp & ((1UL << 44) - 1)) << 12;
        for (int level = 2; level >= 0; level--)
        {
            ulong pteAddr = table + (((va >> (12 + 9 * level)) & 0x1FF) * 8);
            if (!Bus.Read(pteAddr, 8, out pte)) return false;
            if ((pte & 1) == 0) return false;
            ulong ppn = (pte >> 10) & ((1UL << 44) - 1);
            // The first leaf found ends the walk; superpage bits of va fill the PPN's low part as
            // in Walk.
            if ((pte & 0xA) != 0)
            {
                ulong low = (1UL << (9 * level)) - 1;
                pa = ((ppn & ~low) | ((va >> 12) & low)) << 12
                    | (va & 0xFFF);
                return true;
            }
            table = ppn << 12;
        }
        return false;
    }

    /// <summary>Reads a NUL-terminated string from guest virtual memory, following the page table.</summary>
    public string DebugReadString(ulong va, int max = 120)
    {
        // Each byte is translated on its own, so strings that cross page boundaries are followed;
        // each byte becomes one char.
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < max; i++)
        {
            ulong cur = va + (ulong)i;
            if (Satp >> 60 == 8)
            {
                ulong table = (Satp & ((1UL << 44) - 1)) << 12;
                ulong pa = 0; bool ok = false;
                for (int level = 2; level >= 0; level--)
                {
                    ulong pte;
                    if (!Bus.Read(table + (((cur >> (12 + 9 * level)) & 0x1FF) * 8), 8, out pte)) break;
                    if ((pte & 1) == 0) break;
                    ulong ppn = (pte >> 10) & ((1UL << 44) - 1);
                    if ((pte & 0xA) != 0)
                    {
                        ulong low = (1UL << (9 * level)) - 1;
                        pa = ((ppn & ~low) | ((cur >> 12) & low)) << 12 | (cur & 0xFFF);
                        ok = true; break;
                    }
                    table = ppn << 12;
                }
                // An unmapped first byte returns null, which tells it apart from an empty string;
                // an unmapped later byte ends the string.
                if (!ok) return i != 0 ? sb.ToString() : null;
                if (!Bus.Read(pa, 1, out ulong b)) break;
                if (b == 0) break;
                sb.Append((char)b);
            }
            else
            {
                if (!Bus.Read(cur, 1, out ulong b) || b == 0) break;
                sb.Append((char)b);
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Set by an ecall when HaltOnEcall is on; Run returns Halted before the next instruction.
    /// </summary>
    public bool Halted { get; set; }
    public string HaltReason { get; set; }

    /// <summary>A human-readable note about the most recent exception taken.</summary>
    public string LastTrapDescription { get; private set; }

    /// <summary>
    /// Executes until Cycles reaches cycleLimit and returns Halted, Sleeping (WFI or Stopped) or
    /// Budget. Each iteration first polls for a pending interrupt when a poll is due, then either
    /// fast-forwards a sleeping hart or runs one Step.
    /// </summary>
    public Rv64Stop Run(ulong cycleLimit)
    {
        // Counts iterations since the last interrupt poll.
        int spin = 0;
        while (Cycles < cycleLimit)
        {
            if (Halted) return Rv64Stop.Halted;
            // A stopped hart consumes the remaining budget at once.
            if (Stopped) { Cycles = cycleLimit; return Rv64Stop.Sleeping; }
            // Interrupts are polled every 32 instructions, or right away after anything
            // that can change what is pending or enabled.
            if (_forceIrqCheck || ++spin >= 32)
            {
                spin = 0;
                _forceIrqCheck = false;
                int pending = PendingInterrupt();
                if (pending >= 0)
                {
                    _sleeping = false;
                    // An interrupt's epc is Pc, the next instruction to run, because no
                    // instruction is in progress.
                    EnterTrap((ulong)pending, 0, true, Pc);
                    continue;
                }
            }
            if (_sleeping)
            {
                // WFI wakes on any pending bit enabled in Mie, even if the global enables would
                // keep the interrupt from being taken.
                if ((Mip & Mie) != 0)
                {
                    _sleeping = false;
                    continue;
                }
                // Skip straight to the next enabled timer rather than burning the budget in WFI.
                ulong target = Math.Min(NextTimerCycle(), cycleLimit);
                // Always advance at least one cycle, so the loop cannot stall when the target is
                // already due.
                if (target <= Cycles) target = Cycles + 1;
                Cycles = target;
                _forceIrqCheck = true;
                continue;
            }
            Step();
        }
        // Reaching the limit while asleep returns Sleeping rather than Budget.
        if (!Halted) return _sleeping ? Rv64Stop.Sleeping : Rv64Stop.Budget;
        return Rv64Stop.Halted;
    }

    /// <summary>
    /// Sign-extends a 32-bit result to 64 bits: 0x80000000 becomes 0xFFFFFFFF80000000.
    /// </summary>
    static ulong SignExtend32(uint v) => (ulong)(int)v;
    /// <summary>
    /// Sign-extends the low bits of value: Sx(0x1FFE, 13) gives -2.
    /// </summary>
    static long Sx(uint value, int bits) => ((int)(value << (32 - bits))) >> (32 - bits);

    // instruction

    void Step()
    {
        // Executes one instruction: fetch (fast path from the cached page, otherwise FetchHalf for
        // one or two parcels), expand compressed forms, Execute, then commit nextPc. After any
        // trap, Pc stays as EnterTrap set it.
        _instrPc = Pc;
        // _trapped must start false so that only this instruction's traps count.
        _trapped = false;

        uint inst;
        int length;
        uint low;

        // Fast path: the whole instruction lies inside the cached fetch page.
        if (_fetchValid && (Pc >> 12) == _fetchVaPage && _fetchPriv == Priv
            && (Pc & 0xFFF) < 4094)
        {
            // With Pc 2-byte aligned, an offset below 4094 is at most 4092, so all four bytes of a
            // 32-bit instruction lie in the cached page. Offset 4094 takes the FetchHalf path,
            // which fetches the second parcel from the next page.
            int off0 = _fetchOffset + (int)(Pc & 0xFFF);
            byte[] c0 = _fetchChunk;
            low = (uint)(c0[off0] | (c0[off0 + 1] << 8));
            // Low two bits equal to 11 mark a 32-bit instruction; anything else is a 16-bit
            // compressed one.
            if ((low & 3) == 3)
            {
                inst = low | ((uint)c0[off0 + 2] << 16) | ((uint)c0[off0 + 3] << 24);
                length = 4;
            }
            else
            {
                inst = ExpandCompressed((ushort)low);
                // An illegal compressed encoding traps with its 16 bits as tval and counts a cycle
                // but no retired instruction.
                if (inst == 0) { Exception(Rv64Csr.CauseIllegalInstruction, low); Cycles++; return; }
                length = 2;
            }
        }
        else if (!FetchHalf(Pc, out low))
        {
            // FetchHalf has already raised the fault.
            _trapped = true;
            Cycles++;
            return;
        }
        else if ((low & 3) != 3)
        {
            inst = ExpandCompressed((ushort)low);
            if (inst == 0) { Exception(Rv64Csr.CauseIllegalInstruction, low); Cycles++; return; }
            length = 2;
        }
        else
        {
            // The upper parcel is fetched separately, so each half of a 32-bit instruction
            // spanning two pages is translated on its own.
            if (!FetchHalf(Pc + 2, out uint high)) { _trapped = true; Cycles++; return; }
            inst = low | (high << 16);
            length = 4;
        }
        Cycles++;
        InstructionsRetired++;

        ulong nextPc = Pc + (ulong)length;
        // Execute returns false for an unrecognized or forbidden encoding. Unless that path
        // already trapped, Step raises illegal instruction with the 32-bit (possibly expanded)
        // word as tval.
        if (!Execute(inst, ref nextPc))
        {
            if (!_trapped) Exception(Rv64Csr.CauseIllegalInstruction, inst);
            return;
        }
        // Traps set PC themselves.
        if (_trapped) return;
        // Restoring x0 here lets every handler write X[rd] without testing rd.
        X[0] = 0;
        Pc = nextPc;
    }

    bool Execute(uint inst, ref ulong nextPc)
    {
        // Standard field positions. a and b are read before any write, so rd may equal rs1 or rs2.
        int opcode = (int)inst & 0x7F;
        int rd = (int)(inst >>> 7) & 31;
        int funct3 = (int)(inst >>> 12) & 7;
        int rs1 = (int)(inst >>> 15) & 31;
        int rs2 = (int)(inst >>> 20) & 31;
        ulong a = X[rs1];
        ulong b = X[rs2];

        switch (opcode)
        {
            // LUI keeps bits 31..12 and sign-extends them: an immediate field of 0x80000 gives
            // 0xFFFFFFFF80000000.
            case Rv64Isa.OpLui: X[rd] = SignExtend32(inst & 0xFFFFF000); return true;
            // AUIPC adds to the instruction's own address.
            case Rv64Isa.OpAuipc: X[rd] = _instrPc + SignExtend32(inst & 0xFFFFF000); return true;

            case Rv64Isa.OpJal:
                {
                    // Reassembles the J-type immediate from its scattered fields into a 21-bit
                    // signed offset whose bit 0 is always zero.
                    long offset = Sx((inst >> 31) << 20 | ((inst >> 12) & 0xFF) << 12
                                    | ((inst >> 20) & 1) << 11 | ((inst >> 21) & 0x3FF) << 1, 21);
                    ulong target = _instrPc + (ulong)offset;
                    // With compressed instructions supported, only bit 0 must be clear; a
                    // misaligned target traps with rd unchanged.
                    if ((target & 1) != 0) { Exception(Rv64Csr.CauseInstructionAddressMisaligned, target); return true; }
                    // The link is the sequential address, 2 or 4 bytes past the jump.
                    X[rd] = nextPc;
                    nextPc = target;
                    return true;
                }
            case Rv64Isa.OpJalr:
                {
                    // JALR clears bit 0 of the sum, so its target is never misaligned; the target
                    // uses a, which was read before rd is written.
                    ulong target = (a + (ulong)((int)inst >> 20)) & ~1UL;
                    X[rd] = nextPc;
                    nextPc = target;
                    return true;
                }
            case Rv64Isa.OpBranch:
                {
                    // funct3 values 2 and 3 are not branch encodings.
                    if (funct3 == 2 || funct3 == 3) return false;
                    bool taken = funct3 switch
                    {
                        Rv64Isa.F3Beq => a == b,
                        Rv64Isa.F3Bne => a != b,
                        Rv64Isa.F3Blt => (long)a < (long)b,
                        Rv64Isa.F3Bge => (long)a >= (long)b,
                        Rv64Isa.F3Bltu => a < b,
                        Rv64Isa.F3Bgeu => a >= b,
                        _ => false,
                    };
                    if (taken)
                    {
                        // B-type offset is 13 bits, signed; an untaken branch keeps the sequential
                        // nextPc.
                        long offset = Sx((inst >> 31) << 12 | ((inst >> 7) & 1) << 11
                                        | ((inst >> 25) & 0x3F) << 5 | ((inst >> 8) & 0xF) << 1, 13);
                        nextPc = _instrPc + (ulong)offset;
                    }
                    return true;
                }

            case Rv64Isa.OpLoad:
                {
                    // funct3 holds the size in its low two bits and zero-extension in bit 2 (LBU,
                    // LHU, LWU); 7 would be an unsigned 64-bit load, which does not exist.
                    if (funct3 == 7) return false;
                    ulong address = a + (ulong)((int)inst >> 20);
                    int size = funct3 & 3;
                    if (!Load(address, 1 << size, out ulong value)) return true;
                    // Only funct3 0..2 sign-extend; 4..6 fall to the default and keep Load's
                    // zero-extended value, and 3 is the full doubleword.
                    value = funct3 switch
                    {
                        0 => (ulong)(long)(sbyte)value,
                        1 => (ulong)(long)(short)value,
                        2 => (ulong)(long)(int)value,
                        _ => value,
                    };
                    X[rd] = value;
                    return true;
                }
            case Rv64Isa.OpStore:
                {
                    // Only SB, SH, SW and SD exist.
                    if (funct3 > 3) return false;
                    ulong address = a + (ulong)(((int)((inst >> 25) << 5 | ((inst >> 7) & 31)) << 20) >> 20);
                    int size = funct3 & 3;
                    // A failed store has already trapped and set _trapped, so Step leaves Pc
                    // alone.
                    Store(address, 1 << size, b);
                    return true;
                }

            case Rv64Isa.OpOpImm:
                {
                    // 12-bit signed immediate. SLTIU compares unsigned against the sign-extended
                    // value, so an immediate of -1 acts as 2^64 - 1.
                    long imm = (int)inst >> 20;
                    switch (funct3)
                    {
                        case Rv64Isa.F3AddSub: X[rd] = a + (ulong)imm; return true;
                        case Rv64Isa.F3Slt: X[rd] = (long)a < imm ? 1UL : 0; return true;
                        case Rv64Isa.F3Sltu: X[rd] = a < (ulong)imm ? 1UL : 0; return true;
                        case Rv64Isa.F3Xor: X[rd] = a ^ (ulong)imm; return true;
                        case Rv64Isa.F3Or: X[rd] = a | (ulong)imm; return true;
                        case Rv64Isa.F3And: X[rd] = a & (ulong)imm; return true;
                        case Rv64Isa.F3Shl:
                            // RV64 shift amounts are six bits, so bits 31..26 select the
                            // operation: 0 logical, 0x10 arithmetic.
                            if ((inst >> 26) != 0) return false;
                            X[rd] = a << (int)((inst >> 20) & 0x3F);
                            return true;
                        case Rv64Isa.F3Shr:
                            if ((inst >> 26) == 0) X[rd] = a >> (int)((inst >> 20) & 0x3F);
                            else if ((inst >> 26) == 0x10) X[rd] = (ulong)((long)a >> (int)((inst >> 20) & 0x3F));
                            else return false;
                            return true;
                    }
                    return false;
                }
            case Rv64Isa.OpOpImm32:
                {
                    // Word forms compute in 32 bits and sign-extend the result; shifts use
                    // five-bit amounts with funct7 0 or 0x20.
                    int imm = (int)inst >> 20;
                    switch (funct3)
                    {
                        case Rv64Isa.F3AddSub: X[rd] = SignExtend32((uint)((int)a + imm)); return true;
                        case Rv64Isa.F3Shl:
                            if ((inst >> 25) != 0) return false;
                            X[rd] = SignExtend32((uint)a << (int)((inst >> 20) & 0x1F));
                            return true;
                        case Rv64Isa.F3Shr:
                            if ((inst >> 25) == 0) X[rd] = SignExtend32((uint)a >> (int)((inst >> 20) & 0x1F));
                            else if ((inst >> 25) == 0x20) X[rd] = (ulong)((int)a >> (int)((inst >> 20) & 0x1F));
                            else return false;
                            return true;
                    }
                    return false;
                }

            case Rv64Isa.OpOp: return ExecuteOp(inst, rd, a, b, funct3);
            case Rv64Isa.OpOp32: return ExecuteOp32(inst, rd, a, b, funct3);

            case Rv64Isa.OpMiscMem:
                // FENCE.I drops the fetch cache so that newly written code is fetched again.
                if (funct3 == 1) _fetchValid = false;  // FENCE.I
                return true;  // FENCE: memory accesses are already performed in order

            // T-Head vendor opcodes. They are treated as hints: only the fetch cache is
            // dropped, and one cache-maintenance encoding also flushes the TLB.
            case 0x0B:
            case 0x2B:
            case 0x5B:
            case 0x7B:
                // Without TheadQuirks these opcodes are illegal.
                if (!TheadQuirks) return false;
                _fetchValid = false;
                DebugLog?.Invoke($"custom {inst:X8} pc={Pc:X}");
                if (opcode == 0x0B && funct3 == 0 && (inst >> 25) == 2)
                    FlushTlb();
                return true;

            case Rv64Isa.OpAmo: return ExecuteAtomic(inst, rd, a, b, funct3);
            case Rv64Isa.OpSystem: return ExecuteSystem(inst, rd, rs1, a, funct3, ref nextPc);

            case Rv64Isa.OpLoadFp:
            case Rv64Isa.OpStoreFp:
            case Rv64Isa.OpMadd:
            case Rv64Isa.OpMsub:
            case Rv64Isa.OpNmsub:
            case Rv64Isa.OpNmadd:
            case Rv64Isa.OpFp:
                return ExecuteFp(inst, opcode, rd, rs1, rs2, a, funct3);
        }
        return false;
    }

    bool ExecuteOp(uint inst, int rd, ulong a, ulong b, int funct3)
    {
        uint funct7 = inst >> 25;
        if (funct7 == 0x01)  // M extension
        {
            switch (funct3)
            {
                case Rv64Isa.F3Mul: X[rd] = a * b; return true;
                // MULH takes the high 64 bits of the signed 128-bit product.
                case Rv64Isa.F3Mulh: X[rd] = (ulong)Math.BigMul((long)a, (long)b, out _); return true;
                // MULHSU: reading a negative rs1 as unsigned adds 2^64 × b to the product, so b is
                // subtracted back from the unsigned high word.
                case Rv64Isa.F3Mulhsu:
                    // Unsigned high product, corrected for a negative rs1.
                    X[rd] = Math.BigMul(a, b, out _) - (((long)a < 0) ? b : 0);
                    return true;
                case Rv64Isa.F3Mulhu: X[rd] = Math.BigMul(a, b, out _); return true;
                case Rv64Isa.F3Div:
                    // Division by zero gives all ones, and the overflow case most-negative / -1
                    // gives the dividend; neither traps. The explicit case also avoids the
                    // exception .NET throws for long.MinValue / -1.
                    X[rd] = b == 0 ? ulong.MaxValue
                        : (a == 0x8000000000000000 && b == ulong.MaxValue ? a : (ulong)((long)a / (long)b));
                    return true;
                case Rv64Isa.F3Divu: X[rd] = b == 0 ? ulong.MaxValue : a / b; return true;
                case Rv64Isa.F3Rem:
                    // REM by zero returns the dividend, and the overflow case's remainder is 0.
                    X[rd] = b == 0 ? a : (a == 0x8000000000000000 && b == ulong.MaxValue ? 0 : (ulong)((long)a % (long)b));
                    return true;
                default: X[rd] = b == 0 ? a : a % b; return true;  // Remu
            }
        }
        // Only ADD/SUB and SRL/SRA have a funct7 = 0x20 variant.
        if (funct7 != 0 && !(funct7 == 0x20 && (funct3 == Rv64Isa.F3AddSub || funct3 == Rv64Isa.F3Shr))) return false;
        switch (funct3)
        {
            case Rv64Isa.F3AddSub:
                X[rd] = funct7 == 0x20 ? a - b : a + b;
                return true;
            case Rv64Isa.F3Shl:
                // The shift amount is the low six bits of rs2.
                X[rd] = a << (int)(b & 63);
                return true;
            case Rv64Isa.F3Slt: X[rd] = (long)a < (long)b ? 1UL : 0; return true;
            case Rv64Isa.F3Sltu: X[rd] = a < b ? 1UL : 0; return true;
            case Rv64Isa.F3Xor: X[rd] = a ^ b; return true;
            case Rv64Isa.F3Shr:
                X[rd] = funct7 == 0x20 ? (ulong)((long)a >> (int)(b & 63)) : a >> (int)(b & 63);
                return true;
            case Rv64Isa.F3Or: X[rd] = a | b; return true;
            default: X[rd] = a & b; return true;  // F3And
        }
    }

    bool ExecuteOp32(uint inst, int rd, ulong a, ulong b, int funct3)
    {
        uint funct7 = inst >> 25;
        // Word operations use the low 32 bits of each source.
        int wa = (int)a, wb = (int)b;
        if (funct7 == 0x01)
        {
            switch (funct3)
            {
                case Rv64Isa.F3Mul:
                    X[rd] = SignExtend32((uint)(wa * wb)); return true;
                case Rv64Isa.F3Div: // divw
                    // DIVW's overflow result is int.MinValue, sign-extended.
                    X[rd] = wb == 0 ? ulong.MaxValue : (wa == int.MinValue && wb == -1
                        ? SignExtend32((uint)wa) : (ulong)(int)(wa / wb));
                    return true;
                // DIVUW and REMUW divide the low 32 bits unsigned, then sign-extend the 32-bit
                // result like every W result.
                case Rv64Isa.F3Divu: X[rd] = (uint)b == 0 ? ulong.MaxValue : SignExtend32((uint)a / (uint)b); return true;
                case Rv64Isa.F3Rem:
                    X[rd] = wb == 0 ? SignExtend32((uint)wa) : (wa == int.MinValue && wb == -1 ? 0UL : (ulong)(int)(wa % wb));
                    return true;
                case Rv64Isa.F3Remu:
                    X[rd] = (uint)b == 0 ? SignExtend32((uint)a) : SignExtend32((uint)a % (uint)b);
                    return true;
            }
            return false;
        }
        switch (funct3)
        {
            case Rv64Isa.F3AddSub:
                if (funct7 != 0 && funct7 != 0x20) return false;
                X[rd] = SignExtend32((uint)(funct7 == 0x20 ? wa - wb : wa + wb));
                return true;
            case Rv64Isa.F3Shl:
                if (funct7 != 0) return false;
                // Word shifts use five-bit amounts.
                X[rd] = SignExtend32((uint)(wa << (int)(b & 31)));
                return true;
            case Rv64Isa.F3Shr:
                if (funct7 == 0) X[rd] = SignExtend32((uint)wa >>> (int)(b & 31));
                else if (funct7 == 0x20) X[rd] = (ulong)(wa >> (int)(b & 31));
                else return false;
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Handles LR, SC and the AMOs on words (funct3 2) and doublewords (funct3 3). Unaligned
    /// addresses trap before any access. All other reads and writes go through Load and Store, so
    /// they are translated and can fault like ordinary accesses.
    /// </summary>
    bool ExecuteAtomic(uint inst, int rd, ulong a, ulong b, int funct3)
    {
        if (funct3 != 2 && funct3 != 3) return false; // W or D
        int size = funct3 == 2 ? 4 : 8;
        // funct5 is bits 31..27; the aq and rl bits below it are not examined.
        uint funct5 = inst >> 27;
        if ((a & (uint)(size - 1)) != 0)
        {
            // LR reports a load misalignment; SC and every AMO report a store misalignment.
            Exception(funct5 == 2 ? Rv64Csr.CauseLoadAddressMisaligned : Rv64Csr.CauseStoreAddressMisaligned, a);
            return true;
        }

        if (funct5 == 0x02)  // Load-Reserved
        {
            if (!Load(a, size, out ulong value)) return true;
            // Repeats the translation Load just performed. The reservation is kept by physical
            // address, so two virtual aliases of one page match.
            Translate(a, AccessLoad, out ulong pa);
            _reservationValid = true;
            _reservationAddress = pa;  // reservations are physical
            _reservationValue = value;
            X[rd] = size == 4 ? SignExtend32((uint)value) : value;
            return true;
        }
        if (funct5 == 0x03)  // Store-Conditional
        {
            // SC translates as a store first, so a faulting address traps even when the
            // reservation is already gone.
            if (!Translate(a, AccessStore, out ulong pa)) return true;
            // With several harts, a store by another hart since the reservation shows up
            // as a changed value at the reserved address.
            if (_reservationValid && _reservationAddress == pa
                && (!Smp || (Bus.Read(pa, size, out ulong now) && now == _reservationValue)))
            {
                // Success writes 0 to rd and failure writes 1; either way the reservation ends.
                if (!Store(a, size, b)) return true;
                X[rd] = 0;
            }
            else X[rd] = 1;
            _reservationValid = false;
            return true;
        }

        if (!Load(a, size, out ulong old)) return true;
        // W operands and the old value are sign-extended, so signed MIN and MAX compare correctly
        // and rd receives the sign-extended old word.
        ulong operand = size == 4 ? SignExtend32((uint)b) : b;
        ulong current = size == 4 ? SignExtend32((uint)old) : old;
        // funct5 picks the AMO. The unsigned word forms compare only the low 32 bits, and an
        // unknown funct5 yields null and is illegal.
        ulong? result = funct5 switch
        {
            0x01 => operand,                          // AMOSWAP
            0x00 => current + operand,                // AMOADD
            0x04 => current ^ operand,                // AMOXOR
            0x0C => current & operand,                // AMOAND
            0x08 => current | operand,                // AMOOR
            0x10 => (long)current < (long)operand ? current : operand,  // AMOMIN
            0x14 => (long)current > (long)operand ? current : operand,  // AMOMAX
            0x18 => size == 4 ? ((uint)current < (uint)operand ? current : operand) : (current < operand ? current : operand),
            0x1C => size == 4 ? ((uint)current > (uint)operand ? current : operand) : (current > operand ? current : operand),
            _ => null,
        };
        if (result is null) return false;
        if (!Store(a, size, result.Value)) return true;
        // rd gets the value from before the update, and only after the store succeeds.
        X[rd] = current;
        return true;
    }

    /// <summary>
    /// Handles ECALL, EBREAK, MRET, SRET, WFI and SFENCE.VMA (funct3 0) plus the six CSR
    /// instructions. Privileged instructions return false, and so raise illegal instruction, when
    /// the current mode or mstatus TSR, TW or TVM forbids them.
    /// </summary>
    bool ExecuteSystem(uint inst, int rd, int rs1, ulong a, int funct3, ref ulong nextPc)
    {
        if (funct3 == Rv64Isa.F3Priv)
        {
            uint funct7 = inst >> 25;
            if (inst == Rv64Isa.Ecall)
            {
                // With HaltOnEcall the ecall completes without trapping, and Run stops before the
                // next instruction.
                if (HaltOnEcall)
                {
                    Halted = true;
                    HaltReason = "ecall";
                    return true;
                }
                if (Priv == Rv64Privilege.Supervisor)
                    DebugLog?.Invoke($"sbi eid={X[17]:X} fid={X[16]:X} a0={X[10]:X} a1={X[11]:X} a2={X[12]:X} a3={X[13]:X} pc={Pc:X}");
                // A handled SBI call completes like an ordinary instruction, so Pc moves past the
                // ecall; an unhandled call falls through to a trap.
                if (Priv == Rv64Privilege.Supervisor && Sbi is not null && Sbi.Handle(this)) return true;
                if (Priv == Rv64Privilege.User) UserEcall?.Invoke(this);
                // The ecall cause depends on the calling mode, and tval is 0.
                Exception(Priv switch
                {
                    Rv64Privilege.Machine => Rv64Csr.CauseMachineEcall,
                    Rv64Privilege.Supervisor => Rv64Csr.CauseSupervisorEcall,
                    _ => Rv64Csr.CauseUserEcall,
                }, 0);
                return true;
            }
            if (inst == Rv64Isa.Ebreak)
            {
                // EBREAK reports its own address in tval.
                Exception(Rv64Csr.CauseBreakpoint, _instrPc);
                return true;
            }
            if (inst == Rv64Isa.Mret)
            {
                if (Priv < Rv64Privilege.Machine) return false;
                // Returns to the mode held in MPP, restores MIE from MPIE, sets MPIE and clears
                // the MPP field; leaving M mode also clears MPRV.
                int target = (int)((Mstatus & MstatusMppMask) >> 11);
                ulong mpie = (Mstatus & MstatusMpie) != 0 ? MstatusMie : 0;
                Mstatus = (Mstatus & ~(MstatusMie | MstatusMpie | MstatusMppMask)) | mpie | MstatusMpie;
                if (target != Rv64Privilege.Machine) Mstatus &= ~MstatusMprv;
                Priv = target;
                nextPc = Mepc;
                _forceIrqCheck = true;
                _fetchValid = false;
                return true;
            }
            if (inst == Rv64Isa.Sret)
            {
                // SRET is illegal in U mode, and in S mode when TSR is set.
                if (Priv < Rv64Privilege.Supervisor || (Priv == Rv64Privilege.Supervisor && (Mstatus & MstatusTsr) != 0)) return false;
                int target = (Mstatus & MstatusSpp) != 0 ? Rv64Privilege.Supervisor : Rv64Privilege.User;
                ulong spie = (Mstatus & MstatusSpie) != 0 ? MstatusSie : 0;
                // SIE is restored from SPIE, SPIE is set and SPP is cleared.
                Mstatus = (Mstatus & ~(MstatusSie | MstatusSpie | MstatusSpp)) | spie | MstatusSpie;
                // Returning to U-mode also clears MPRV.
                if (target == Rv64Privilege.User) Mstatus &= ~MstatusMprv;
                Priv = target;
                nextPc = Sepc;
                _forceIrqCheck = true;
                _fetchValid = false;
                return true;
            }
            if (inst == Rv64Isa.Wfi)
            {
                if (Priv == Rv64Privilege.User) return false;
                if (Priv == Rv64Privilege.Supervisor && (Mstatus & MstatusTw) != 0) return false;
                // The hart sleeps only when no enabled interrupt is pending; otherwise WFI does
                // nothing.
                if ((Mip & Mie) == 0) _sleeping = true;
                return true;
            }
            if (funct7 == 0x09)  // SFENCE.VMA
            {
                if (Priv == Rv64Privilege.User || (Priv == Rv64Privilege.Supervisor && (Mstatus & MstatusTvm) != 0)) return false;
                // Every SFENCE.VMA flushes the whole TLB, whatever address or ASID its operands
                // name.
                FlushTlb();
                return true;
            }
            return false;
        }

        // CSR instructions.
        int csr = (int)(inst >> 20);
        // Immediate forms (funct3 bit 2) use the rs1 field itself as a 5-bit zero-extended value.
        ulong source = (funct3 & 4) != 0 ? (ulong)rs1 : a;
        // CSRRS and CSRRC with an rs1 field of 0 only read, so they pass the access check for
        // read-only CSRs.
        bool writes = funct3 == Rv64Isa.F3CsrRw || funct3 == Rv64Isa.F3CsrRwi || rs1 != 0;
        if (!CsrAccessible(csr, writes, out _)) return false;

        bool swap = funct3 is Rv64Isa.F3CsrRw or Rv64Isa.F3CsrRwi;
        if (swap && rd == 0)
        {
            // CSRRW with rd = x0 does not read the CSR.
            if (!CsrWrite(csr, source)) return false;
            return true;
        }
        if (!CsrRead(csr, out ulong old)) return false;
        if (writes)
        {
            // The low two funct3 bits select write (1), set bits (2) or clear bits (3); for
            // example, CSRRC with mask 0x2 on 0xA leaves 0x8.
            ulong next = (funct3 & 3) switch
            {
                Rv64Isa.F3CsrRw => source,
                Rv64Isa.F3CsrRs => old | source,
                _ => old & ~source,
            };
            if (!CsrWrite(csr, next)) return false;
        }
        // rd receives the value from before the write.
        X[rd] = old;
        return true;
    }

    // CSRs

    bool CsrAccessible(int csr, bool write, out bool illegal)
    {
        // CSR number bits 9..8 give the lowest privilege that may access it, and bits 11..10 equal
        // to 3 mark a read-only CSR. For example, 0x300 needs M mode, and 0xC00 cannot be written.
        illegal = false;
        if (((csr >> 8) & 3) > Priv) { illegal = true; return false; }
        if (write && csr >> 10 == 3) { illegal = true; return false; }  // read-only range
        return true;
    }

    bool CsrRead(int csr, out ulong value)
    {
        // Returns false for a CSR that is not implemented or not accessible in the current state,
        // which makes the instruction illegal.
        value = 0;
        switch (csr)
        {
            case 0x001:  // fflags
                if (!FpEnabled) return false;
                value = Fcsr & 31;
                return true;
            case 0x002:  // frm
                if (!FpEnabled) return false;
                value = (Fcsr >> 5) & 7;
                return true;
            case 0x003:  // fcsr
                if (!FpEnabled) return false;
                value = Fcsr & 255;
                return true;
            // Counter reads are gated per counter by CounterAllowed.
            case 0xB00:
            case 0xC00:  // mcycle / cycle
                if (!CounterAllowed(0)) return false;
                value = Cycles;
                return true;
            case 0xC01:  // time
                if (!CounterAllowed(1)) return false;
                value = Time;
                return true;
            case 0xB02:
            case 0xC02:  // minstret / instret
                if (!CounterAllowed(2)) return false;
                value = InstructionsRetired;
                return true;
            // Unimplemented performance counters and event selectors read as 0.
            case >= 0x323 and <= 0x33F:  // mhpmevent3..31
            case >= 0xB03 and <= 0xB1F:  // mhpmcounter3..31
            case >= 0xC03 and <= 0xC1F:  // hpmcounter3..31
                value = 0;
                return true;
            case 0x100: value = ReadSstatus(); return true;
            // sie and sip show only the delegated bits.
            case 0x104: value = Mie & Mideleg; return true;  // sie
            case 0x105: value = Stvec; return true;
            case 0x106: value = Scounteren; return true;
            case 0x10A: value = Senvcfg; return true;
            case 0x14D:  // stimecmp
                // Below M mode, stimecmp exists only when menvcfg.STCE is set.
                if (Priv < Rv64Privilege.Machine && !StceEnabled) return false;
                value = Stimecmp;
                return true;
            case 0x140: value = Sscratch; return true;
            case 0x141: value = Sepc; return true;
            case 0x142: value = Scause; return true;
            case 0x143: value = Stval; return true;
            case 0x144: value = Mip & Mideleg; return true;  // sip
            case 0x180:  // satp
                // TVM makes S-mode access to satp illegal.
                if (Priv == Rv64Privilege.Supervisor && (Mstatus & MstatusTvm) != 0) return false;
                value = Satp;
                return true;
            case 0xF11: value = TheadQuirks ? 0x5B7UL : 0; return true;  // mvendorid
            case 0xF12:
            case 0xF13: value = 0; return true;  // marchid, mimpid
            case 0xF14: value = HartId; return true;
            case 0x300: value = ReadMstatus(); return true;
            case 0x301: value = 0x800000000014112DUL; return true;  // misa: RV64 ACDFIMSU
            case 0x302: value = Medeleg; return true;
            case 0x303: value = Mideleg; return true;
            case 0x304: value = Mie; return true;
            case 0x305: value = Mtvec; return true;
            case 0x306: value = Mcounteren; return true;
            case 0x30A: value = Menvcfg; return true;
            case 0x320: value = Mcountinhibit; return true;
            case 0x340: value = Mscratch; return true;
            case 0x341: value = Mepc; return true;
            case 0x342: value = Mcause; return true;
            case 0x343: value = Mtval; return true;
            case 0x344: value = Mip; return true;
            // Even-numbered pmpcfg registers read as stored; odd ones return false and so are
            // illegal.
            case >= 0x3A0 and <= 0x3AF:  // pmpcfg; odd numbers do not exist on RV64
                value = (csr & 1) == 0 ? _pmpCfg[csr - 0x3A0] : 0;
                return (csr & 1) == 0;
            case >= 0x3B0 and <= 0x3EF:
                value = _pmpAddr[csr - 0x3B0];
                return true;
            case >= 0x7A0 and <= 0x7AF:  // debug triggers
                value = 0;
                return true;
        }
        // The vendor CSR ranges are accepted only with TheadQuirks on.
        if (TheadQuirks && IsCustomCsr(csr))
        {
            _customCsr.TryGetValue(csr, out value);
            return true;
        }
        return false;
    }

    static bool IsCustomCsr(int csr) =>
        csr is (>= 0x5C0 and <= 0x5FF) or (>= 0x7C0 and <= 0x7FF) or (>= 0x9C0 and <= 0x9FF) or (>= 0xFC0 and <= 0xFFF);

    /// <summary>
    /// bit selects the counter: 0 cycle, 1 time, 2 instret. M mode may always read; S mode needs
    /// the mcounteren bit; U mode needs both the mcounteren and scounteren bits.
    /// </summary>
    bool CounterAllowed(int bit)
    {
        if (Priv == Rv64Privilege.Machine) return true;
        if ((Mcounteren & (1UL << bit)) == 0) return false;
        return Priv == Rv64Privilege.Supervisor || (Scounteren & (1UL << bit)) != 0;
    }

    ulong ReadMstatus()
    {
        // SD (bit 63) is reported when FS is 3, the dirty state MarkFpDirty sets.
        ulong value = Mstatus | Uxl64 | Sxl64;
        if ((value & MstatusFs) == MstatusFs) value |= 1UL << 63;  // SD
        return value;
    }

    ulong ReadSstatus() => ReadMstatus() & SstatusMask;

    /// <summary>
    /// Applies a CSR write after masking it to the writable bits; returning false makes the
    /// instruction illegal. Writes that can change pending or enabled interrupts set
    /// _forceIrqCheck.
    /// </summary>
    bool CsrWrite(int csr, ulong value)
    {
        switch (csr)
        {
            case 0x001:
                if (!FpEnabled) return false;
                // fflags and frm writes keep the other field; every fcsr-family write marks FS
                // dirty.
                Fcsr = (Fcsr & ~31u) | (uint)(value & 31);
                MarkFpDirty();
                return true;
            case 0x002:
                if (!FpEnabled) return false;
                Fcsr = (Fcsr & ~0xE0u) | (uint)((value & 7) << 5);
                MarkFpDirty();
                return true;
            case 0x003:
                if (!FpEnabled) return false;
                Fcsr = (uint)(value & 255);
                MarkFpDirty();
                return true;
            // mcycle and minstret are writable. Time is derived from Cycles, so writing mcycle
            // also moves time.
            case 0xB00: Cycles = value; return true;
            case 0xB02: InstructionsRetired = value; return true;
            case >= 0x323 and <= 0x33F:
            case >= 0xB03 and <= 0xB1F:
                return true;
            case 0x100:
                // sstatus writes keep the mstatus bits outside SstatusMask and pass the rest
                // through WriteMstatus.
                WriteMstatus((Mstatus & ~SstatusMask) | (value & SstatusMask & MstatusWritable));
                return true;
            case 0x104:
                // Only delegated enable bits can be changed through sie.
                Mie = (Mie & ~Mideleg) | (value & Mideleg);
                _forceIrqCheck = true;
                return true;
            // Bit 1 is cleared, so the mode field is only direct (0) or vectored (1).
            case 0x105: Stvec = value & ~2UL; return true;
            case 0x106: Scounteren = value; return true;
            case 0x10A: Senvcfg = value; return true;
            case 0x14D:
                if (Priv < Rv64Privilege.Machine && !StceEnabled) return false;
                Stimecmp = value;
                _forceIrqCheck = true;
                return true;
            case 0x140: Sscratch = value; return true;
            // Bit 0 of an epc is always zero.
            case 0x141: Sepc = value & ~1UL; return true;
            case 0x142: Scause = value; return true;
            case 0x143: Stval = value; return true;
            case 0x144:  // sip: only SSIP is writable, and only when delegated
                _mipSoft = (_mipSoft & ~(Mideleg & MIP_SSIP)) | (value & Mideleg & MIP_SSIP);
                _forceIrqCheck = true;
                return true;
            case 0x180:
                {
                    if (Priv == Rv64Privilege.Supervisor && (Mstatus & MstatusTvm) != 0) return false;
                    ulong mode = value >> 60;
                    DebugLog?.Invoke($"satp={value:X} pc={Pc:X}");
                    // Only Bare and Sv39 are supported; other modes leave satp unchanged.
                    if (mode == 0 || mode == 8)
                    {
                        // Any accepted satp write flushes the TLB; an unsupported mode is silently
                        // ignored and does not raise an illegal-instruction trap.
                        Satp = value;
                        FlushTlb();
                    }
                    return true;
                }
            case 0x300: WriteMstatus(value & MstatusWritable); return true;
            case 0x301: return true;  // misa is fixed
            // Only the exception bits in this mask can be delegated.
            case 0x302: Medeleg = value & 0xB3FF; return true;
            case 0x303:
                // Only the three supervisor interrupts can be delegated.
                Mideleg = value & (MIP_SSIP | MIP_STIP | MIP_SEIP);
                _forceIrqCheck = true;
                return true;
            case 0x304:
                Mie = value & 0xAAA;
                _forceIrqCheck = true;
                return true;
            case 0x305: Mtvec = value & ~2UL; return true;
            case 0x306: Mcounteren = value; return true;
            case 0x30A: Menvcfg = value; return true;
            case 0x320: Mcountinhibit = value; return true;
            case 0x340: Mscratch = value; return true;
            case 0x341: Mepc = value & ~1UL; return true;
            case 0x342: Mcause = value; return true;
            case 0x343: Mtval = value; return true;
            case 0x344:
                // M-mode writes to mip reach only SSIP, STIP and SEIP. Writing STIP as 0 also
                // disarms the SBI timer so it does not keep STIP pending.
                _mipSoft = (_mipSoft & ~(MIP_SSIP | MIP_STIP | MIP_SEIP)) | (value & (MIP_SSIP | MIP_STIP | MIP_SEIP));
                if ((value & MIP_STIP) == 0) SbiTimerArmed = false;
                _forceIrqCheck = true;
                return true;
            case >= 0x3A0 and <= 0x3AF:
                if ((csr & 1) == 0) _pmpCfg[csr - 0x3A0] = value;
                return (csr & 1) == 0;
            case >= 0x3B0 and <= 0x3EF:
                // pmpaddr holds 54 bits.
                _pmpAddr[csr - 0x3B0] = value & ((1UL << 54) - 1);
                return true;
            case >= 0x7A0 and <= 0x7AF:
                return true;
        }
        if (TheadQuirks && IsCustomCsr(csr))
        {
            _customCsr[csr] = value;
            // Writing this vendor CSR also flushes the TLB.
            if (csr == 0x9C3) FlushTlb();
            return true;
        }
        return false;
    }

    void WriteMstatus(ulong value)
    {
        ulong next = value & MstatusWritable;
        // MPP = 2 (hypervisor) is reserved: keep the previous value.
        if (((next >> 11) & 3) == 2) next = (next & ~MstatusMppMask) | (Mstatus & MstatusMppMask);
        // TLB entries bake SUM and MXR into Perm, so any change to MPRV, SUM or MXR discards them
        // all.
        if (((Mstatus ^ next) & (MstatusMprv | MstatusSum | MstatusMxr)) != 0) FlushTlb();
        Mstatus = next | Uxl64 | Sxl64;
        _forceIrqCheck = true;
    }

    /// <summary>
    /// FS Off (0) makes every F/D instruction and every fcsr access illegal.
    /// </summary>
    bool FpEnabled => (Mstatus & MstatusFs) != 0;

    /// <summary>
    /// Sets FS to Dirty (3).
    /// </summary>
    void MarkFpDirty() => Mstatus |= MstatusFs;

    // encoders for the boot ROM and tests

    static uint IType(uint op, int rd, int f3, int rs1, int imm)
        => op | (uint)(rd << 7) | (uint)(f3 << 12) | (uint)(rs1 << 15) | (uint)(imm & 0xFFF) << 20;
    static uint RType(uint op, int rd, int f3, int rs1, int rs2, int f7)
        => op | (uint)(rd << 7) | (uint)(f3 << 12) | (uint)(rs1 << 15) | (uint)(rs2 << 20) | (uint)(f7 << 25);
    /// <summary>
    /// S-type splits imm into bits 11..7 (imm[4:0]) and 31..25 (imm[11:5]), the inverse of the
    /// decoding in Execute.
    /// </summary>
    static uint SType(uint op, int f3, int rs1, int rs2, int imm)
        => op | (uint)(imm & 31) << 7 | (uint)(f3 << 12) | (uint)(rs1 << 15) | (uint)(rs2 << 20) | (uint)((imm >> 5) & 127) << 25;
    /// <summary>
    /// B-type scatters imm[12|10:5] into bits 31..25 and imm[4:1|11] into bits 11..7; imm bit 0 is
    /// dropped, so offsets must be even.
    /// </summary>
    static uint BType(int f3, int rs1, int rs2, int imm)
        => (uint)(0x63 | ((imm >> 11) & 1) << 7 | ((imm >> 1) & 15) << 8 | f3 << 12 | rs1 << 15 | rs2 << 20
                  | ((imm >> 5) & 63) << 25 | ((imm >> 12) & 1) << 31);
    /// <summary>
    /// J-type packs imm[20|10:1|11|19:12] from bit 31 down to bit 12.
    /// </summary>
    static uint JType(int rd, int imm)
        => (uint)(0x6F | rd << 7 | ((imm >> 12) & 0xFF) << 12 | ((imm >> 11) & 1) << 20
                  | ((imm >> 1) & 0x3FF) << 21 | ((imm >> 20) & 1) << 31);
    /// <summary>
    /// imm20 fills bits 31..12; a negative value keeps its low 20 bits after the shift.
    /// </summary>
    static uint UType(uint op, int rd, int imm20) => op | (uint)(rd << 7) | (uint)(imm20 << 12);

    // compressed

    static int SignExt(int value, int bits) => (value << (32 - bits)) >> (32 - bits);

    // 0 = not decoded yet, 1 = confirmed an illegal encoding, anything else = the
    // expanded instruction word itself. 65536 entries cover every possible 16-bit compressed
    // encoding: the expansion is a pure function of those 16 bits.
    static readonly uint[] ExpandCache = new uint[1 << 16];

    /// <summary>
    /// Looks up or fills the shared table, where 0 means not yet decoded and 1 means illegal. A
    /// valid 32-bit encoding ends in binary 11, so a real expansion is never 0 or 1. Returns 0 for
    /// an illegal encoding.
    /// </summary>
    static uint ExpandCompressed(ushort c)
    {
        uint cached = ExpandCache[c];
        switch (cached)
        {
            case 1: return 0;
            case 0:
                uint decoded = ExpandCompressedSlow(c);
                ExpandCache[c] = decoded == 0 ? 1u : decoded;
                return decoded;
            default: return cached;
        }
    }

    /// <summary>
    /// Maps a 16-bit compressed encoding to the equivalent 32-bit instruction, or to 0 when the
    /// encoding is reserved or not recognized. It dispatches on the quadrant (bits 1..0) and funct3
    /// (bits 15..13).
    /// </summary>
    static uint ExpandCompressedSlow(ushort c)
    {
        int op = c & 3, funct3 = (c >> 13) & 7;
        // The three-bit register fields name x8..x15: r3 from bits 4..2 and r4 from bits 9..7.
        int r3 = 8 + ((c >> 2) & 7);   // 000-111
        int r4 = 8 + ((c >> 7) & 7);
        int rd = (c >> 7) & 31, rs2 = (c >> 2) & 31;
        switch (op)
        {
            case 0:
                switch (funct3)
                {
                    case 0:  // C.ADDI4SPN
                        {
                            // C.ADDI4SPN's zero-extended offset takes imm[5:4] from bits 12..11,
                            // imm[9:6] from bits 10..7, imm[2] from bit 6 and imm[3] from bit 5; a
                            // zero offset is reserved.
                            int imm = ((c >> 7) & 0x30) | ((c >> 1) & 0x3C0) | ((c >> 4) & 4) | ((c >> 2) & 8);
                            return imm == 0 ? 0u : IType(Rv64Isa.OpOpImm, r3, 0, 2, imm);
                        }
                    // C.FLD, C.LW and C.LD load into r3 from base r4 with scaled unsigned offsets.
                    // For C.LW below, offset[5:3] comes from bits 12..10, offset[2] from bit 6 and
                    // offset[6] from bit 5.
                    case 1: return IType(Rv64Isa.OpLoadFp, r3, 3, r4, ((c >> 7) & 0x38) | ((c << 1) & 0xC0));
                    case 2: return IType(Rv64Isa.OpLoad, r3, 2, r4, ((c >> 7) & 0x38) | ((c >> 4) & 4) | ((c << 1) & 0x40));
                    case 3: return IType(Rv64Isa.OpLoad, r3, 3, r4, ((c >> 7) & 0x38) | ((c << 1) & 0xC0));
                    // C.FSD, C.SW and C.SD store r3 relative to r4 with the same offsets as the
                    // loads; funct3 4 is reserved.
                    case 5: return SType(Rv64Isa.OpStoreFp, 3, r4, r3, ((c >> 7) & 0x38) | ((c << 1) & 0xC0));
                    case 6: return SType(Rv64Isa.OpStore, 2, r4, r3, ((c >> 7) & 0x38) | ((c >> 4) & 4) | ((c << 1) & 0x40));
                    case 7: return SType(Rv64Isa.OpStore, 3, r4, r3, ((c >> 7) & 0x38) | ((c << 1) & 0xC0));
                    default: return 0;
                }
            case 1:
                {
                    // CI immediate: bit 12 is the sign and bits 6..2 the rest, so bit 12 set with
                    // bits 6..2 = 11111 gives -1.
                    int imm6 = SignExt(((c >> 7) & 0x20) | ((c >> 2) & 0x1F), 6);
                    switch (funct3)
                    {
                        case 0: return IType(Rv64Isa.OpOpImm, rd, 0, rd, imm6);  // C.ADDI (C.NOP when rd=0)
                        // C.ADDIW with rd = x0 is reserved.
                        case 1: return rd == 0 ? 0u : IType(Rv64Isa.OpOpImm32, rd, 0, rd, imm6);  // C.ADDIW
                        case 2: return IType(Rv64Isa.OpOpImm, rd, 0, 0, imm6);  // C.LI
                        case 3:
                            if (rd == 2)  // C.ADDI16SP
                            {
                                // C.ADDI16SP takes nzimm[9] from bit 12, [4] from bit 6, [6] from
                                // bit 5, [8:7] from bits 4..3 and [5] from bit 2, so it moves sp
                                // in multiples of 16; zero is reserved.
                                int nzimm = SignExt(((c >> 3) & 0x200) | ((c >> 2) & 0x10) | ((c << 1) & 0x40)
                                                    | ((c << 4) & 0x180) | ((c << 3) & 0x20), 10);
                                return nzimm == 0 ? 0u : IType(Rv64Isa.OpOpImm, 2, 0, 2, nzimm);
                            }
                            else
                            {
                                // C.LUI places bits 12 and 6..2 at 17 and 16..12, sign-extends
                                // from 18 bits and shifts back to a 20-bit LUI immediate. rd = x0
                                // or a zero immediate is reserved, and rd = x2 was taken above as
                                // C.ADDI16SP.
                                int high = SignExt(((c << 5) & 0x20000) | ((c << 10) & 0x1F000), 18) >> 12;
                                return rd == 0 || high == 0 ? 0u : UType(Rv64Isa.OpLui, rd, high);  // C.LUI
                            }
                        case 4:
                            {
                                int sub = (c >> 10) & 3;
                                // Six-bit shift amount with bit 12 as bit 5. C.SRAI adds 0x400,
                                // which sets bit 30 of the expanded word.
                                int shamt = ((c >> 7) & 0x20) | ((c >> 2) & 0x1F);
                                switch (sub)
                                {
                                    case 0: return IType(Rv64Isa.OpOpImm, r4, 5, r4, shamt);  // C.SRLI
                                    case 1: return IType(Rv64Isa.OpOpImm, r4, 5, r4, shamt | 0x400);  // C.SRAI
                                    case 2: return IType(Rv64Isa.OpOpImm, r4, 7, r4, imm6);  // C.ANDI
                                    default:
                                        // Bit 12 and bits 6..5 choose among SUB, XOR, OR, AND,
                                        // SUBW and ADDW; the remaining two codes are reserved.
                                        switch (((c >> 10) & 4) | ((c >> 5) & 3))
                                        {
                                            case 0: return RType(Rv64Isa.OpOp, r4, 0, r4, r3, 0x20);  // C.SUB
                                            case 1: return RType(Rv64Isa.OpOp, r4, 4, r4, r3, 0);  // C.XOR
                                            case 2: return RType(Rv64Isa.OpOp, r4, 6, r4, r3, 0);  // C.OR
                                            case 3: return RType(Rv64Isa.OpOp, r4, 7, r4, r3, 0);  // C.AND
                                            case 4: return RType(Rv64Isa.OpOp32, r4, 0, r4, r3, 0x20);  // C.SUBW
                                            case 5: return RType(Rv64Isa.OpOp32, r4, 0, r4, r3, 0);  // C.ADDW
                                            default: return 0;
                                        }
                                }
                            }
                        case 5:  // C.J
                            {
                                // C.J gathers offset[11|4|9:8|10|6|7|3:1|5] from bits 12..2 and
                                // sign-extends it from 12 bits; it expands to JAL with rd = x0.
                                int off = SignExt(((c >> 1) & 0x800) | ((c >> 7) & 0x10) | ((c >> 1) & 0x300)
                                                  | ((c << 2) & 0x400) | ((c >> 1) & 0x40) | ((c << 1) & 0x80)
                                                  | ((c >> 2) & 0xE) | ((c << 3) & 0x20), 12);
                                return JType(0, off);
                            }
                        case 6:
                        case 7:  // C.BEQZ / C.BNEZ
                            {
                                // Branch offset[8|4:3] comes from bits 12..10 and [7:6|2:1|5] from
                                // bits 6..2, sign-extended from 9 bits; r4 is compared with x0.
                                int off = SignExt(((c >> 4) & 0x100) | ((c >> 7) & 0x18)
                                                  | ((c << 1) & 0xC0) | ((c >> 2) & 6) | ((c << 3) & 0x20), 9);
                                return BType(funct3 == 6 ? Rv64Isa.F3Beq : Rv64Isa.F3Bne, r4, 0, off);
                            }
                    }
                    return 0;
                }
            default:  // op == 2
                switch (funct3)
                {
                    case 0: return IType(Rv64Isa.OpOpImm, rd, 1, rd, ((c >> 7) & 0x20) | ((c >> 2) & 0x1F));  // C.SLLI
                    // Stack-pointer loads use x2 as base with offsets scaled by the access size;
                    // C.LWSP and C.LDSP with rd = x0 are reserved.
                    case 1: return IType(Rv64Isa.OpLoadFp, rd, 3, 2, ((c >> 7) & 0x20) | ((c >> 2) & 0x18) | ((c << 4) & 0x1C0));
                    case 2:
                        return rd == 0 ? 0u : IType(Rv64Isa.OpLoad, rd, 2, 2, ((c >> 7) & 0x20) | ((c >> 2) & 0x1C) | ((c << 4) & 0xC0));
                    case 3:
                        return rd == 0 ? 0u : IType(Rv64Isa.OpLoad, rd, 3, 2, ((c >> 7) & 0x20) | ((c >> 2) & 0x18) | ((c << 4) & 0x1C0));
                    case 4:
                        if ((c & 0x1000) == 0)
                        {
                            // Bit 12 clear: C.JR (jump through rd) when rs2 is 0, else C.MV (x0 +
                            // rs2); rd = x0 with rs2 = 0 is reserved.
                            if (rs2 == 0) return rd == 0 ? 0u : IType(Rv64Isa.OpJalr, 0, 0, rd, 0);  // C.JR
                            return RType(Rv64Isa.OpOp, rd, 0, 0, rs2, 0);  // C.MV
                        }
                        else
                        {
                            // Bit 12 set: C.EBREAK when both fields are zero, C.JALR (link in x1)
                            // when only rs2 is zero, else C.ADD.
                            if (rs2 == 0) return rd == 0 ? Rv64Isa.Ebreak : IType(Rv64Isa.OpJalr, 1, 0, rd, 0);  // C.JALR / C.EBREAK
                            return RType(Rv64Isa.OpOp, rd, 0, rd, rs2, 0);  // C.ADD
                        }
                    // C.FSDSP, C.SWSP and C.SDSP store rs2 relative to x2 with offsets from bits
                    // 12..7, scaled by the access size.
                    case 5: return SType(Rv64Isa.OpStoreFp, 3, 2, rs2, ((c >> 7) & 0x38) | ((c >> 1) & 0x1C0));
                    case 6: return SType(Rv64Isa.OpStore, 2, 2, rs2, ((c >> 7) & 0x3C) | ((c >> 1) & 0xC0));
                    case 7: return SType(Rv64Isa.OpStore, 3, 2, rs2, ((c >> 7) & 0x38) | ((c >> 1) & 0x1C0));
                    default: return 0;
                }
        }
    }
}
