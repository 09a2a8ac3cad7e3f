using Bastion.Core.AI;
using Bastion.Core.Mcp;
using Bastion.Core.Models;
using Bastion.Core.Patch;

namespace Bastion.Tests.Core;

public class AiCoPilotServiceTests
{
    [Fact]
    public async Task Esp32ToMpu6050PullsBothBusLinesUpToThreeVoltsAndDrawsItsWiresFromPinToPin()
    {
        var doc = new SchematicDocument();
        var result = await new AiCoPilotService().ProcessRequestAsync("Wire ESP32 to MPU6050", doc);

        Assert.True(PatchApplier.Apply(doc, result.Patch!).Success);
        string NetOf(string id, string pin) => doc.Components.Single(c => c.Id == id).Pins.Single(p => p.PinId == pin).ConnectedNetId!;
        Assert.Equal(["NET_3V3", "NET_I2C_SDA"], new[] { NetOf("R_PULLUP_SDA", "1"), NetOf("R_PULLUP_SDA", "2") });
        Assert.Equal(["NET_3V3", "NET_I2C_SCL"], new[] { NetOf("R_PULLUP_SCL", "1"), NetOf("R_PULLUP_SCL", "2") });
        Point2D At(string id, string pin) { var c = doc.Components.Single(c => c.Id == id); return c.GetAbsolutePinPosition(c.Pins.Single(p => p.PinId == pin)); }
        var sda = doc.Nets.Single(n => n.Id == "NET_I2C_SDA").Segments;
        Assert.Equal([At("U_ESP32", "GPIO21_SDA"), At("U_MPU6050", "SDA"), At("R_PULLUP_SDA", "2")],
            sda.Select(s => new Point2D(s.X1, s.Y1)).Append(new Point2D(sda[^1].X2, sda[^1].Y2)));
    }

    [Fact]
    public void SynthesizeCircuitOverMcpBuildsThe555Astable()
    {
        var server = new BastionMcpServer();
        server.ProcessJsonRpc("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"synthesize_circuit","arguments":{"circuitType":"555 astable"}}}""");

        Assert.Equal("std:ne555", server.GetCurrentDocument().Components.Single(c => c.Id == "U1").DefinitionId);
    }
}
