namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// Encodings from the RISC-V unprivileged ISA, named so the decoder's switches read as the spec's
/// tables do. Plain ints because the decoder switches on the int it cuts out of the instruction.
/// </summary>
public static class Rv64Isa
{
    // Major opcodes (bits 6..0).
    public const int OpLoad = 0x03, OpLoadFp = 0x07, OpMiscMem = 0x0F, OpOpImm = 0x13, OpAuipc = 0x17, OpOpImm32 = 0x1B;
    public const int OpStore = 0x23, OpStoreFp = 0x27, OpAmo = 0x2F, OpOp = 0x33, OpLui = 0x37, OpOp32 = 0x3B;
    public const int OpMadd = 0x43, OpMsub = 0x47, OpNmsub = 0x4B, OpNmadd = 0x4F, OpFp = 0x53;
    public const int OpBranch = 0x63, OpJalr = 0x67, OpJal = 0x6F, OpSystem = 0x73;

    // funct3 of OP / OP-IMM.
    public const int F3AddSub = 0, F3Shl = 1, F3Slt = 2, F3Sltu = 3, F3Xor = 4, F3Shr = 5, F3Or = 6, F3And = 7;
    // funct3 of the M extension (funct7 = 1).
    public const int F3Mul = 0, F3Mulh = 1, F3Mulhsu = 2, F3Mulhu = 3, F3Div = 4, F3Divu = 5, F3Rem = 6, F3Remu = 7;
    // funct3 of BRANCH.
    public const int F3Beq = 0, F3Bne = 1, F3Blt = 4, F3Bge = 5, F3Bltu = 6, F3Bgeu = 7;
    // funct3 of SYSTEM.
    public const int F3Priv = 0, F3CsrRw = 1, F3CsrRs = 2, F3CsrRwi = 5;
    // funct3 of FSGNJ, FMIN/FMAX and the comparisons.
    public const int F3Fsgnj = 0, F3FsgnjInvert = 1;
    public const int F3Max = 1;
    public const int F3Fle = 0, F3Flt = 1, F3Feq = 2;

    // funct5 (funct7 >> 2) of OP-FP.
    public const int FpAdd = 0x00, FpSub = 0x01, FpMul = 0x02, FpDiv = 0x03, FpSgnj = 0x04, FpMinMax = 0x05;
    public const int FpCvtFp = 0x08, FpSqrt = 0x0B, FpCompare = 0x14, FpCvtToInt = 0x18, FpCvtFromInt = 0x1A;
    public const int FpMvToInt = 0x1C, FpMvFromInt = 0x1E;

    // Whole SYSTEM instruction words.
    public const uint Ecall = 0x00000073, Ebreak = 0x00100073, Sret = 0x10200073, Mret = 0x30200073, Wfi = 0x10500073;
}
