using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Mcu;

/// <summary>AVR boards running compiled firmware (Avr/fw, built by its build.sh) as the Code tab flashes it.</summary>
public partial class McuSimulationTests
{
    private static string Firmware(string hex) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Avr", "fw", hex));

    [Theory]
    [InlineData("blink.hex")]          // plain C, avr-libc's busy-wait _delay_ms
    [InlineData("blink_millis.hex")]   // Arduino core: delay() counts Timer0's overflow interrupt
    public void BlinkHexSwingsTheLedNetEvery100Ms(string hex)
    {
        var doc = Uno(Firmware(hex),
            Parts(Part("R1", "std:resistor", "220"), Part("D1", "std:led_red")),
            Net("PIN", "U1.D13_SCK", "R1.1"), Net("A", "R1.2", "D1.A"), Net("GND", "D1.K"));
        var engine = Load(doc);

        int high = 0, low = 0;
        while (engine.CurrentTime < 0.5)
        {
            engine.StepFrame();
            double phase = engine.CurrentTime % 0.2, v = engine.LastSolution!.NetVoltages["PIN"];
            if (Math.Abs(phase - 0.1) < 0.02 || phase < 0.02 || phase > 0.18) continue;
            if (phase < 0.1) { Assert.InRange(v, 4.3, 5.0); high++; }
            else { Assert.InRange(v, 0.0, 0.2); low++; }
        }
        Assert.True(high >= 5 && low >= 5, $"{high} high and {low} low samples");
        Assert.Null(engine.Mcus.Single().FirmwareError);
    }
}
