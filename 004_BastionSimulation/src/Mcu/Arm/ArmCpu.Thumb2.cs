using System.Numerics;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// What ARMv7-M adds to the Thumb decoder when <see cref="V7M"/> is set: the 32-bit Thumb-2
/// encodings (data processing with modified and plain immediates and shifted registers, loads and
/// stores of every width and addressing mode, LDM/STM, LDRD/STRD, exclusive access, TBB/TBH,
/// multiply, long multiply and divide, bitfields, saturation, extends, CLZ/RBIT, B.W and B&lt;cond&gt;.W,
/// the hints and CLREX) and the 16-bit CBZ, CBNZ, IT and CPS for FAULTMASK, with Cortex-M3 cycle counts
/// from <see cref="Timing"/>. Unaligned LDR/STR and LDRH/STRH are allowed; the multiple and exclusive
/// forms still fault.
/// </summary>
public sealed partial class ArmCpu
{
    /// <summary>ITSTATE: the base condition in bits 7-4 and the mask below; 0 outside an IT block.</summary>
    private uint _it;
    /// <summary>Set when an exception entry or return replaced ITSTATE while an instruction ran.</summary>
    private bool _itReloaded;
    /// <summary>The local exclusive monitor: LDREX opens it, STREX, CLREX and exception entry and return close it.</summary>
    private bool _exclusive;
    private uint _exclusiveAddress;

    /// <summary>On an exception entry (ITSTATE 0) or return (the stacked ITSTATE): the IT block and the monitor of the code left behind.</summary>
    private void ExceptionBoundary(uint it)
    {
        _it = it;
        _itReloaded = true;
        _exclusive = false;
    }

    /// <summary>
    /// One instruction of an IT block: run when the block's condition holds, else skipped in a
    /// cycle; a 16-bit instruction that sets the flags outside a block leaves them alone inside it.
    /// Then the block moves on, unless an exception entry or return has just replaced its state.
    /// </summary>
    private int InItBlock(uint op, bool wide, uint pc)
    {
        uint it = _it;
        _itReloaded = false;
        int cost;
        if (!Condition((int)(it >> 4))) cost = 1;
        else if (wide) cost = Execute32(op, pc);
        else
        {
            bool n = N, z = Z, c = C, v = V;
            cost = Execute16((ushort)op, pc);
            if (!_itReloaded && KeepsFlagsInIt((ushort)op)) { N = n; Z = z; C = c; V = v; }
        }
        if (!_itReloaded) _it = (it & 7) == 0 ? 0 : (it & 0xE0) | (it << 1 & 0x1F);
        return cost;
    }

    /// <summary>The 16-bit shifts, adds, subtracts, MOVS #imm and two-register operations but TST, CMP and CMN.</summary>
    private static bool KeepsFlagsInIt(ushort op) => (op >> 11) switch
    {
        <= 0b00100 or 0b00110 or 0b00111 => true,
        0b01000 => (op & 0x400) == 0 && (op >> 6 & 15) is not (8 or 10 or 11),
        _ => false,
    };

    /// <summary>The 16-bit encodings ARMv7-M adds in the 1011 group: CBZ/CBNZ, IT and CPSID/CPSIE with FAULTMASK.</summary>
    private int Miscellaneous7(ushort op, uint pc)
    {
        if (!V7M) return Undefined(op, pc);
        if ((op & 0xF500) == 0xB100) // CBZ, CBNZ
        {
            if ((R[op & 7] != 0) != ((op & 0x800) != 0)) return 1;
            _next = pc + 4 + (uint)((op >> 3 & 0x40) | (op >> 2 & 0x3E));
            return Timing.Branch;
        }
        if ((op & 0xFF00) == 0xBF00) { _it = (uint)(op & 0xFF); return 1; } // IT (a zero mask is a hint, handled before)
        if ((op & 0xFFEC) == 0xB660 && (op & 3) != 0) // CPSID/CPSIE with i and f
        {
            bool disable = (op & 0x10) != 0;
            if ((op & 2) != 0) Primask = disable;
            if ((op & 1) != 0) Faultmask = disable && Ipsr != 2;
            IrqCheck = true;
            return 1;
        }
        return Undefined(op, pc);
    }

    /// <summary>The 32-bit encodings beyond ARMv6-M's BL, MSR, MRS and barriers.</summary>
    private int Thumb2(uint op, uint pc)
    {
        uint hw1 = op >> 16, hw2 = op & 0xFFFF;
        switch (hw1 >> 11)
        {
            case 0b11101:
                if ((hw1 & 0x0600) == 0x0200) return ShiftedRegister(hw1, hw2, pc);
                if ((hw1 & 0x0600) != 0) break; // coprocessor: none on a Cortex-M3
                return (hw1 & 0x40) == 0 ? LoadStoreMultiple(hw1, hw2, pc) : DualExclusiveTable(hw1, hw2, pc);
            case 0b11110:
                if ((hw2 & 0x8000) != 0) return BranchOrControl(hw1, hw2, pc);
                return (hw1 & 0x200) == 0 ? ModifiedImmediate(hw1, hw2, pc) : PlainImmediate(hw1, hw2, pc);
            default:
                if ((hw1 & 0x0600) == 0) return LoadStoreSingle(hw1, hw2, pc);
                if ((hw1 & 0x0700) == 0x0200) return RegisterOperation(hw1, hw2, pc);
                if ((hw1 & 0x0780) == 0x0300) return MultiplyAccumulate(hw1, hw2, pc);
                if ((hw1 & 0x0780) == 0x0380) return LongMultiplyDivide(hw1, hw2, pc);
                break;
        }
        return Undefined(op, pc);
    }

    private int Undefined32(uint hw1, uint hw2, uint pc) => Undefined(hw1 << 16 | hw2, pc);

    // ---- Data processing -----------------------------------------------------------------

    /// <summary>ThumbExpandImm: an 8-bit value repeated in a pattern, or rotated into place (which sets the carry out).</summary>
    private uint ExpandImmediate(uint imm12, out bool carry)
    {
        carry = C;
        uint b = imm12 & 0xFF;
        if ((imm12 & 0xC00) == 0)
            return (imm12 >> 8 & 3) switch { 0 => b, 1 => b | b << 16, 2 => b << 8 | b << 24, _ => b * 0x01010101u };
        uint r = BitOperations.RotateRight(0x80 | (imm12 & 0x7F), (int)(imm12 >> 7));
        carry = (int)r < 0;
        return r;
    }

    /// <summary>A shift by an immediate as DecodeImmShift gives it: LSR and ASR #0 shift by 32, ROR #0 is RRX.</summary>
    private uint ShiftImmediate(uint v, int type, int n, out bool carry)
    {
        carry = C;
        switch (type)
        {
            case 0:
                if (n == 0) return v;
                carry = (v >> (32 - n) & 1) != 0;
                return v << n;
            case 1:
                if (n == 0) { carry = (int)v < 0; return 0; }
                carry = (v >> (n - 1) & 1) != 0;
                return v >> n;
            case 2:
                if (n == 0) n = 32;
                carry = (v >> (n - 1) & 1) != 0;
                return (uint)((int)v >> Math.Min(n, 31));
            default:
                if (n == 0) { carry = (v & 1) != 0; return (C ? 0x80000000u : 0) | v >> 1; }
                carry = (v >> (n - 1) & 1) != 0;
                return BitOperations.RotateRight(v, n);
        }
    }

    /// <summary>
    /// The operations shared by the immediate and shifted-register forms: AND, BIC, ORR (MOV), ORN
    /// (MVN), EOR, ADD, ADC, SBC, SUB and RSB; with Rd = PC and S they are TST, TEQ, CMN and CMP.
    /// </summary>
    private int DataOperation(int opcode, bool s, int rd, int rn, uint b, bool carry, uint pc)
    {
        uint a = rn == 15 ? 0 : R[rn];
        uint r;
        bool logical = true;
        switch (opcode)
        {
            case 0: r = a & b; break;
            case 1: r = a & ~b; break;
            case 2: r = a | b; break;
            case 3: r = a | ~b; break;
            case 4: r = a ^ b; break;
            case 8: r = s ? AddWithCarry(a, b, false) : a + b; logical = false; break;
            case 10: r = s ? AddWithCarry(a, b, C) : a + b + (C ? 1u : 0); logical = false; break;
            case 11: r = s ? AddWithCarry(a, ~b, C) : a + ~b + (C ? 1u : 0); logical = false; break;
            case 13: r = s ? Sub(a, b) : a - b; logical = false; break;
            case 14: r = s ? Sub(b, a) : b - a; logical = false; break;
            default: return Undefined(0, pc);
        }
        if (s && logical) { SetNz(r); C = carry; }
        if (rd != 15) R[rd] = r;
        return 1;
    }

    private int ModifiedImmediate(uint hw1, uint hw2, uint pc)
    {
        uint imm = ExpandImmediate((hw1 >> 10 & 1) << 11 | (hw2 >> 12 & 7) << 8 | (hw2 & 0xFF), out bool carry);
        int opcode = (int)(hw1 >> 5 & 15);
        if (opcode is 5 or 6 or 7 or 9 or 12 or 15) return Undefined32(hw1, hw2, pc);
        return DataOperation(opcode, (hw1 & 0x10) != 0, (int)(hw2 >> 8 & 15), (int)(hw1 & 15), imm, carry, pc);
    }

    private int ShiftedRegister(uint hw1, uint hw2, uint pc)
    {
        int opcode = (int)(hw1 >> 5 & 15);
        if (opcode is 5 or 6 or 7 or 9 or 12 or 15) return Undefined32(hw1, hw2, pc);
        uint b = ShiftImmediate(R[hw2 & 15], (int)(hw2 >> 4 & 3), (int)((hw2 >> 10 & 0x1C) | (hw2 >> 6 & 3)), out bool carry);
        return DataOperation(opcode, (hw1 & 0x10) != 0, (int)(hw2 >> 8 & 15), (int)(hw1 & 15), b, carry, pc);
    }

    /// <summary>ADDW, SUBW and ADR.W, MOVW, MOVT, the bitfields (SBFX, UBFX, BFI, BFC) and SSAT/USAT.</summary>
    private int PlainImmediate(uint hw1, uint hw2, uint pc)
    {
        int rn = (int)(hw1 & 15), rd = (int)(hw2 >> 8 & 15);
        uint imm12 = (hw1 >> 10 & 1) << 11 | (hw2 >> 12 & 7) << 8 | (hw2 & 0xFF);
        int lsb = (int)((hw2 >> 10 & 0x1C) | (hw2 >> 6 & 3)), field = (int)(hw2 & 31);
        uint n = rn == 15 ? pc + 4 & ~3u : R[rn];
        switch (hw1 >> 4 & 31)
        {
            case 0b00000: R[rd] = n + imm12; return 1;                                       // ADDW, ADR.W
            case 0b01010: R[rd] = n - imm12; return 1;                                       // SUBW, ADR.W
            case 0b00100: R[rd] = (uint)rn << 12 | imm12; return 1;                          // MOVW
            case 0b01100: R[rd] = (R[rd] & 0xFFFF) | ((uint)rn << 12 | imm12) << 16; return 1; // MOVT
            case 0b10100: // SBFX
                R[rd] = lsb + field > 31 ? 0 : (uint)((int)(n << (31 - lsb - field)) >> (31 - field));
                return 1;
            case 0b11100: // UBFX
                R[rd] = lsb + field > 31 ? 0 : n >> lsb & (uint)((1ul << (field + 1)) - 1);
                return 1;
            case 0b10110: // BFI, BFC (Rn = PC)
            {
                if (field < lsb) return Undefined32(hw1, hw2, pc);
                uint mask = (uint)((1ul << (field + 1)) - (1ul << lsb));
                R[rd] = (R[rd] & ~mask) | (rn == 15 ? 0 : n << lsb & mask);
                return 1;
            }
            case 0b10000: case 0b10010: case 0b11000: case 0b11010: // SSAT, USAT
            {
                if ((hw1 & 0x20) != 0 && lsb == 0) return Undefined32(hw1, hw2, pc); // SSAT16/USAT16: DSP only
                long v = (int)ShiftImmediate(n, (int)(hw1 >> 4 & 2), lsb, out _);
                // SSAT #field+1 keeps -2^field..2^field-1, USAT #field keeps 0..2^field-1.
                R[rd] = (uint)Math.Clamp(v, (hw1 & 0x80) == 0 ? -(1L << field) : 0, (1L << field) - 1);
                return 1;
            }
            default: return Undefined32(hw1, hw2, pc);
        }
    }

    /// <summary>Shifts by a register, the extends (with an optional add), REV, REV16, RBIT, REVSH and CLZ.</summary>
    private int RegisterOperation(uint hw1, uint hw2, uint pc)
    {
        if ((hw2 & 0xF000) != 0xF000) return Undefined32(hw1, hw2, pc);
        int rn = (int)(hw1 & 15), rd = (int)(hw2 >> 8 & 15), rm = (int)(hw2 & 15);
        uint op1 = hw1 >> 4 & 15, op2 = hw2 >> 4 & 15;
        if (op1 < 8 && op2 == 0) // LSL, LSR, ASR, ROR (.W, S optional)
        {
            bool c = C;
            uint r = ShiftByRegister((int)(op1 >> 1), R[rn], R[rm]);
            if ((op1 & 1) != 0) SetNz(r); else C = c;
            R[rd] = r;
            return 1;
        }
        if (op1 < 8 && (op2 & 8) != 0) // SXTH, UXTH, SXTB, UXTB and their add forms
        {
            if (op1 is not (0 or 1 or 4 or 5)) return Undefined32(hw1, hw2, pc); // the DSP's byte pairs
            uint v = BitOperations.RotateRight(R[rm], (int)(op2 & 3) * 8);
            v = op1 switch { 0 => (uint)(short)v, 1 => v & 0xFFFF, 4 => (uint)(sbyte)v, _ => v & 0xFF };
            R[rd] = rn == 15 ? v : R[rn] + v;
            return 1;
        }
        uint m = R[rm];
        switch (op1 << 4 | op2)
        {
            case 0x98: R[rd] = BinaryReverse(m); return 1;                                                  // REV
            case 0x99: R[rd] = (m >> 8 & 0x00FF00FF) | (m << 8 & 0xFF00FF00); return 1;                    // REV16
            case 0x9A: // RBIT
            {
                uint r = 0;
                for (int i = 0; i < 32; i++) r |= (m >> i & 1) << (31 - i);
                R[rd] = r;
                return 1;
            }
            case 0x9B: R[rd] = (uint)(short)(ushort)((m >> 8 & 0xFF) | (m << 8 & 0xFF00)); return 1;        // REVSH
            case 0xB8: R[rd] = (uint)BitOperations.LeadingZeroCount(m); return 1;                           // CLZ
            default: return Undefined32(hw1, hw2, pc);
        }
    }

    private static uint BinaryReverse(uint v) => v >> 24 | (v >> 8 & 0xFF00) | (v << 8 & 0xFF0000) | v << 24;

    /// <summary>MUL, MLA and MLS.</summary>
    private int MultiplyAccumulate(uint hw1, uint hw2, uint pc)
    {
        int rn = (int)(hw1 & 15), ra = (int)(hw2 >> 12), rd = (int)(hw2 >> 8 & 15), rm = (int)(hw2 & 15);
        if ((hw1 & 0x70) != 0 || (hw2 & 0xE0) != 0) return Undefined32(hw1, hw2, pc); // the DSP multiplies
        uint product = R[rn] * R[rm];
        if ((hw2 & 0x10) != 0) { R[rd] = R[ra] - product; return Timing.Multiply + 1; } // MLS
        if (ra == 15) { R[rd] = product; return Timing.Multiply; }                      // MUL
        R[rd] = R[ra] + product;                                                          // MLA
        return Timing.Multiply + 1;
    }

    /// <summary>SMULL, UMULL, SMLAL, UMLAL (cheaper with 16-bit operands), SDIV and UDIV (cheaper with a short quotient; a divisor of 0 gives 0).</summary>
    private int LongMultiplyDivide(uint hw1, uint hw2, uint pc)
    {
        int rn = (int)(hw1 & 15), lo = (int)(hw2 >> 12), hi = (int)(hw2 >> 8 & 15), rm = (int)(hw2 & 15);
        uint a = R[rn], b = R[rm];
        switch ((hw1 >> 4 & 7) << 4 | (hw2 >> 4 & 15))
        {
            case 0x1F: case 0x3F: // SDIV, UDIV
            {
                bool signed = (hw1 & 0x20) == 0;
                uint q = b == 0 ? 0
                    : signed ? (int)a == int.MinValue && (int)b == -1 ? a : (uint)((int)a / (int)b)
                    : a / b;
                R[hi] = q;
                uint ua = signed ? (uint)Math.Abs((long)(int)a) : a, ub = signed ? (uint)Math.Abs((long)(int)b) : b;
                int bits = Math.Max(0, BitOperations.LeadingZeroCount(ub) - BitOperations.LeadingZeroCount(ua));
                return Math.Min(Timing.Divide, 2 + (bits + 2) / 3);
            }
            case 0x00: case 0x20: case 0x40: case 0x60:
            {
                bool signed = (hw1 & 0x20) == 0, accumulate = (hw1 & 0x40) != 0;
                ulong r = signed ? (ulong)((long)(int)a * (int)b) : (ulong)a * b;
                if (accumulate) r += (ulong)R[hi] << 32 | R[lo];
                R[lo] = (uint)r;
                R[hi] = (uint)(r >> 32);
                bool small = signed ? (int)a == (short)a && (int)b == (short)b : a <= 0xFFFF && b <= 0xFFFF;
                return Timing.LongMultiply + (small ? 0 : 2) + (accumulate ? 1 : 0);
            }
            default: return Undefined32(hw1, hw2, pc);
        }
    }

    // ---- Branches and control ------------------------------------------------------------

    /// <summary>B&lt;cond&gt;.W, B.W, the hints, CLREX and UDF (BL, MSR, MRS and the barriers are ARMv6-M's).</summary>
    private int BranchOrControl(uint hw1, uint hw2, uint pc)
    {
        uint s = hw1 >> 10 & 1, j1 = hw2 >> 13 & 1, j2 = hw2 >> 11 & 1;
        switch (hw2 >> 12 & 5)
        {
            case 1: // B.W
            {
                uint i1 = ~(j1 ^ s) & 1, i2 = ~(j2 ^ s) & 1;
                uint imm = s << 24 | i1 << 23 | i2 << 22 | (hw1 & 0x3FF) << 12 | (hw2 & 0x7FF) << 1;
                _next = pc + 4 + (uint)((int)(imm << 7) >> 7);
                return Timing.Branch;
            }
            case 0 when (hw1 >> 7 & 7) != 7: // B<cond>.W
            {
                if (!Condition((int)(hw1 >> 6 & 15))) return 1;
                uint imm = s << 20 | j2 << 19 | j1 << 18 | (hw1 & 0x3F) << 12 | (hw2 & 0x7FF) << 1;
                _next = pc + 4 + (uint)((int)(imm << 11) >> 11);
                return Timing.Branch;
            }
            case 0 when hw1 == 0xF3AF && (hw2 & 0xFF00) == 0x8000: // NOP.W, YIELD.W, WFE.W, WFI.W, SEV.W
                return (hw2 & 0xFF) <= 4 ? Miscellaneous((ushort)(0xBF00 | (hw2 & 0xF) << 4), pc) : 1;
            case 0 when hw1 == 0xF3BF && hw2 == 0x8F2F: // CLREX
                _exclusive = false;
                return 1;
            default: return Undefined32(hw1, hw2, pc);
        }
    }

    // ---- Loads and stores ----------------------------------------------------------------

    /// <summary>
    /// LDR, LDRB, LDRH, LDRSB, LDRSH and STR, STRB, STRH: a 12-bit offset, an 8-bit one with pre- or
    /// post-indexing and write-back, a shifted register, or PC-relative; PLD and PLI do nothing.
    /// </summary>
    private int LoadStoreSingle(uint hw1, uint hw2, uint pc)
    {
        bool load = (hw1 & 0x10) != 0, signed = (hw1 & 0x100) != 0;
        int size = (int)(hw1 >> 5 & 3), rn = (int)(hw1 & 15), rt = (int)(hw2 >> 12);
        if (size == 3 || signed && (!load || size == 2)) return Undefined32(hw1, hw2, pc);
        int width = 1 << size;
        uint address, back = 0;
        bool writeBack = false;
        if (rn == 15)
        {
            if (!load) return Undefined32(hw1, hw2, pc);
            address = (hw1 & 0x80) != 0 ? (pc + 4 & ~3u) + (hw2 & 0xFFF) : (pc + 4 & ~3u) - (hw2 & 0xFFF);
        }
        else if ((hw1 & 0x80) != 0) address = R[rn] + (hw2 & 0xFFF);
        else if ((hw2 & 0x800) != 0)
        {
            // 1PUW: P indexes before the access, W writes the address back; 1110 is the unprivileged form.
            uint offset = (hw2 & 0x200) != 0 ? R[rn] + (hw2 & 0xFF) : R[rn] - (hw2 & 0xFF);
            if ((hw2 & 0x500) == 0) return Undefined32(hw1, hw2, pc);
            address = (hw2 & 0x400) != 0 ? offset : R[rn];
            writeBack = (hw2 & 0x100) != 0;
            back = offset;
        }
        else if ((hw2 & 0xFC0) == 0) address = R[rn] + (R[hw2 & 15] << (int)(hw2 >> 4 & 3));
        else return Undefined32(hw1, hw2, pc);

        if (!load)
        {
            if (!Store(address, width, R[rt])) return -1;
            if (writeBack) R[rn] = back;
            return Timing.Store;
        }
        if (rt == 15 && width < 4) return 1; // PLD, PLI
        if (!Load(address, width, out uint v)) return -1;
        if (signed) v = width == 1 ? (uint)(sbyte)v : (uint)(short)v;
        if (writeBack) R[rn] = back;
        if (rt == 15) return BxWritePc(v, Timing.Load + Timing.Branch);
        R[rt] = v;
        return Timing.Load;
    }

    /// <summary>LDM/STM increment-after and decrement-before (PUSH.W and POP.W among them); POP with PC returns as BX.</summary>
    private int LoadStoreMultiple(uint hw1, uint hw2, uint pc)
    {
        int rn = (int)(hw1 & 15), mode = (int)(hw1 >> 7 & 3);
        bool load = (hw1 & 0x10) != 0, writeBack = (hw1 & 0x20) != 0;
        if (mode is 0 or 3) return Undefined32(hw1, hw2, pc);
        int count = BitOperations.PopCount(hw2);
        uint start = mode == 1 ? R[rn] : R[rn] - (uint)(4 * count), end = mode == 1 ? R[rn] + (uint)(4 * count) : start;
        if ((start & 3) != 0) { Fault($"unaligned LDM/STM at 0x{start:X8}"); return -1; }
        Span<uint> values = stackalloc uint[16];
        uint at = start;
        for (int i = 0; i < 16; i++)
        {
            if ((hw2 >> i & 1) == 0) continue;
            if (load ? !Load(at, 4, out values[i]) : !Store(at, 4, R[i])) return -1;
            at += 4;
        }
        if (load)
            for (int i = 0; i < 15; i++)
                if ((hw2 >> i & 1) != 0) R[i] = values[i];
        if (writeBack && !(load && (hw2 >> rn & 1) != 0)) R[rn] = end;
        int cost = Timing.MultipleBase + count;
        return load && (hw2 & 0x8000) != 0 ? BxWritePc(values[15], cost + Timing.Branch) : cost;
    }

    /// <summary>LDRD/STRD, LDREX/STREX (word, byte, halfword) and the table branches TBB/TBH.</summary>
    private int DualExclusiveTable(uint hw1, uint hw2, uint pc)
    {
        int rn = (int)(hw1 & 15), rt = (int)(hw2 >> 12), rt2 = (int)(hw2 >> 8 & 15);
        uint op1 = hw1 >> 7 & 3, op2 = hw1 >> 4 & 3;
        if (op1 >= 2 || op2 >= 2) // LDRD, STRD: P U 1 W L
        {
            uint imm = (hw2 & 0xFF) * 4, n = rn == 15 ? pc + 4 & ~3u : R[rn];
            uint offset = (hw1 & 0x80) != 0 ? n + imm : n - imm, address = (hw1 & 0x100) != 0 ? offset : n;
            if ((address & 3) != 0) { Fault($"unaligned LDRD/STRD at 0x{address:X8}"); return -1; }
            if ((hw1 & 0x10) != 0)
            {
                if (!Load(address, 4, out uint a) || !Load(address + 4, 4, out uint b)) return -1;
                R[rt] = a; R[rt2] = b;
            }
            else if (!Store(address, 4, R[rt]) || !Store(address + 4, 4, R[rt2])) return -1;
            if ((hw1 & 0x20) != 0) R[rn] = offset;
            return Timing.Load + 1;
        }
        uint kind = hw2 >> 4 & 15;
        if (op1 == 1 && op2 == 1 && kind <= 1) // TBB, TBH
        {
            uint table = rn == 15 ? pc + 4 : R[rn];
            int width = (int)kind + 1;
            if (!Load(table + R[hw2 & 15] * (uint)width, width, out uint entries)) return -1;
            _next = pc + 4 + 2 * entries;
            return Timing.Branch + 1;
        }
        if (op1 == 0 || kind is 4 or 5) // the exclusives
        {
            int exWidth = op1 == 0 ? 4 : kind == 4 ? 1 : 2;
            uint address = R[rn] + (op1 == 0 ? (hw2 & 0xFF) * 4 : 0);
            if ((address & (uint)(exWidth - 1)) != 0) { Fault($"unaligned exclusive access at 0x{address:X8}"); return -1; }
            if (op2 == 1) // LDREX
            {
                if (!Load(address, exWidth, out uint v)) return -1;
                R[rt] = v;
                _exclusive = true;
                _exclusiveAddress = address;
                return Timing.Load;
            }
            int rd = op1 == 0 ? rt2 : (int)(hw2 & 15); // STREX: 0 when stored, 1 when the monitor was lost
            bool ok = _exclusive && _exclusiveAddress == address;
            _exclusive = false;
            if (ok && !Store(address, exWidth, R[rt])) return -1;
            R[rd] = ok ? 0u : 1u;
            return Timing.Store;
        }
        return Undefined32(hw1, hw2, pc);
    }
}
