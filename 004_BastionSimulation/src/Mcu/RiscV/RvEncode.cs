namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// RV32 instruction formats both ways: the immediates the core and the disassembler decode, the
/// encoders the assembler builds words with, and the RV32C expansion of a compressed halfword to
/// the 32-bit instruction it stands for, so the core executes one form only.
/// </summary>
public static class RvEncode
{
    public static int ImmI(uint i) => (int)i >> 20;

    public static int ImmS(uint i) => ((int)i >> 25 << 5) | (int)((i >> 7) & 0x1F);

    public static int ImmB(uint i) =>
        ((int)i >> 31 << 12) | (int)((i << 4) & 0x800) | (int)((i >> 20) & 0x7E0) | (int)((i >> 7) & 0x1E);

    public static int ImmU(uint i) => (int)(i & 0xFFFFF000u);

    public static int ImmJ(uint i) =>
        ((int)i >> 31 << 20) | (int)(i & 0xFF000) | (int)((i >> 9) & 0x800) | (int)((i >> 20) & 0x7FE);

    public static uint R(uint op, uint rd, uint f3, uint rs1, uint rs2, uint f7) =>
        op | rd << 7 | f3 << 12 | rs1 << 15 | rs2 << 20 | f7 << 25;

    public static uint I(uint op, uint rd, uint f3, uint rs1, int imm) =>
        op | rd << 7 | f3 << 12 | rs1 << 15 | (uint)imm << 20;

    public static uint S(uint op, uint f3, uint rs1, uint rs2, int imm) =>
        op | ((uint)imm & 0x1F) << 7 | f3 << 12 | rs1 << 15 | rs2 << 20 | ((uint)imm >> 5 & 0x7F) << 25;

    public static uint B(uint op, uint f3, uint rs1, uint rs2, int imm)
    {
        uint v = (uint)imm;
        return op | (v >> 11 & 1) << 7 | (v >> 1 & 0xF) << 8 | f3 << 12 | rs1 << 15 | rs2 << 20
            | (v >> 5 & 0x3F) << 25 | (v >> 12 & 1) << 31;
    }

    public static uint U(uint op, uint rd, int imm) => op | rd << 7 | ((uint)imm & 0xFFFFF000u);

    public static uint J(uint op, uint rd, int imm)
    {
        uint v = (uint)imm;
        return op | rd << 7 | (v & 0xFF000) | (v >> 11 & 1) << 20 | (v >> 1 & 0x3FF) << 21 | (v >> 20 & 1) << 31;
    }

    private const uint OpImm = 0x13, OpLui = 0x37, OpOp = 0x33, OpLoad = 0x03, OpStore = 0x23,
        OpJal = 0x6F, OpJalr = 0x67, OpBranch = 0x63;

    /// <summary>The 32-bit instruction a compressed halfword stands for; 0 when it is illegal or
    /// needs an extension this core lacks (the F and D loads and stores).</summary>
    public static uint ExpandCompressed(ushort h)
    {
        uint c = h;
        uint f3 = c >> 13;
        uint rdFull = (c >> 7) & 31, rs2Full = (c >> 2) & 31;
        uint rdP = 8 + ((c >> 2) & 7), rs1P = 8 + ((c >> 7) & 7);
        // The 6-bit signed immediate of CI forms: bit 12 is the sign, bits 6:2 the rest.
        int imm6 = (int)(((c >> 12 & 1) << 5) | ((c >> 2) & 31)) << 26 >> 26;
        switch (c & 3)
        {
            case 0:
                switch (f3)
                {
                    case 0: // C.ADDI4SPN
                    {
                        uint imm = (c >> 7 & 0x30) | (c >> 1 & 0x3C0) | (c >> 4 & 4) | (c >> 2 & 8);
                        return imm == 0 ? 0 : I(OpImm, rdP, 0, 2, (int)imm);
                    }
                    case 2: // C.LW
                        return I(OpLoad, rdP, 2, rs1P, (int)CLwImm(c));
                    case 6: // C.SW
                        return S(OpStore, 2, rs1P, rdP, (int)CLwImm(c));
                    default:
                        return 0;
                }
            case 1:
                switch (f3)
                {
                    case 0: return I(OpImm, rdFull, 0, rdFull, imm6);                  // C.ADDI / C.NOP
                    case 1: return J(OpJal, 1, CJImm(c));                              // C.JAL
                    case 2: return I(OpImm, rdFull, 0, 0, imm6);                       // C.LI
                    case 3:
                        if (rdFull == 2)
                        {
                            // C.ADDI16SP: nzimm[9|4|6|8:7|5].
                            int imm = (int)(((c >> 3 & 0x200) | (c >> 2 & 0x10) | (c << 1 & 0x40) | (c << 4 & 0x180) | (c << 3 & 0x20)) << 22) >> 22;
                            return imm == 0 ? 0 : I(OpImm, 2, 0, 2, imm);
                        }
                        return imm6 == 0 ? 0 : U(OpLui, rdFull, imm6 << 12);          // C.LUI
                    case 4:
                    {
                        uint rd = rs1P;
                        switch (c >> 10 & 3)
                        {
                            case 0: return (c & 0x1000) != 0 ? 0 : I(OpImm, rd, 5, rd, (int)rs2Full);            // C.SRLI
                            case 1: return (c & 0x1000) != 0 ? 0 : I(OpImm, rd, 5, rd, (int)rs2Full | 0x400);    // C.SRAI
                            case 2: return I(OpImm, rd, 7, rd, imm6);                                             // C.ANDI
                            default:
                                if ((c & 0x1000) != 0) return 0; // C.SUBW / C.ADDW are RV64 only
                                uint rs2 = rdP;
                                return (c >> 5 & 3) switch
                                {
                                    0 => R(OpOp, rd, 0, rd, rs2, 0x20),                                           // C.SUB
                                    1 => R(OpOp, rd, 4, rd, rs2, 0),                                              // C.XOR
                                    2 => R(OpOp, rd, 6, rd, rs2, 0),                                              // C.OR
                                    _ => R(OpOp, rd, 7, rd, rs2, 0),                                              // C.AND
                                };
                        }
                    }
                    case 5: return J(OpJal, 0, CJImm(c));                              // C.J
                    case 6: return B(OpBranch, 0, rs1P, 0, CBImm(c));                   // C.BEQZ
                    default: return B(OpBranch, 1, rs1P, 0, CBImm(c));                  // C.BNEZ
                }
            case 2:
                switch (f3)
                {
                    case 0: return (c & 0x1000) != 0 ? 0 : I(OpImm, rdFull, 1, rdFull, (int)rs2Full);  // C.SLLI
                    case 2: // C.LWSP: uimm[5|4:2|7:6]
                        if (rdFull == 0) return 0;
                        return I(OpLoad, rdFull, 2, 2, (int)((c >> 7 & 0x20) | (c >> 2 & 0x1C) | (c << 4 & 0xC0)));
                    case 4:
                        if ((c & 0x1000) == 0)
                        {
                            if (rs2Full == 0) return rdFull == 0 ? 0 : I(OpJalr, 0, 0, rdFull, 0);     // C.JR
                            return R(OpOp, rdFull, 0, 0, rs2Full, 0);                                    // C.MV
                        }
                        if (rs2Full == 0) return rdFull == 0 ? 0x00100073u : I(OpJalr, 1, 0, rdFull, 0); // C.EBREAK / C.JALR
                        return R(OpOp, rdFull, 0, rdFull, rs2Full, 0);                                   // C.ADD
                    case 6: // C.SWSP: uimm[5:2|7:6]
                        return S(OpStore, 2, 2, rs2Full, (int)((c >> 7 & 0x3C) | (c >> 1 & 0xC0)));
                    default:
                        return 0;
                }
            default:
                return 0; // a 32-bit instruction, not a compressed one
        }
    }

    // C.LW / C.SW offset: uimm[5:3] at 12:10, uimm[2] at 6, uimm[6] at 5.
    private static uint CLwImm(uint c) => (c >> 7 & 0x38) | (c >> 4 & 4) | (c << 1 & 0x40);

    // C.J / C.JAL offset[11|4|9:8|10|6|7|3:1|5] at bits 12:2.
    private static int CJImm(uint c)
    {
        uint v = (c >> 1 & 0x800) | (c >> 7 & 0x10) | (c >> 1 & 0x300) | (c << 2 & 0x400)
            | (c >> 1 & 0x40) | (c << 1 & 0x80) | (c >> 2 & 0xE) | (c << 3 & 0x20);
        return (int)(v << 20) >> 20;
    }

    // C.BEQZ / C.BNEZ offset[8|4:3] at 12:10, offset[7:6|2:1|5] at 6:2.
    private static int CBImm(uint c)
    {
        uint v = (c >> 4 & 0x100) | (c >> 7 & 0x18) | (c << 1 & 0xC0) | (c >> 2 & 6) | (c << 3 & 0x20);
        return (int)(v << 23) >> 23;
    }
}
