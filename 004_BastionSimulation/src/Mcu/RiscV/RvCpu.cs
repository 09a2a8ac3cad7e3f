/*
 * Runs an RV32IMAC machine-mode core: each Run call fetches, decodes and executes instructions
 * against an RvBus until a cycle budget is used up or the core halts, stalls or sleeps. Before
 * each instruction it may take an interrupt chosen by PendingInterrupt. Faults go through Trap and
 * EnterHandler, which share the CSR fields with the CSR-access instructions and MRET. Call Reset
 * before the first Run. The host may read or change registers, CSRs, interrupt lines and hooks
 * between calls.
 */
using System.Runtime.CompilerServices;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// An RV32IMAC_Zicsr core in M-mode. Every field is live state you can read or
/// write from the host.
/// </summary>
public sealed class RvCpu {
    /// <summary>
    /// Address of the next instruction to run. A halted or stalled instruction leaves it pointing
    /// at itself, so the next Run retries that instruction.
    /// </summary>
    public uint Pc;
    /// <summary>
    /// Integer register file. An instruction may write X[0], but the loop sets it back to zero
    /// before that instruction retires.
    /// </summary>
    public readonly uint[] X = new uint[32];
    public readonly RvBus Bus;
    public bool Halted { get; set; }
    public bool Sleeping { get; private set; }

    /// <summary>Human-readable name of the last synchronous trap taken (cause +
    /// epc + tval), for bring-up diagnostics. Null if none yet.</summary>
    public string LastTrapDescription { get; private set; }

    // Machine-mode CSR file.
    public uint Mstatus, Mie, Mtvec, Mscratch, Mepc, Mcause, Mtval;
    public ulong Cycles;
    public ulong InstructionsRetired;
    public uint HartId; // mhartid
    /// <summary>
    /// Uses the same bit layout as mie: 3 software, 7 timer, 11 external, 16 to 31 custom. Software
    /// reads it as mip, and Run only looks for interrupts while it is non-zero.
    /// </summary>
    public uint HartIrqLines; // external-interrupt lines this hart sees
    /// <summary>
    /// Read afresh for each time or timeh access. When null, both read as 0.
    /// </summary>
    public System.Func<ulong> TimeSource; // source of `time` / `timeh`
    /// <summary>
    /// When false, every A-extension opcode traps as an illegal instruction.
    /// </summary>
    public bool EnableAtomics = true;
    /// <summary>
    /// When set, ECALL stops Run with the Halted verdict instead of trapping. EBREAK uses the flag
    /// below in the same way.
    /// </summary>
    public bool HaltOnEcall = false;
    public bool HaltOnEbreak = false;

    /// <summary>
    /// Optional interrupt-selection hook: returns the cause of the next pending
    /// interrupt to take, or -1. Vendor interrupt controllers install this; when
    /// null, standard hart-line interrupts are used.
    /// </summary>
    public System.Func<int> InterruptSelector;

    public const uint MstatusMie = 1u << 3, MstatusMpie = 1u << 7, MstatusMpp = 3u << 11;
    public const uint IrqSoftware = 1u << 3, IrqTimer = 1u << 7, IrqExternal = 1u << 11;

    // LR/SC reservation, invalidated by any store that may touch its address.
    private bool _reservationValid;
    /// <summary>
    /// Byte address saved by LR.W. SC.W succeeds only at this exact address, while stores and AMOs
    /// clear the reservation if they touch any byte of the same word.
    /// </summary>
    private uint _reservationAddress;

    // misa advertises RV32 with I M A C.
    public uint MisaValue = (1u << 30) | (1u << 12) | (1u << 8) | (1u << 2) | (1u << 0);

    public RvCpu(RvBus bus) => Bus = bus;

    /// <summary>
    /// Clears the registers, CSRs, counters, interrupt lines, sleep and halt state and the LR
    /// reservation. HartId, TimeSource, the halt and atomics flags and InterruptSelector are not
    /// changed.
    /// </summary>
    public void Reset(uint pc) {
        System.Array.Clear(X, 0, X.Length);
        Pc = pc;
        // mstatus.MPP resets to machine mode.
        Mstatus = MstatusMpp;
        Mie = Mtvec = Mscratch = Mepc = Mcause = Mtval = 0;
        Cycles = InstructionsRetired = 0;
        HartIrqLines = 0;
        Sleeping = false;
        Halted = false;
        _reservationValid = false;
        LastTrapDescription = null;
    }

    /// <summary>Synchronous exception: vector through mtvec, trap-value in tval.</summary>
    private void Trap(uint cause, uint tval) {
        // Cause codes 0 to 11 are named from CauseNames. Any other code becomes, for example,
        // "exception 13".
        string name = cause < CauseNames.Length ? CauseNames[cause] : $"exception {cause}";
        // The trap value is appended only for causes 0 to 2 and 4 to 7, the fetch, illegal, load
        // and store faults where tval holds an address or an instruction.
        LastTrapDescription = name + $" at 0x{Pc:X8}"
            + (cause <= 2 || (cause >= 4 && cause <= 7) ? $" (value 0x{tval:X8})" : "");
        Mepc = Pc; Mcause = cause; Mtval = tval;
        // Synchronous traps always enter at the mtvec base, even in vectored mode, because the low
        // two mode bits are masked off.
        EnterHandler(Mtvec & ~3u);
    }

    private void EnterHandler(uint target) {
        // MPIE <- MIE, MIE <- 0, MPP <- M.
        uint mie = (Mstatus & MstatusMie) != 0 ? MstatusMpie : 0u;
        // Saves the old MIE in MPIE, so the handler runs with interrupts off until MRET restores
        // them.
        Mstatus = (Mstatus & ~(MstatusMie | MstatusMpie | MstatusMpp)) | mie | MstatusMpp;
        Pc = target;
        // Trap entry breaks any LR/SC pair: an SC.W after the handler returns fails.
        _reservationValid = false;
    }

    /// <summary>Most urgent pending interrupt: external > software > timer > custom,
    /// custom lines highest-index first.</summary>
    private int PendingInterrupt() {
        // An installed selector fully replaces the priority logic below, and its result is used as
        // the cause as it stands.
        if (InterruptSelector is not null) return InterruptSelector(); // vendor controller
        uint pending = HartIrqLines & Mie;
        if (pending == 0) return -1;
        if ((pending & IrqExternal) != 0) return 11;
        if ((pending & IrqSoftware) != 0) return 3;
        if ((pending & IrqTimer) != 0) return 7;
        for (int line = 31; line >= 16; line--)
            if ((pending >> line & 1) != 0) return line;
        return -1;
    }

    /// <summary>True when an enabled interrupt is pending. Any enabled pending
    /// interrupt wakes from WFI regardless of the global MIE gate.
    /// The vendor InterruptSelector decides wake-up itself: gated REQ lines must
    /// not qualify simply because they are raw-pending.</summary>
    public bool WakeUpPending => InterruptSelector is not null
        ? InterruptSelector() >= 0
        : (HartIrqLines & Mie) != 0;

    /// <summary>
    /// Returns false without side effects when the global MIE bit is clear or nothing is selected.
    /// Otherwise it records the cause with bit 31 set and enters the handler.
    /// </summary>
    private bool TakeInterrupt() {
        if ((Mstatus & MstatusMie) == 0) return false;
        int cause = PendingInterrupt();
        if (cause < 0) return false;
        Mepc = Pc;
        Mcause = 0x8000_0000u | (uint)cause;
        Mtval = 0;
        LastTrapDescription = $"interrupt {cause} at 0x{Pc:X8}";
        uint target = Mtvec & ~3u;
        // Vectored mode (mtvec mode 1) enters at base + 4 * cause.
        EnterHandler((Mtvec & 3u) == 1 ? target + (uint)(4 * cause) : target);
        return true;
    }

    /// <summary>
    /// Returns false for any CSR not listed, which the CSR instruction turns into an
    /// illegal-instruction trap.
    /// </summary>
    private bool CsrRead(uint csr, out uint value) {
        switch (csr) {
            case 0x300: value = Mstatus; return true;
            case 0x301: value = MisaValue; return true;
            case 0x304: value = Mie; return true;
            case 0x305: value = Mtvec; return true;
            case 0x306: value = 0; return true; // mcounteren: no U-mode here
            case 0x340: value = Mscratch; return true;
            case 0x341: value = Mepc; return true;
            case 0x342: value = Mcause; return true;
            case 0x343: value = Mtval; return true;
            case 0x344: value = HartIrqLines; return true; // mip (external lines)
            // The machine counters (0xB00 and up) and the user read-only copies (0xC00 and up)
            // return the same 64-bit counter, split into low and high words.
            case 0xB00: case 0xC00: value = (uint)Cycles; return true;
            case 0xB80: case 0xC80: value = (uint)(Cycles >> 32); return true;
            case 0xB02: case 0xC02: value = (uint)InstructionsRetired; return true;
            case 0xB82: case 0xC82: value = (uint)(InstructionsRetired >> 32); return true;
            case 0xC01: value = (uint)(TimeSource?.Invoke() ?? 0); return true;
            // Each half calls TimeSource separately, so the low and high words may come from
            // different samples.
            case 0xC81: value = (uint)((TimeSource?.Invoke() ?? 0) >>> 32); return true;
            // PMP and PMA registers are absent: they read as unimplemented CSRs,
            // so a PMP probe must see a trap, not an idealised register file.
            case 0xF11: case 0xF12: case 0xF13: value = 0; return true;
            case 0xF14: value = HartId; return true;
            case 0x320: case 0x323: case 0x324: value = 0; return true; // mcountinhibit, mhpmevent3/4
            default: value = 0; return false;
        }
    }

    /// <summary>
    /// Returns false for CSRs with no writable meaning here, which makes the write trap as illegal.
    /// </summary>
    private bool CsrWrite(uint csr, uint v) {
        switch (csr) {
            // MPP hard-wired to M: there is no U-mode.
            case 0x300: Mstatus = v & (MstatusMie | MstatusMpie) | MstatusMpp; return true;
            case 0x301: return true; // misa is read-only
            // Keeps the three standard enable bits plus custom bits 16 to 31, the same lines
            // PendingInterrupt checks.
            case 0x304: Mie = v & (IrqSoftware | IrqTimer | IrqExternal | 0xFFFF0000u); return true;
            // Clearing bit 1 leaves mode 0 or 1. For example, writing mode 3 stores mode 1.
            case 0x305: Mtvec = v & ~2u; return true; // modes 0/1, bit 1 reserved
            case 0x306: case 0x320: case 0x323: case 0x324: return true;
            case 0x340: Mscratch = v; return true;
            case 0x341: Mepc = v & ~1u; return true;
            case 0x342: Mcause = v; return true;
            case 0x343: Mtval = v; return true;
            case 0x344: return true; // mip: external lines are read-only here
            // Writes one half of the 64-bit counter and keeps the other. Software can lower Cycles
            // this way, and the used count at the end of Run allows for that.
            case 0xB00: Cycles = (Cycles & 0xFFFFFFFF00000000ul) | v; return true;
            case 0xB80: Cycles = (Cycles & 0xFFFFFFFFul) | ((ulong)v << 32); return true;
            case 0xB02: InstructionsRetired = (InstructionsRetired & 0xFFFFFFFF00000000ul) | v; return true;
            case 0xB82: InstructionsRetired = (InstructionsRetired & 0xFFFFFFFFul) | ((ulong)v << 32); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Runs until Cycles reaches start plus maxCycles. A costly instruction near the end can
    /// overshoot: a divide with 1 cycle left still charges 33, and used reports 33. The verdict
    /// says why the loop stopped.
    /// </summary>
    public RvStop Run(long maxCycles, out long used) {
        ulong start = Cycles, stop = start + (ulong)maxCycles;
        // Local aliases of the same register array and bus for the hot loop, so writes through X
        // change this.X.
        uint[] X = this.X;
        RvBus bus = Bus;
        RvStop verdict = RvStop.Budget;

        while (Cycles < stop) {
            if (Halted) { verdict = RvStop.Halted; break; }
            if (Sleeping) {
                // A sleeping core stops at once and charges no cycles while nothing can wake it.
                // WakeUpPending ignores the global MIE gate.
                if (!WakeUpPending) { verdict = RvStop.Sleeping; break; }
                Sleeping = false;
            }
            // Interrupt entry is charged 4 cycles and retires no instruction.
            if (HartIrqLines != 0 && TakeInterrupt()) { Cycles += 4; continue; }

            uint pc = Pc;
            if (!bus.TryFetch16(pc, out ushort first)) {
                Trap(RvCause.InstructionAccessFault, pc);
                Cycles += 3; continue;
            }
            uint raw;
            uint size;
            // A halfword whose low two bits are not both 1 is a compressed instruction. It is
            // expanded to its 32-bit form, and 0 marks an illegal encoding.
            if ((first & 3) != 3) {
                raw = RvEncode.ExpandCompressed(first);
                // This trap reports the 16-bit halfword as tval and is charged 2 cycles, not the 3
                // of the shared fault path.
                if (raw == 0) { Trap(RvCause.IllegalInstruction, first); Cycles += 2; continue; }
                size = 2;
            } else {
                if (!bus.TryFetch16(pc + 2, out ushort hi)) {
                    // A 32-bit instruction can straddle a fault boundary, so the faulting address
                    // reported is the second halfword's, pc + 2.
                    Trap(RvCause.InstructionAccessFault, pc + 2);
                    Cycles += 3; continue;
                }
                raw = (uint)first | ((uint)hi << 16);
                size = 4;
            }
            uint next = pc + size;

            // These fields are decoded for every format. Each case uses only the ones its format
            // defines.
            uint rd = (raw >> 7) & 31, rs1 = (raw >> 15) & 31, rs2 = (raw >> 20) & 31;
            uint f3 = (raw >> 12) & 7;
            int cost = 1;

            switch (raw & 0x7F) {
                case 0b0110111: X[rd] = (uint)RvEncode.ImmU(raw); break;                 // LUI
                case 0b0010111: X[rd] = pc + (uint)RvEncode.ImmU(raw); break;            // AUIPC
                case 0b1101111:                                                          // JAL
                    // Cost 3 is charged for JAL, JALR and taken branches.
                    X[rd] = next; next = pc + (uint)RvEncode.ImmJ(raw); cost = 3; break;
                case 0b1100111:                                                          // JALR
                    if (f3 != 0) goto illegal;
                    // The sum is computed as a signed add, then bit 0 is cleared as JALR requires.
                    uint target = (uint)((int)X[rs1] + RvEncode.ImmI(raw)) & ~1u;
                    X[rd] = next; next = target; cost = 3; break;
                case 0b1100011: {                                                        // Bxx
                    uint a = X[rs1], b = X[rs2];
                    bool take = f3 switch {
                        0 => a == b, 1 => a != b,
                        4 => (int)a < (int)b, 5 => (int)a >= (int)b,
                        6 => a < b, 7 => a >= b,
                        _ => false,
                    };
                    // funct3 values 2 and 3 make take false, and only then is the branch rejected
                    // as illegal.
                    if (!take && f3 is 2 or 3) goto illegal;
                    if (take) { next = pc + (uint)RvEncode.ImmB(raw); cost = 3; }
                    break;
                }
                case 0b0000011: {                                                        // loads
                    uint address = X[rs1] + (uint)RvEncode.ImmI(raw);
                    // Loads with funct3 4 and 5 are LBU and LHU. They keep data zero-extended
                    // because only 0 and 1 sign-extend below.
                    int width = f3 switch { 0 or 4 => 1, 1 or 5 => 2, 2 => 4, _ => 0 };
                    if (width == 0) goto illegal;
                    // The width is a power of two, so address & (width - 1) tests alignment. A
                    // halfword at 0x1001 traps, while one at 0x1002 does not.
                    if ((address & (width - 1)) != 0) { Trap(RvCause.LoadAddressMisaligned, address); goto fault; }
                    if (!bus.TryRead(address, width, out uint data)) { Trap(RvCause.LoadAccessFault, address); goto fault; }
                    // When the bus raises StallRequested during the read, the flag is cleared and
                    // the load is dropped without writing rd. The halt path then leaves Pc on the
                    // load, so the next Run repeats it.
                    if (bus.StallRequested) { bus.StallRequested = false; verdict = RvStop.Stalled; goto halt; }
                    X[rd] = f3 switch { 0 => (uint)(sbyte)data, 1 => (uint)(short)data, _ => data };
                    cost = 2;
                    break;
                }
                case 0b0100011: {                                                        // stores
                    uint address = X[rs1] + (uint)RvEncode.ImmS(raw);
                    int width = f3 switch { 0 => 1, 1 => 2, 2 => 4, _ => 0 };
                    if (width == 0) goto illegal;
                    if ((address & (width - 1)) != 0) { Trap(RvCause.StoreAddressMisaligned, address); goto fault; }
                    if (!bus.TryWrite(address, width, X[rs2])) { Trap(RvCause.StoreAccessFault, address); goto fault; }
                    // Compares word indexes. With a reservation at 0x1000, a byte store to 0x1003
                    // clears it.
                    if (_reservationValid && (address >> 2) == (_reservationAddress >> 2)) _reservationValid = false;
                    break;
                }
                case 0b0010011: {                                                        // OP-IMM
                    uint a = X[rs1];
                    int imm = RvEncode.ImmI(raw);
                    // Shifts are allowed only with funct7 0 (SLLI, SRLI) or 0x20 for right shifts
                    // (SRAI). Any other upper bits make the instruction illegal.
                    bool known = f3 is 0 or 2 or 3 or 4 or 6 or 7 || (f3 == 1 && raw >> 25 == 0)
                        || (f3 == 5 && raw >> 25 is 0 or 0x20);
                    if (!known) goto illegal;
                    X[rd] = f3 switch {
                        0 => a + (uint)imm,
                        2 => (int)a < imm ? 1u : 0u,
                        3 => a < (uint)imm ? 1u : 0u,
                        4 => a ^ (uint)imm,
                        6 => a | (uint)imm,
                        7 => a & (uint)imm,
                        1 when raw >> 25 == 0 => a << (int)rs2,
                        5 when raw >> 25 == 0 => a >> (int)rs2,
                        5 when raw >> 25 == 0x20 => (uint)((int)a >> (int)rs2),
                        _ => 0xFFFFFFFFu,
                    };
                    break;
                }
                case 0b0001111:                                                          // MISC-MEM
                    break; // FENCE and FENCE.I are no-ops here
                case 0b0110011: {                                                        // OP
                    uint a = X[rs1], b = X[rs2];
                    if (raw >> 25 == 1) {                                                // M
                        X[rd] = f3 switch {
                            0 => a * b,
                            1 => (uint)((long)(int)a * (int)b >> 32),
                            2 => (uint)((long)(int)a * b >> 32),
                            3 => (uint)((ulong)a * b >> 32),
                            4 => b == 0 ? 0xFFFFFFFFu : a == 0x80000000u && b == 0xFFFFFFFFu ? a : (uint)((int)a / (int)b),
                            5 => b == 0 ? 0xFFFFFFFFu : a / b,
                            6 => b == 0 ? a : a == 0x80000000u && b == 0xFFFFFFFFu ? 0u : (uint)((int)a % (int)b),
                            _ => b == 0 ? a : a % b,
                        };
                        cost = f3 < 4 ? 4 : 33; // multiplies take 4 cycles, divides 33
                    } else {
                        // Among OP instructions, only SUB and SRA may set funct7 to 0x20.
                        if (raw >> 25 != 0 && !(raw >> 25 == 0x20 && (f3 == 0 || f3 == 5))) goto illegal;
                        X[rd] = f3 switch {
                            0 => raw >> 25 == 0 ? a + b : a - b,
                            1 => a << (int)(b & 31),
                            2 => (int)a < (int)b ? 1u : 0u,
                            3 => a < b ? 1u : 0u,
                            4 => a ^ b,
                            5 => raw >> 25 == 0 ? a >> (int)(b & 31) : (uint)((int)a >> (int)(b & 31)),
                            6 => a | b,
                            _ => a & b,
                        };
                    }
                    break;
                }
                case 0b0101111: {                                                        // A
                    // Only word-sized atomics (funct3 2) are decoded. The aq and rl bits 25 and 26
                    // are ignored, because op holds only bits 27 to 31.
                    if (f3 != 2 || !EnableAtomics) goto illegal;
                    uint op = raw >> 27;
                    uint address = X[rs1];
                    if ((address & 3) != 0) {
                        // A misaligned LR.W reports a load cause. SC.W and the AMOs report a store
                        // cause.
                        Trap(op == 2 ? RvCause.LoadAddressMisaligned : RvCause.StoreAddressMisaligned, address);
                        goto fault;
                    }
                    if (op == 2) {                                                       // LR.W
                        if (rs2 != 0) goto illegal;
                        if (!bus.TryRead(address, 4, out uint loaded)) { Trap(RvCause.LoadAccessFault, address); goto fault; }
                        X[rd] = loaded; _reservationValid = true; _reservationAddress = address; cost = 2;
                    } else if (op == 3) {                                                // SC.W
                        if (_reservationValid && _reservationAddress == address) {
                            if (!bus.TryWrite(address, 4, X[rs2])) { Trap(RvCause.StoreAccessFault, address); goto fault; }
                            X[rd] = 0;
                        } else X[rd] = 1;
                        _reservationValid = false; cost = 3;
                    } else {                                                             // AMO*
                        if (!bus.TryRead(address, 4, out uint old)) { Trap(RvCause.StoreAccessFault, address); goto fault; }
                        uint operand = X[rs2];
                        // The result is computed before the opcode is checked. An unknown op
                        // reaches illegal at the next line before anything is written.
                        uint result = op switch {
                            1 => operand, 0 => old + operand, 4 => old ^ operand,
                            12 => old & operand, 8 => old | operand,
                            16 => (int)old < (int)operand ? old : operand,
                            20 => (int)old > (int)operand ? old : operand,
                            24 => old < operand ? old : operand,
                            28 => old > operand ? old : operand,
                            _ => 0xFFFFFFFFu,
                        };
                        if (op is not (0 or 1 or 4 or 8 or 12 or 16 or 20 or 24 or 28)) goto illegal;
                        if (!bus.TryWrite(address, 4, result)) { Trap(RvCause.StoreAccessFault, address); goto fault; }
                        if (_reservationValid && (address >> 2) == (_reservationAddress >> 2)) _reservationValid = false;
                        // rd gets the value read before the update, as AMOs require.
                        X[rd] = old; cost = 4;
                    }
                    break;
                }
                case 0b1110011: {                                                        // SYSTEM
                    if (f3 == 0) {
                        if (raw == 0x00000073) { // ECALL
                            // Halt leaves Pc on the ECALL, and Halted stays set until the host
                            // clears it, so later Run calls return at once.
                            if (HaltOnEcall) { Halted = true; verdict = RvStop.Halted; goto halt; }
                            Trap(RvCause.EnvironmentCallFromMMode, 0); goto fault;
                        }
                        if (raw == 0x00100073) { // EBREAK
                            if (HaltOnEbreak) { Halted = true; verdict = RvStop.Halted; goto halt; }
                            Trap(RvCause.Breakpoint, pc); goto fault;
                        }
                        if (raw == 0x30200073) { // MRET
                            uint mie = (Mstatus & MstatusMpie) != 0 ? MstatusMie : 0u;
                            // MIE is restored from MPIE, MPIE is set to 1, and MPP stays M.
                            Mstatus = (Mstatus & ~(MstatusMie | MstatusMpie | MstatusMpp)) | mie | MstatusMpie | MstatusMpp;
                            next = Mepc; cost = 4; _reservationValid = false;
                        } else if (raw == 0x10500073) { // WFI
                            // If a wake-up is already pending, WFI just retires. Otherwise the
                            // next loop pass stops with the Sleeping verdict.
                            if (!WakeUpPending) Sleeping = true;
                        } else goto illegal;
                        break;
                    }
                    {
                        if (f3 == 4) goto illegal;
                        uint csr = raw >> 20;
                        // The immediate forms (funct3 5 to 7) use the rs1 field itself as a 5-bit
                        // zero-extended operand.
                        uint operand = f3 >= 5 ? rs1 : X[rs1];
                        // CSRRS and CSRRC, and their immediate forms, with rs1 = 0 only read.
                        // CSRRW always writes.
                        bool write = (f3 & 3) == 1 || rs1 != 0;
                        uint old = 0;
                        // CSRRW with rd = 0 skips the read, so writing a write-only CSR does not
                        // trap there.
                        if ((f3 & 3) != 1 || rd != 0) {
                            if (!CsrRead(csr, out old)) goto illegal;
                        }
                        if (write) {
                            // CSRs whose top two address bits are both set are read-only. Any
                            // write to them traps before CsrWrite is called.
                            if (csr >> 10 == 3) goto illegal; // read-only CSR range
                            uint result = (f3 & 3) switch { 1 => operand, 2 => old | operand, _ => old & ~operand };
                        if (!CsrWrite(csr, result)) goto illegal;
                    }
                    // When rd is x0, this write is undone at the end of the step.
                    X[rd] = old; cost = 2;
                    break;
                }
                }
                default: goto illegal;

                illegal:
                    Trap(RvCause.IllegalInstruction, size == 2 ? first : raw);
                    goto fault;
            }

            // Clears any write to x0 made during this instruction, keeping x0 at zero.
            X[0] = 0;
            Pc = next;
            Cycles += (ulong)cost;
            InstructionsRetired++;
            continue;

            fault:
                Cycles += 3; // a trap entry stalls the pipe for several cycles
                continue;

            halt:
                Pc = pc;
                break;
        }

        // Clamped to 0 in case a CSR write moved Cycles below its starting value.
        used = Cycles >= start ? (long)(Cycles - start) : 0;
        // A WFI on the last budgeted instruction reports Sleeping rather than Budget.
        if (verdict == RvStop.Budget && Sleeping) verdict = RvStop.Sleeping;
        return verdict;
    }

    /// <summary>
    /// Each cost is at least 1, so a budget of 1 runs one instruction, trap or interrupt entry, or
    /// none if the core is halted or asleep.
    /// </summary>
    public RvStop Step() => Run(1, out _);

    /// <summary>
    /// Indexed by exception cause code 0 to 11.
    /// </summary>
    private static readonly string[] CauseNames = {
        "instruction address misaligned", "instruction access fault",
        "illegal instruction", "breakpoint",
        "load address misaligned", "load access fault",
        "store address misaligned", "store access fault",
        "ecall from U-mode", "ecall from S-mode", "reserved", "ecall from M-mode",
    };
}
