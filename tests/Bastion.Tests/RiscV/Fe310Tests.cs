using Xunit;
using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Tests.RiscV;

public class Fe310Tests
{
    /// <summary>The RISC-V template of the code editor, read from the App's source so the test
    /// follows it.</summary>
    private static string EditorTemplate()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "001_BastionApp/src/ViewModels/CodeEditorViewModel.cs"))) dir = dir.Parent;
        Assert.NotNull(dir);
        string code = File.ReadAllText(Path.Combine(dir.FullName, "001_BastionApp/src/ViewModels/CodeEditorViewModel.cs"));
        var m = System.Text.RegularExpressions.Regex.Match(code, @"if \(IsRiscVAssembly\)\s*\{\s*SourceCode = @""(.*?)"";", System.Text.RegularExpressions.RegexOptions.Singleline);
        Assert.True(m.Success);
        return m.Groups[1].Value.Replace("\"\"", "\"");
    }

    [Fact]
    public void EditorTemplateBlinksIo5EveryTenMillisecondsOnHiFive1()
    {
        var asm = RvAssembler.Assemble(EditorTemplate(), new RvAsmOptions { TextBase = 0x20400000u, DataBase = 0x80000000u });
        Assert.True(asm.Ok, string.Join("\n", asm.Errors));

        var soc = new Fe310Soc(0x410000); // what RvSocFactory sizes for code at 0x20400000
        var host = new TestRvHost { Clock = () => soc.Now };
        var program = new RiscVProgram(soc, asm.Image, host);
        program.Reset(0);
        for (double t = 0; t < 0.045; t += 0.001) program.Run(t, 0.001);

        Assert.Null(program.Error);
        // Enabling the output drives it low first; the blinking starts with the first high.
        var io5 = host.Writes.Where(w => w.Pin == 5).SkipWhile(w => !w.High).ToList();
        Assert.True(io5.Count >= 4, $"{io5.Count} writes");
        for (int i = 1; i < io5.Count; i++)
        {
            Assert.NotEqual(io5[i - 1].High, io5[i].High);
            Assert.InRange(io5[i].Time - io5[i - 1].Time, 0.0099, 0.0102);
        }
    }
}
