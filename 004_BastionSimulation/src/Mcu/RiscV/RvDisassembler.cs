/*
 * Turns one RV32 instruction word into assembly text. Disassemble checks the low two bits to tell
 * a 16-bit compressed encoding from a 32-bit one. Compressed halfwords are expanded through
 * RvEncode.ExpandCompressed and printed by the same Base decoder with a "c: " prefix, and size
 * reports how many bytes the caller should step past. Base splits the standard fields once,
 * dispatches on the opcode and then on funct3/funct7, and calls small lookup helpers for atomics,
 * CSR ops and ABI register names. Branch and jump targets are printed as absolute addresses, pc
 * plus the decoded immediate.
 */
namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>RV32 disassembler. Unrecognised encodings fall back
/// to an "unknown 0x…" marker.</summary>
public static class RvDisassembler
{
    /// <summary>
    /// Masking with 31 keeps any index inside the 32-entry Abi table, so 33 names "ra" instead of
    /// throwing.
    /// </summary>
    public static string RegName(uint r) => Abi[(int)r & 31];

    public static string Disassemble(uint word, uint pc, out int size)
    {
        // A 32-bit instruction has both low bits set; anything else is taken as a 16-bit
        // compressed form, and only the low halfword of word is used.
        if ((word & 3) != 3)
        {
            size = 2;
            var expanded = RvEncode.ExpandCompressed((ushort)word);
            // An expansion result of 0 is reported as an illegal compressed instruction.
            return expanded == 0 ? "illegal (compressed)" : "c: " + Base(expanded, pc);
        }

        size = 4;
        return Base(word, pc);
    }

    /// <summary>
    /// For callers that don't need the instruction length.
    /// </summary>
    public static string Disassemble(uint word, uint pc)
        => Disassemble(word, pc, out _);

    private static string Base(uint i, uint pc)
    {
        // Every field is extracted whatever the format; arms that don't use a field ignore it. For
        // immediate shifts, rs2 holds the shift amount.
        uint rd = (i >> 7) & 31, rs1 = (i >> 15) & 31, rs2 = (i >> 20) & 31;
        uint f3 = (i >> 12) & 7, f7 = i >> 25;
        string D = RegName(rd), S = RegName(rs1), T = RegName(rs2);
        // The low 7 bits select the arm. The M-extension arm for 0x33 comes before the plain 0x33
        // arm because its guard (f7 == 1) must win. Some encodings print as pseudo-instructions
        // (j, ret, nop, li, mv). LUI and AUIPC show the upper immediate shifted back down, so
        // 0x12345000 prints as 0x12345. For CSR ops, i >> 20 is the 12-bit CSR number. For f3 >= 5
        // the rs1 field is a 5-bit immediate printed as a number. For f3 == 0 the whole word is
        // matched.
        return (i & 0x7F) switch
        {
            0x37 => $"lui {D}, 0x{(uint)RvEncode.ImmU(i) >>> 12:X}",
            0x17 => $"auipc {D}, 0x{(uint)RvEncode.ImmU(i) >>> 12:X}",
            0x6F => rd == 0 ? $"j 0x{pc + (uint)RvEncode.ImmJ(i):X}" : $"jal {D}, 0x{pc + (uint)RvEncode.ImmJ(i):X}",
            0x67 => rd == 0 && rs1 == 1 && RvEncode.ImmI(i) == 0 ? "ret"
                  : $"jalr {D}, {RvEncode.ImmI(i)}({S})",
            0x63 => f3 switch
            {
                0 => $"beq {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
                1 => $"bne {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
                4 => $"blt {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
                5 => $"bge {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
                6 => $"bltu {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
                7 => $"bgeu {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
                _ => $"? {S}, {T}, 0x{pc + (uint)RvEncode.ImmB(i):X}",
            },
            0x03 => f3 switch
            {
                0 => $"lb {D}, {RvEncode.ImmI(i)}({S})",
                1 => $"lh {D}, {RvEncode.ImmI(i)}({S})",
                2 => $"lw {D}, {RvEncode.ImmI(i)}({S})",
                4 => $"lbu {D}, {RvEncode.ImmI(i)}({S})",
                5 => $"lhu {D}, {RvEncode.ImmI(i)}({S})",
                _ => $"? {D}, {RvEncode.ImmI(i)}({S})",
            },
            0x23 => f3 switch
            {
                0 => $"sb {T}, {RvEncode.ImmS(i)}({S})",
                1 => $"sh {T}, {RvEncode.ImmS(i)}({S})",
                2 => $"sw {T}, {RvEncode.ImmS(i)}({S})",
                _ => $"? {T}, {RvEncode.ImmS(i)}({S})",
            },
            0x13 => f3 switch
            {
                0 => rd == 0 && rs1 == 0 && RvEncode.ImmI(i) == 0 ? "nop"
                    : rs1 == 0 ? $"li {D}, {RvEncode.ImmI(i)}"
                    : RvEncode.ImmI(i) == 0 ? $"mv {D}, {S}"
                    : $"addi {D}, {S}, {RvEncode.ImmI(i)}",
                1 => $"slli {D}, {S}, {rs2}",
                2 => $"slti {D}, {S}, {RvEncode.ImmI(i)}",
                3 => $"sltiu {D}, {S}, {RvEncode.ImmI(i)}",
                4 => $"xori {D}, {S}, {RvEncode.ImmI(i)}",
                5 => $"{(f7 == 0x20 ? "srai" : "srli")} {D}, {S}, {rs2}",
                6 => $"ori {D}, {S}, {RvEncode.ImmI(i)}",
                _ => $"andi {D}, {S}, {RvEncode.ImmI(i)}",
            },
            0x33 when f7 == 1 => f3 switch
            {
                0 => $"mul {D}, {S}, {T}",
                1 => $"mulh {D}, {S}, {T}",
                2 => $"mulhsu {D}, {S}, {T}",
                3 => $"mulhu {D}, {S}, {T}",
                4 => $"div {D}, {S}, {T}",
                5 => $"divu {D}, {S}, {T}",
                6 => $"rem {D}, {S}, {T}",
                _ => $"remu {D}, {S}, {T}",
            },
            0x33 => f3 switch
            {
                0 => $"{(f7 == 0x20 ? "sub" : "add")} {D}, {S}, {T}",
                1 => $"sll {D}, {S}, {T}",
                2 => $"slt {D}, {S}, {T}",
                3 => $"sltu {D}, {S}, {T}",
                4 => $"xor {D}, {S}, {T}",
                5 => $"{(f7 == 0x20 ? "sra" : "srl")} {D}, {S}, {T}",
                6 => $"or {D}, {S}, {T}",
                _ => $"and {D}, {S}, {T}",
            },
            0x0F => f3 == 1 ? "fence.i" : "fence",
            0x2F => AmoMnemonic(i >> 27) + AmoSuffix((i >> 25) & 3u)
                    + ((i >> 27) == 2
                        ? $" {D}, ({S})"
                        : $" {D}, {T}, ({S})"),
            0x73 => f3 == 0 ? (i switch { 0x73 => "ecall", 0x00100073 => "ebreak",
                    0x30200073 => "mret", 0x10500073 => "wfi", _ => "system?" })
                : CsrMnemonic(f3) + " " + D + ", 0x" + (i >> 20).ToString("X3") + ", "
                    + (f3 >= 5 ? ((int)rs1).ToString() : S),
            _ => $"unknown 0x{i:X8}",
        };
    }

    /// <summary>
    /// funct5 comes from bits 31:27. For value 2 (lr.w), Base leaves out the rs2 operand.
    /// </summary>
    private static string AmoMnemonic(uint funct5) => funct5 switch
    {
        0 => "amoadd.w",
        1 => "amoswap.w",
        2 => "lr.w",
        3 => "sc.w",
        4 => "amoxor.w",
        8 => "amoor.w",
        12 => "amoand.w",
        16 => "amomin.w",
        20 => "amomax.w",
        24 => "amominu.w",
        28 => "amomaxu.w",
        _ => "amo?",
    };

    /// <summary>
    /// aq is bit 26 and rl is bit 25, so the 2-bit value 2 gives ".aq", 1 gives ".rl" and 3 gives
    /// both.
    /// </summary>
    private static string AmoSuffix(uint aqrl) => aqrl switch
    {
        0 => "",
        1 => ".rl",
        2 => ".aq",
        _ => ".aqrl",
    };

    /// <summary>
    /// funct3 values 0 and 4 fall to "?".
    /// </summary>
    private static string CsrMnemonic(uint f3) => f3 switch
    {
        1 => "csrrw",
        2 => "csrrs",
        3 => "csrrc",
        5 => "csrrwi",
        6 => "csrrsi",
        7 => "csrrci",
        _ => "?",
    };

    /// <summary>
    /// Register names in order x0 to x31.
    /// </summary>
    private static readonly string[] Abi =
    {
        "zero", "ra", "sp", "gp", "tp", "t0", "t1", "t2", "s0", "s1",
        "a0", "a1", "a2", "a3", "a4", "a5", "a6", "a7", "s2", "s3",
        "s4", "s5", "s6", "s7", "s8", "s9", "s10", "s11", "t3", "t4",
        "t5", "t6",
    };
}
