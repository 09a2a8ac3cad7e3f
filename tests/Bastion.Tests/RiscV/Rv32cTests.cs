using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Tests.RiscV;

public class Rv32cTests
{
    private const string Program = """
        _start:
            li   sp, 0x80001000
            addi sp, sp, -16
            li   a0, 5
            li   a1, 0
        1:  add  a1, a1, a0
            addi a0, a0, -1
            bnez a0, 1b
            sw   a1, 12(sp)
            lw   a2, 12(sp)
            slli a2, a2, 2
            mv   a3, a2
            addi a4, sp, 8
            sw   a2, 0(a4)
            lw   a5, 0(a4)
            sub  a5, a5, a3
            j    2f
            li   a5, 99
        2:  andi a3, a3, 12
            srai a3, a3, 1
            ebreak
        """;

    // The same program as GNU as compresses it (rv32imac).
    private const string Compressed = """
        _start:
            .word 0x80001137        # lui sp, 0x80001
            .half 0x1141, 0x4515    # c.addi sp,-16; c.li a0,5
            .half 0x4581            # c.li a1,0
            .half 0x95aa, 0x157d    # c.add a1,a0; c.addi a0,-1
            .half 0xfd75            # c.bnez a0,1b
            .half 0xc62e, 0x4632    # c.swsp a1,12(sp); c.lwsp a2,12(sp)
            .half 0x060a, 0x86b2    # c.slli a2,2; c.mv a3,a2
            .half 0x0038, 0xc310    # c.addi4spn a4,sp,8; c.sw a2,0(a4)
            .half 0x431c, 0x8f95    # c.lw a5,0(a4); c.sub a5,a3
            .half 0xa019            # c.j 2f
            .word 0x06300793        # li a5, 99
            .half 0x8ab1, 0x8685    # c.andi a3,12; c.srai a3,1
            .half 0x9002            # c.ebreak
        """;

    private static RiscVProgram Run(string source, out int bytes)
    {
        var asm = RvAssembler.Assemble(source, new RvAsmOptions());
        Assert.True(asm.Ok, string.Join("\n", asm.Errors));
        bytes = asm.Image.TotalBytes;
        var program = new RiscVProgram(new Fe310Soc(0x410000), asm.Image, new TestRvHost());
        program.Reset(0);
        program.Cpu.HaltOnEbreak = true;
        program.Run(0, 0.001);
        return program;
    }

    [Fact]
    public void CompressedAndFullFormsRunAlike()
    {
        var full = Run(Program, out int fullBytes);
        var compressed = Run(Compressed, out int compressedBytes);

        Assert.True(full.Cpu.Halted && compressed.Cpu.Halted);
        // a1 = 5+4+3+2+1, a2 = a1 << 2, a3 = (a2 & 12) >> 1, a5 = a2 - a2 (the li after j is skipped).
        Assert.Equal([15u, 60u, 6u, 0u], new[] { full.Cpu.X[11], full.Cpu.X[12], full.Cpu.X[13], full.Cpu.X[15] });
        Assert.Equal(full.Cpu.X, compressed.Cpu.X);
        Assert.True(compressedBytes < fullBytes);
    }

    [Fact]
    public void IllegalInstructionTrapsWithItsCause()
    {
        var program = Run("""
            _start:
                la    t0, handler
                csrw  mtvec, t0
            bad:
                .half 0x0000            # the defined illegal compressed instruction
                .align 2                # mtvec needs a 4-byte aligned handler
            handler:
                ebreak
            """, out _);

        Assert.Equal(RvCause.IllegalInstruction, program.Cpu.Mcause);
        Assert.Equal(0x2040_000Cu, program.Cpu.Mepc); // bad: after la (8 bytes) and csrw
    }
}
