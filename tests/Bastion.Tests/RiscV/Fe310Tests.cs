/*
 * Assembles the code editor's RISC-V assembly template, runs it on an FE310 SoC with a recording
 * host for 45 ms, and checks that IO5 alternates its level every ten milliseconds.
 */
using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Tests.RiscV;

public class Fe310Tests
{
    [Fact]
    public void EditorTemplateBlinksIo5EveryTenMillisecondsOnHiFive1()
    {
        var asm = RvAssembler.Assemble(EditorTemplates.Read("IsRiscVAssembly"), new RvAsmOptions { TextBase = 0x20400000u, DataBase = 0x80000000u });
        Assert.True(asm.Ok, string.Join("\n", asm.Errors));

        var soc = new Fe310Soc(0x410000); // what RvSocFactory sizes for code at 0x20400000
        var host = new TestRvHost { Clock = () => soc.Now };
        var program = new RiscVProgram(soc, asm.Image, host);
        program.Reset(0);
        // Each Run call covers the next millisecond of device time, and the host stamps writes
        // with the SoC's own clock.
        for (double t = 0; t < 0.045; t += 0.001) program.Run(t, 0.001);

        Assert.Null(program.Error);
        // Enabling the output drives it low first; the blinking starts with the first high.
        var io5 = host.Writes.Where(w => w.Pin == 5).SkipWhile(w => !w.High).ToList();
        Assert.True(io5.Count >= 4, $"{io5.Count} writes");
        for (int i = 1; i < io5.Count; i++)
        {
            Assert.NotEqual(io5[i - 1].High, io5[i].High);
            // The window around 10 ms allows a small spread between writes.
            Assert.InRange(io5[i].Time - io5[i - 1].Time, 0.0099, 0.0102);
        }
    }
}
