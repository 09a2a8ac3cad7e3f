using Bastion.Simulation.Behavioral;
using static Bastion.Tests.Simulation.CircuitBuilder;
namespace Bastion.Tests.Lora;
public class ScratchTests
{
    [Fact] public void Slow()
    {
        var doc = Build(
            [Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = File.ReadAllText("/tmp/sketch.ino") }),
             Part("LW1", "std:lorawan_rak3172"), Part("GW1", "std:lorawan_gateway"), Part("RF1", "std:lora_sx1276")],
            Net("GND", "U1.GND", "LW1.GND", "GW1.GND", "RF1.GND"), Net("V33", "U1.3V3", "LW1.VCC", "RF1.3V3"), Net("V5", "U1.5V", "GW1.VCC"),
            Net("TX1", "U1.D18_TX1_PD3", "LW1.RX"), Net("RX1", "U1.D19_RX1_PD2", "LW1.TX"));
        var engine = Load(doc, speed: 1);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add($"{engine.CurrentTime:0.000} {line}");
        while (engine.CurrentTime < 0.5) engine.StepFrame();
        File.WriteAllText("/tmp/scratch_slow.txt", string.Join("\n", lines) + "\n" + engine.Mcus[0].Status);
    }
}
