using Bastion.Core.AI;
using Bastion.Core.Models;
using Bastion.Core.Patch;

namespace Bastion.Tests.Core;

public class AiCoPilotServiceTests
{
    [Fact]
    public async Task Esp32ToMpu6050PullsBothBusLinesUpToThreeVolts()
    {
        var doc = new SchematicDocument();
        var result = await new AiCoPilotService().ProcessRequestAsync("Wire ESP32 to MPU6050", doc);

        Assert.True(PatchApplier.Apply(doc, result.Patch!).Success);
        string NetOf(string id, string pin) => doc.Components.Single(c => c.Id == id).Pins.Single(p => p.PinId == pin).ConnectedNetId!;
        Assert.Equal(["NET_3V3", "NET_I2C_SDA"], new[] { NetOf("R_PULLUP_SDA", "1"), NetOf("R_PULLUP_SDA", "2") });
        Assert.Equal(["NET_3V3", "NET_I2C_SCL"], new[] { NetOf("R_PULLUP_SCL", "1"), NetOf("R_PULLUP_SCL", "2") });
    }
}
