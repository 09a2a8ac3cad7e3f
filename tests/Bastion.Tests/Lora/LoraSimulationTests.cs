using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Behavioral;
using Bastion.Simulation.Engine;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Lora;

/// <summary>
/// LoRa radios, LoRaWAN modules and the gateway in the live simulation, each through a wired
/// schematic with a sketch on a Mega (Serial1 talks to the module, Serial echoes what it says).
/// </summary>
public class LoraSimulationTests
{
    private const string GatewayKey = "2B96DC16D895EAC5D16AA9E46EF442DD";

    /// <summary>A Mega running the sketch, a module on Serial1 (3.3 V) and a gateway (5 V).</summary>
    private static SchematicDocument Node(string sketch, string module, Dictionary<string, object>? moduleParameters = null,
        Dictionary<string, object>? gatewayParameters = null)
        => Build(
            [Part("U1", "std:arduino_mega", parameters: new() { ["firmware"] = sketch }), Part("LW1", module, parameters: moduleParameters),
             Part("GW1", "std:lorawan_gateway", parameters: gatewayParameters)],
            Net("GND", "U1.GND", "LW1.GND", "GW1.GND"), Net("V33", "U1.3V3", "LW1.VCC"), Net("V5", "U1.5V", "GW1.VCC"),
            Net("TX1", "U1.D18_TX1_PD3", "LW1.RX"), Net("RX1", "U1.D19_RX1_PD2", "LW1.TX"));

    /// <summary>Echoes each line the module sends and answers the lines the test names with commands.</summary>
    private static string Echo(string setup, string reactions) => $$"""
        void setup() { Serial.begin(115200); Serial1.begin(115200); delay(50); {{setup}} }
        void loop() {
          if (Serial1.available() > 0) {
            String line = Serial1.readStringUntil('\n');
            line.trim();
            Serial.println(line);
            {{reactions}}
          }
          else delay(5);
        }
        """;

    private static List<string> Run(SimulationEngine engine, double seconds)
    {
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);
        for (int frames = 0; engine.CurrentTime < seconds && frames < 5000; frames++) engine.StepFrame();
        return lines;
    }

    private static LoraWanGatewayDevice Gateway(SimulationEngine engine) => engine.Solver!.Devices.OfType<LoraWanGatewayDevice>().Single();

    [Fact]
    public void Rak3172JoinsAndSendsAConfirmedUplinkTheGatewayDecodes()
    {
        var engine = Load(Node(Echo("""Serial1.print("AT+CFM=1\r\nAT+JOIN\r\n");""",
            """if (line == "+EVT:JOINED") { delay(1500); Serial1.print("AT+SEND=2:48656C6C6F\r\n"); }"""), "std:lorawan_rak3172"), speed: 100);

        var lines = Run(engine, 9);

        Assert.Equal(["OK", "OK", "+EVT:JOINED", "OK", "+EVT:SEND_CONFIRMED_OK"], lines);
        var gw = Gateway(engine);
        Assert.Equal((1, 1, 0), (gw.Gateway.Joins, gw.Gateway.Uplinks, gw.Gateway.JoinsRejected));
        var up = Assert.Single(gw.Received);
        Assert.Equal((2, "Hello", true), (up.FPort, up.PayloadAscii, up.Confirmed));
        Assert.Equal(gw.Gateway.LastDevAddr, up.DevAddr);
    }
}
