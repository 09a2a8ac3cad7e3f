/*
 * Tests for the co-pilot and the MCP server, each building a SchematicDocument and checking it
 * after one or more requests. AiCoPilotService.ProcessRequestAsync gets plain text and returns a
 * result whose Patch the test applies with PatchApplier before checking the document.
 * BastionMcpServer gets JSON-RPC "tools/call" messages through ProcessJsonRpc, and its tools work
 * on the document GetCurrentDocument returns. The export test writes under the relative "exports"
 * folder, so it depends on the current working directory.
 */
using System.Text.Json;
using Bastion.Core.AI;
using Bastion.Core.Library;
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
        // The request only returns a patch; the parts and wires below exist only once the patch
        // has been applied.
        var result = await new AiCoPilotService().ProcessRequestAsync("Wire ESP32 to MPU6050", doc);

        Assert.True(PatchApplier.Apply(doc, result.Patch!).Success);
        // Single throws when the part or pin is missing or appears twice, so a wrong patch fails
        // here and not with a misleading value.
        string NetOf(string id, string pin) => doc.Components.Single(c => c.Id == id).Pins.Single(p => p.PinId == pin).ConnectedNetId!;
        Assert.Equal(["NET_3V3", "NET_I2C_SDA"], new[] { NetOf("R_PULLUP_SDA", "1"), NetOf("R_PULLUP_SDA", "2") });
        Assert.Equal(["NET_3V3", "NET_I2C_SCL"], new[] { NetOf("R_PULLUP_SCL", "1"), NetOf("R_PULLUP_SCL", "2") });
        // GetAbsolutePinPosition adds the part's placement to the pin's offset, so the checks
        // compare real drawing coordinates.
        Point2D At(string id, string pin) { var c = doc.Components.Single(c => c.Id == id); return c.GetAbsolutePinPosition(c.Pins.Single(p => p.PinId == pin)); }
        var sda = doc.Nets.Single(n => n.Id == "NET_I2C_SDA").Segments;
        // The segments are read as a polyline: each segment's start plus the last segment's end.
        // Three expected points therefore means exactly two segments, ESP32 to MPU6050 and then to
        // the pull-up's pin 2.
        Assert.Equal([At("U_ESP32", "GPIO21_SDA"), At("U_MPU6050", "SDA"), At("R_PULLUP_SDA", "2")],
            sda.Select(s => new Point2D(s.X1, s.Y1)).Append(new Point2D(sda[^1].X2, sda[^1].Y2)));
        // +3.3V is one joined piece: each wire starts where a wire drawn before it ends.
        var rail = doc.Nets.Single(n => n.Id == "NET_3V3").Segments;
        // Skip(1) renumbers from 0, so index i is the segment at i+1 and Take(i+1) is every
        // segment before it. For example, the third segment (i = 1) must start on an end of the
        // first or second.
        Assert.All(rail.Skip(1).Select((s, i) => (s, i)), x => Assert.Contains(rail.Take(x.i + 1), r => (r.X1, r.Y1) == (x.s.X1, x.s.Y1) || (r.X2, r.Y2) == (x.s.X1, x.s.Y1)));
    }

    [Fact]
    public async Task OfflineCoPilotRemovesOnlyTheNamedPart_AndAddsTheAskedResistorValue()
    {
        var doc = new SchematicDocument();
        // R1's Id is a prefix of R10's, so the single removal expected below shows that the Id is
        // matched whole.
        PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations =
            [
                new() { Op = "ADD_COMPONENT", Id = "R1", DefinitionId = "std:resistor", Position = new Point2D(300, 400) },
                new() { Op = "ADD_COMPONENT", Id = "R10", DefinitionId = "std:resistor", Position = new Point2D(500, 400) },
            ],
        });
        // The document is never patched in this test, so all three requests see both resistors.
        var ai = new AiCoPilotService();

        var remove = Assert.Single((await ai.ProcessRequestAsync("delete R10", doc)).Patch!.Operations);
        Assert.Equal(("REMOVE_COMPONENT", "R10"), (remove.Op, remove.Id));
        // A request that names no part returns a null Patch, not an empty one.
        Assert.Null((await ai.ProcessRequestAsync("remove the status LED", doc)).Patch);   // no Id named: nothing added or removed
        var pullUp = Assert.Single((await ai.ProcessRequestAsync("add a 2.2k pull-up resistor", doc)).Patch!.Operations);
        Assert.Equal(("2.2k", "RC0805FR-072K2L"), (pullUp.Value, pullUp.Parameters!["mpn"]));
    }

    [Fact]
    public void RouteNetEndsTheWireOnThePinsOfATurnedPartWhereTheyAreDrawn()
    {
        var server = new BastionMcpServer();
        // Only R1 is rotated, so its pin 1 is not where an unrotated resistor at the same position
        // would have it.
        PatchApplier.Apply(server.GetCurrentDocument(), new SchematicPatchDocument
        {
            Operations =
            [
                new() { Op = "ADD_COMPONENT", Id = "R1", DefinitionId = "std:resistor", Position = new Point2D(300, 400), Rotation = 90 },
                new() { Op = "ADD_COMPONENT", Id = "R2", DefinitionId = "std:resistor", Position = new Point2D(500, 400) },
            ],
        });
        // Connections name pins as "ComponentId.PinId". The tool changes the server's document in
        // place.
        server.ProcessJsonRpc("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"route_net","arguments":{"netName":"N1","connections":["R1.1","R2.1"]}}}""");

        var r1 = server.GetCurrentDocument().Components.Single(c => c.Id == "R1");
        var wire = Assert.Single(server.GetCurrentDocument().Nets.Single(n => n.Name == "N1").Segments);
        // The wire must start on R1's pin 1 as the rotated part draws it.
        Assert.Equal(r1.GetAbsolutePinPosition(r1.Pins.Single(p => p.PinId == "1")), new Point2D(wire.X1, wire.Y1));
    }


    [Fact]
    public void ExportArtifactOverMcpWritesOnlyInsideTheExportsFolder_AndGivesAnL293dAHeaderWithAPadForEachPin()
    {
        var server = new BastionMcpServer();
        var l293d = StandardLibraryCatalog.FindById("std:l293d")!;
        // The part is added straight to Components, without a patch.
        server.GetCurrentDocument().Components.Add(l293d.CreateInstance("U1", new Point2D(300, 300)));
        // A GUID in "N" format makes a fresh folder name, so the existence check below can only
        // pass if the export did not create it.
        string outside = Path.Combine(Path.GetTempPath(), "bastion-export-" + Guid.NewGuid().ToString("N"));
        bool Export(string dir)
        {
            // The path is JSON-serialized so that backslashes and quotes in it stay valid JSON.
            string reply = server.ProcessJsonRpc("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"export_artifact\"," +
                "\"arguments\":{\"format\":\"kicad\",\"outputDirectory\":" + JsonSerializer.Serialize(dir) + "}}}");
            // The tool's own answer is a JSON document carried as text in result.content[0].text,
            // so it is parsed a second time to read "success".
            string text = JsonDocument.Parse(reply).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
            return JsonDocument.Parse(text).RootElement.GetProperty("success").GetBoolean();
        }

        Assert.False(Export(outside));
        // A path that starts inside "exports" but climbs out with ".." is refused just like an
        // absolute outside path.
        Assert.False(Export(Path.Combine("exports", "..", "elsewhere")));
        Assert.False(Directory.Exists(outside));
        Assert.True(Export(Path.Combine("exports", "mcp")));
        Assert.Contains("(lib_id \"Connector_Generic:Conn_01x16\")", File.ReadAllText(Path.Combine("exports", "mcp", "schematic.kicad_sch")));
        // The labels number the pins as on the chip, so a board wired by them is wired right.
        Assert.Equal(["EN1", "IN1", "OUT1", "GND1", "GND2", "OUT2", "IN2", "VS", "EN2", "IN3", "OUT3", "GND3", "GND4", "OUT4", "IN4", "VCC"],
            l293d.Pins.OrderBy(p => int.Parse(p.Name[(p.Name.IndexOf('(') + 1)..^1])).Select(p => p.PinId));
    }

    [Fact]
    public void SynthesizeCircuitOverMcpBuildsThe555Astable()
    {
        var server = new BastionMcpServer();
        // The tool builds the circuit directly in the server's document, so no patch is applied
        // here.
        server.ProcessJsonRpc("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"synthesize_circuit","arguments":{"circuitType":"555 astable"}}}""");

        Assert.Equal("std:ne555", server.GetCurrentDocument().Components.Single(c => c.Id == "U1").DefinitionId);
    }
}
