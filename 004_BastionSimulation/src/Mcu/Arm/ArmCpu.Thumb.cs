namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The Thumb decoder: <see cref="Execute16"/> takes the 16-bit encodings, <see cref="Execute32"/> the
/// 32-bit ones (first halfword 0b11101, 0b11110 or 0b11111). Each returns the instruction's cycles,
/// or -1 when it faulted or stopped the core; a branch sets <c>_next</c>. ARMv6-M has only the
/// encodings here; an ARMv7-M core (<see cref="V7M"/>) adds its own where these end in Undefined.
/// </summary>
public sealed partial class ArmCpu
{
    /// <summary>Reads a register as an operand: r15 reads as the instruction's address plus 4.</summary>
    private uint Reg(int n, uint pc) => n == 15 ? pc + 4 : R[n];

    private int Undefined(uint op, uint pc)
    {
        Fault(op > 0xFFFF ? $"undefined instruction 0x{op:X8}" : $"undefined instruction 0x{op:X4}");
        return -1;
    }

    private int Execute16(ushort op, uint pc)
    {
        var r = R;
        int lo = op & 7, mid = op >> 3 & 7;
        switch (op >> 11)
        {
            case 0b00000: // LSLS Rd, Rm, #imm (imm 0 is MOVS Rd, Rm)
            {
                int n = op >> 6 & 31;
                uint v = r[mid];
                if (n != 0) { C = (v >> (32 - n) & 1) != 0; v <<= n; }
                r[lo] = v; SetNz(v);
                return 1;
            }
            case 0b00001: // LSRS Rd, Rm, #imm (imm 0 shifts by 32)
            {
                int n = op >> 6 & 31;
                uint v = r[mid];
                if (n == 0) { C = (int)v < 0; v = 0; } else { C = (v >> (n - 1) & 1) != 0; v >>= n; }
                r[lo] = v; SetNz(v);
                return 1;
            }
            case 0b00010: // ASRS Rd, Rm, #imm (imm 0 shifts by 32)
            {
                int n = op >> 6 & 31;
                uint v = r[mid];
                if (n == 0) n = 32;
                C = (v >> (n - 1) & 1) != 0;
                v = (uint)((int)v >> Math.Min(n, 31));
                r[lo] = v; SetNz(v);
                return 1;
            }
            case 0b00011: // ADDS/SUBS Rd, Rn, Rm or #imm3
            {
                uint b = (op & 0x400) != 0 ? (uint)(op >> 6 & 7) : r[op >> 6 & 7];
                r[lo] = (op & 0x200) != 0 ? Sub(r[mid], b) : AddWithCarry(r[mid], b, false);
                return 1;
            }
            case 0b00100: r[op >> 8 & 7] = (uint)(op & 0xFF); SetNz(r[op >> 8 & 7]); return 1;      // MOVS #imm8
            case 0b00101: Sub(r[op >> 8 & 7], (uint)(op & 0xFF)); return 1;                          // CMP #imm8
            case 0b00110: r[op >> 8 & 7] = AddWithCarry(r[op >> 8 & 7], (uint)(op & 0xFF), false); return 1; // ADDS #imm8
            case 0b00111: r[op >> 8 & 7] = Sub(r[op >> 8 & 7], (uint)(op & 0xFF)); return 1;         // SUBS #imm8
            case 0b01000:
                return (op & 0x400) == 0 ? DataProcessing(op) : HighRegisters(op, pc);
            case 0b01001: // LDR Rt, [PC, #imm8*4]
            {
                if (!Load((pc + 4 & ~3u) + (uint)(op & 0xFF) * 4, 4, out uint v)) return -1;
                r[op >> 8 & 7] = v;
                return Timing.Load;
            }
            case 0b01010: case 0b01011: // load/store with a register offset
            {
                uint address = r[mid] + r[op >> 6 & 7];
                int kind = op >> 9 & 7;
                if (kind <= 2) return Store(address, kind == 0 ? 4 : kind == 1 ? 2 : 1, r[lo]) ? Timing.Store : -1;
                int width = kind switch { 3 or 6 => 1, 4 => 4, _ => 2 };
                if (!Load(address, width, out uint v)) return -1;
                r[lo] = kind switch { 3 => (uint)(sbyte)v, 7 => (uint)(short)v, _ => v };
                return Timing.Load;
            }
            case 0b01100: return Store(r[mid] + (uint)(op >> 6 & 31) * 4, 4, r[lo]) ? Timing.Store : -1; // STR #imm5*4
            case 0b01101: return LoadInto(lo, r[mid] + (uint)(op >> 6 & 31) * 4, 4);                      // LDR #imm5*4
            case 0b01110: return Store(r[mid] + (uint)(op >> 6 & 31), 1, r[lo]) ? Timing.Store : -1;     // STRB #imm5
            case 0b01111: return LoadInto(lo, r[mid] + (uint)(op >> 6 & 31), 1);                          // LDRB #imm5
            case 0b10000: return Store(r[mid] + (uint)(op >> 6 & 31) * 2, 2, r[lo]) ? Timing.Store : -1; // STRH #imm5*2
            case 0b10001: return LoadInto(lo, r[mid] + (uint)(op >> 6 & 31) * 2, 2);                      // LDRH #imm5*2
            case 0b10010: return Store(r[13] + (uint)(op & 0xFF) * 4, 4, r[op >> 8 & 7]) ? Timing.Store : -1; // STR [SP]
            case 0b10011: return LoadInto(op >> 8 & 7, r[13] + (uint)(op & 0xFF) * 4, 4);                     // LDR [SP]
            case 0b10100: r[op >> 8 & 7] = (pc + 4 & ~3u) + (uint)(op & 0xFF) * 4; return 1;                 // ADR
            case 0b10101: r[op >> 8 & 7] = r[13] + (uint)(op & 0xFF) * 4; return 1;                          // ADD Rd, SP, #imm8*4
            case 0b10110: case 0b10111:
                return Miscellaneous(op, pc);
            case 0b11000: case 0b11001:
                return (op & 0x800) != 0 ? LoadMultiple(op >> 8 & 7, (uint)(op & 0xFF)) : StoreMultiple(op >> 8 & 7, (uint)(op & 0xFF));
            case 0b11010: case 0b11011: // B<cond>, UDF, SVC
            {
                int cond = op >> 8 & 15;
                if (cond == 15) return SupervisorCall(pc);
                if (cond == 14) return Undefined(op, pc);
                if (!Condition(cond)) return 1;
                _next = pc + 4 + (uint)((sbyte)(op & 0xFF) * 2);
                return Timing.Branch;
            }
            case 0b11100: // B
                _next = pc + 4 + (uint)((op & 0x7FF) << 21 >> 20);
                return Timing.Branch;
            default:
                return Undefined(op, pc);
        }
    }

    private int LoadInto(int rt, uint address, int width)
    {
        if (!Load(address, width, out uint v)) return -1;
        R[rt] = v;
        return Timing.Load;
    }

    /// <summary>The sixteen two-register operations (010000 op Rm Rdn).</summary>
    private int DataProcessing(ushort op)
    {
        var r = R;
        int d = op & 7;
        uint a = r[d], b = r[op >> 3 & 7];
        switch (op >> 6 & 15)
        {
            case 0: r[d] = a & b; SetNz(r[d]); return 1;                          // ANDS
            case 1: r[d] = a ^ b; SetNz(r[d]); return 1;                          // EORS
            case 2: r[d] = ShiftByRegister(0, a, b); SetNz(r[d]); return 1;       // LSLS
            case 3: r[d] = ShiftByRegister(1, a, b); SetNz(r[d]); return 1;       // LSRS
            case 4: r[d] = ShiftByRegister(2, a, b); SetNz(r[d]); return 1;       // ASRS
            case 5: r[d] = AddWithCarry(a, b, C); return 1;                      // ADCS
            case 6: r[d] = AddWithCarry(a, ~b, C); return 1;                     // SBCS
            case 7: r[d] = ShiftByRegister(3, a, b); SetNz(r[d]); return 1;       // RORS
            case 8: SetNz(a & b); return 1;                                       // TST
            case 9: r[d] = Sub(0, b); return 1;                                   // RSBS #0 (NEGS)
            case 10: Sub(a, b); return 1;                                         // CMP
            case 11: AddWithCarry(a, b, false); return 1;                         // CMN
            case 12: r[d] = a | b; SetNz(r[d]); return 1;                         // ORRS
            case 13: r[d] = a * b; SetNz(r[d]); return Timing.Multiply;          // MULS
            case 14: r[d] = a & ~b; SetNz(r[d]); return 1;                        // BICS
            default: r[d] = ~b; SetNz(r[d]); return 1;                            // MVNS
        }
    }

    /// <summary>ADD, CMP and MOV on any register, BX and BLX (010001).</summary>
    private int HighRegisters(ushort op, uint pc)
    {
        int d = (op & 7) | (op >> 4 & 8), m = op >> 3 & 15;
        switch (op >> 8 & 3)
        {
            case 0: // ADD Rdn, Rm
            {
                uint v = Reg(d, pc) + Reg(m, pc);
                if (d == 15) { _next = v & ~1u; return Timing.Branch; }
                R[d] = d == 13 ? v & ~3u : v;
                return 1;
            }
            case 1: Sub(Reg(d, pc), Reg(m, pc)); return 1; // CMP
            case 2: // MOV Rd, Rm
            {
                uint v = Reg(m, pc);
                if (d == 15) { _next = v & ~1u; return Timing.Branch; }
                R[d] = d == 13 ? v & ~3u : v;
                return 1;
            }
            default:
            {
                uint target = Reg(m, pc);
                if ((op & 0x80) == 0) return BxWritePc(target, Timing.Branch); // BX
                R[14] = pc + 2 | 1; // BLX
                return BxWritePc(target, Timing.BranchLink);
            }
        }
    }

    /// <summary>The 1011 group: SP adjust, extends, PUSH/POP, CPS, REV, BKPT and the hints.</summary>
    private int Miscellaneous(ushort op, uint pc)
    {
        var r = R;
        int d = op & 7, m = op >> 3 & 7;
        switch (op >> 8 & 15)
        {
            case 0b0000: // ADD/SUB SP, SP, #imm7*4
                r[13] = (op & 0x80) != 0 ? r[13] - (uint)(op & 0x7F) * 4 : r[13] + (uint)(op & 0x7F) * 4;
                return 1;
            case 0b0010:
                r[d] = (op >> 6 & 3) switch { 0 => (uint)(short)r[m], 1 => (uint)(sbyte)r[m], 2 => r[m] & 0xFFFF, _ => r[m] & 0xFF };
                return 1;
            case 0b0100: case 0b0101: // PUSH {list, LR}
                return Push((uint)(op & 0xFF) | ((op & 0x100) != 0 ? 1u << 14 : 0));
            case 0b0110:
                if ((op & 0xFFEF) != 0xB662) return Miscellaneous7(op, pc);
                Primask = (op & 0x10) != 0; // CPSID i / CPSIE i
                IrqCheck = true;
                return 1;
            case 0b1010:
            {
                uint v = r[m];
                switch (op >> 6 & 3)
                {
                    case 0: r[d] = v >> 24 | (v >> 8 & 0xFF00) | (v << 8 & 0xFF0000) | v << 24; return 1;      // REV
                    case 1: r[d] = (v >> 8 & 0x00FF00FF) | (v << 8 & 0xFF00FF00); return 1;                      // REV16
                    case 3: r[d] = (uint)(short)(ushort)((v >> 8 & 0xFF) | (v << 8 & 0xFF00)); return 1;         // REVSH
                    default: return Undefined(op, pc);
                }
            }
            case 0b1100: case 0b1101: // POP {list, PC}
                return Pop((uint)(op & 0xFF) | ((op & 0x100) != 0 ? 1u << 15 : 0));
            case 0b1110:
                return Breakpoint(op & 0xFF, pc);
            case 0b0001: case 0b0011: case 0b1001: case 0b1011:
                return Miscellaneous7(op, pc);
            case 0b1111:
                if ((op & 0xF) != 0) return Miscellaneous7(op, pc);
                switch (op >> 4 & 15)
                {
                    case 2: // WFE: sleeps unless an event is latched
                        if (_event) _event = false; else if (!WakeUpPending) Sleeping = true;
                        return 2;
                    case 3: if (!WakeUpPending) Sleeping = true; return 2; // WFI
                    case 4: _event = true; return 1; // SEV
                    default: return 1; // NOP, YIELD and the other hints
                }
            default:
                return Undefined(op, pc);
        }
    }

    private int Breakpoint(int imm, uint pc)
    {
        if (imm >= 0xE0 && RomHook is { } rom)
        {
            if (rom(imm - 0xE0)) return Timing.BranchLink;
            StopReason = $"the boot ROM routine {imm - 0xE0} that the program called is not modelled (pc=0x{pc:X8})";
        }
        else StopReason = $"the program stopped at a breakpoint (bkpt #{imm}) at pc=0x{pc:X8}";
        Halted = true;
        return -1;
    }

    private int SupervisorCall(uint pc)
    {
        // SVC is synchronous: taken at once, or a HardFault when the core runs at a priority that blocks it.
        if (Sys.PriorityOf(11) >= ExecutionPriority(true)) { Fault("SVC at a priority that masks SVCall"); return -1; }
        R[15] = pc;
        Enter(11, pc + 2);
        return -1;
    }

    private int Push(uint list)
    {
        int count = System.Numerics.BitOperations.PopCount(list);
        uint address = R[13] - (uint)(4 * count);
        uint at = address;
        for (int i = 0; i < 16; i++)
            if ((list >> i & 1) != 0)
            {
                if (!Store(at, 4, R[i])) return -1;
                at += 4;
            }
        R[13] = address;
        return Timing.MultipleBase + count;
    }

    private int Pop(uint list)
    {
        int count = System.Numerics.BitOperations.PopCount(list);
        Span<uint> values = stackalloc uint[16];
        uint at = R[13];
        for (int i = 0; i < 16; i++)
            if ((list >> i & 1) != 0)
            {
                if (!Load(at, 4, out values[i])) return -1;
                at += 4;
            }
        for (int i = 0; i < 15; i++)
            if ((list >> i & 1) != 0) R[i] = values[i];
        R[13] = at;
        int cost = Timing.MultipleBase + count;
        return (list & 0x8000) != 0 ? BxWritePc(values[15], cost + Timing.Branch) : cost;
    }

    /// <summary>STMIA Rn!, {list}.</summary>
    private int StoreMultiple(int n, uint list)
    {
        uint at = R[n];
        int count = System.Numerics.BitOperations.PopCount(list);
        for (int i = 0; i < 8; i++)
            if ((list >> i & 1) != 0)
            {
                if (!Store(at, 4, R[i])) return -1;
                at += 4;
            }
        R[n] = at;
        return Timing.MultipleBase + count;
    }

    /// <summary>LDMIA Rn{!}, {list}: no write-back when Rn is in the list.</summary>
    private int LoadMultiple(int n, uint list)
    {
        Span<uint> values = stackalloc uint[8];
        uint at = R[n];
        for (int i = 0; i < 8; i++)
            if ((list >> i & 1) != 0)
            {
                if (!Load(at, 4, out values[i])) return -1;
                at += 4;
            }
        for (int i = 0; i < 8; i++)
            if ((list >> i & 1) != 0) R[i] = values[i];
        if ((list >> n & 1) == 0) R[n] = at;
        return Timing.MultipleBase + System.Numerics.BitOperations.PopCount(list);
    }

    /// <summary>The 32-bit encodings of ARMv6-M: BL, MSR, MRS, DSB/DMB/ISB and UDF.W.</summary>
    private int Execute32(uint op, uint pc)
    {
        uint hw1 = op >> 16, hw2 = op & 0xFFFF;
        if ((hw1 & 0xF800) == 0xF000 && (hw2 & 0xD000) == 0xD000) // BL
        {
            uint s = hw1 >> 10 & 1, i1 = ~(hw2 >> 13 ^ s) & 1, i2 = ~(hw2 >> 11 ^ s) & 1;
            uint imm = s << 24 | i1 << 23 | i2 << 22 | (hw1 & 0x3FF) << 12 | (hw2 & 0x7FF) << 1;
            R[14] = pc + 4 | 1;
            _next = pc + 4 + (uint)((int)(imm << 7) >> 7);
            return Timing.BranchLink;
        }
        if ((hw1 & 0xFFF0) == 0xF380 && (hw2 & 0xFF00) == 0x8800) { WriteSpecial((int)(hw2 & 0xFF), R[hw1 & 15]); return Timing.System; } // MSR
        if (hw1 == 0xF3EF && (hw2 & 0xF000) == 0x8000) { R[hw2 >> 8 & 15] = ReadSpecial((int)(hw2 & 0xFF)); return Timing.System; }   // MRS
        if (hw1 == 0xF3BF && (hw2 & 0xFF00) == 0x8F00 && (hw2 >> 4 & 15) is 4 or 5 or 6) return Timing.System;                        // DSB, DMB, ISB
        return V7M ? Thumb2(op, pc) : Undefined(op, pc);
    }
}
