using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Tests.RiscV;

public class Esp32C3Tests
{
    [Fact]
    public void ImageWritingUart0ReachesTheHost()
    {
        const string source = """
            _start:
                la   a0, msg
                li   a1, 0x60000000      # UART0 FIFO
            1:  lbu  a2, 0(a0)
                beqz a2, 2f
                sw   a2, 0(a1)
                addi a0, a0, 1
                j    1b
            2:  wfi
                j    2b
                .data
            msg: .asciz "Hi C3\n"
            """;
        var (flash, ram, text) = (0x4200_0000u, 0x3FC8_0000u, 0x4200_0000u);
        var asm = RvAssembler.Assemble(source, new RvAsmOptions { TextBase = text, DataBase = ram });
        Assert.True(asm.Ok, string.Join("\n", asm.Errors));

        var soc = new Esp32C3Soc(1 << 20);
        var host = new TestRvHost();
        var program = new RiscVProgram(soc, asm.Image, host);
        program.Reset(0);
        program.Run(0, 0.001);

        Assert.Equal(flash, soc.FlashBase);
        Assert.Equal("Hi C3\n", System.Text.Encoding.ASCII.GetString(host.Uart0.ToArray()));
    }
}
