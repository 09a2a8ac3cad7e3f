using Bastion.Simulation.Firmware;

namespace Bastion.Tests.RiscV;

public class FirmwareToolsTests
{
    [Fact]
    public void MicroPythonTemplatePrintsItsLinesAndSyntaxErrorsComeBackAsMessages()
    {
        var manager = new EmbeddedCompilerManager();
        var lines = manager.ExecuteMicroPythonScript(EditorTemplates.Read("IsMicroPython")).ToList();
        Assert.Equal(11, lines.Count);
        Assert.Equal("[MicroPython] Virtual core initialized on D13", lines[0]);
        Assert.Equal(["LED ON", "LED OFF"], lines.Skip(1).Take(2));

        var error = Assert.Single(manager.ExecuteMicroPythonScript("print('a'\n"));
        Assert.StartsWith("SyntaxError", error);
    }

    [Fact]
    public void RunawayScriptIsStoppedAfterItsOutput()
    {
        var lines = new EmbeddedCompilerManager().ExecuteMicroPythonScript("print('start')\nwhile True:\n    pass\n").ToList();
        Assert.Equal("start", lines[0]);
        Assert.Contains("endless loop", lines[^1]);
    }

    [Fact]
    public async Task CompileChecksAndSizesTheSource()
    {
        var manager = new EmbeddedCompilerManager();
        const string sketch = "void setup() {\n}\nvoid loop() {\n  delay(1);\n}\n";
        var ok = await manager.CompileAsync(sketch, "C++ (Arduino)", "Arduino Uno (ATmega328P)");
        Assert.True(ok.Success);
        Assert.Equal(sketch.Length, ok.BinaryData.Length);

        var bad = await manager.CompileAsync("void setup() {\n}\nvoid loop() {\n  delay(1;\n}\n", "C++ (Arduino)", "Arduino Uno (ATmega328P)");
        Assert.False(bad.Success);
        Assert.Equal(4, bad.Logs.Single(l => l.Level == CompilerLogLevel.Error).LineNumber);
    }
}
