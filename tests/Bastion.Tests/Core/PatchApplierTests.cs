/*
 * Tests PatchApplier, which applies a list of named edit operations to a SchematicDocument and
 * returns a result holding a success flag, a message and an inverse patch. Divider builds the
 * voltage divider that four of the five tests start from. Serialized text serves as a snapshot to
 * prove that edits are fully undone, either by applying the inverse patches newest first or by a
 * failing patch rolling back every operation it contains. Other cases cover joining nets on a
 * second connection, relative placement and patches parsed from JSON.
 */
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Core.Serialization;

namespace Bastion.Tests.Core;

public class PatchApplierTests
{
    private static PatchOperation Add(string id, string def, string value, double x) =>
        new() { Op = "ADD_COMPONENT", Id = id, DefinitionId = def, Value = value, Position = new Point2D(x, 100) };

    /// <summary>
    /// The net's id and name are set to the same string.
    /// </summary>
    private static PatchOperation Connect(string net, string c1, string p1, string c2, string p2) =>
        new() { Op = "CONNECT_NET", NetId = net, NetName = net, From = new PinEndpoint(c1, p1), To = new PinEndpoint(c2, p2) };

    /// <summary>
    /// V1 feeds R1 and R2 in series and back to V1, giving nets VIN, MID and GND; the assertion
    /// stops any test from running on a half-built divider.
    /// </summary>
    private static SchematicDocument Divider()
    {
        var doc = new SchematicDocument();
        var result = PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Description = "Divider",
            Operations =
            [
                Add("V1", "std:dc_voltage_source", "5V", 0),
                Add("R1", "std:resistor", "1k", 100),
                Add("R2", "std:resistor", "2k", 200),
                Connect("VIN", "V1", "+", "R1", "1"),
                Connect("MID", "R1", "2", "R2", "1"),
                Connect("GND", "R2", "2", "V1", "-"),
            ],
        });
        Assert.True(result.Success, result.Message);
        return doc;
    }

    [Fact]
    public void Edits_a_circuit_and_undoes_each_edit_through_the_inverse_patch()
    {
        var doc = Divider();
        Assert.Equal(["V1", "R1", "R2"], doc.Components.Select(c => c.Id));
        Assert.Equal("MID", doc.Components.Single(c => c.Id == "R2").Pins.Single(p => p.PinId == "1").ConnectedNetId);
        // Snapshot taken before the edits; the final comparison needs the three inverse patches to
        // restore every field that serialization writes.
        string original = SchematicSerializer.Serialize(doc);

        var update = PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations = [new PatchOperation { Op = "UPDATE_COMPONENT", Id = "R1", Value = "4k7", Rotation = 90, Parameters = new() { ["tolerance"] = "1%" } }],
        });
        var r1 = doc.Components.Single(c => c.Id == "R1");
        Assert.Equal(("4k7", 90, "1%"), (r1.Value, r1.Rotation, r1.Parameters["tolerance"]));

        var remove = PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations = [new PatchOperation { Op = "REMOVE_COMPONENT", Id = "R2", RemoveOrphanNets = true }],
        });
        Assert.DoesNotContain(doc.Components, c => c.Id == "R2");
        // Removing R2 leaves MID with only R1 pin 2 and GND with only V1's minus pin, and both
        // nets are deleted as orphans, so only VIN remains and V1's minus pin loses its net.
        Assert.Equal(["VIN"], doc.Nets.Select(n => n.Id));
        Assert.Null(doc.Components.Single(c => c.Id == "V1").Pins.Single(p => p.PinId == "-").ConnectedNetId);

        var probe = PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations = [new PatchOperation { Op = "ADD_PROBE", Id = "P1", TargetNetId = "VIN", Label = "Vin" }],
        });
        Assert.Equal("VIN", Assert.Single(doc.Probes).TargetNetId);

        // The inverses are applied newest first, so each one meets the document exactly as its own
        // edit left it.
        foreach (var done in new[] { probe, remove, update })
        {
            Assert.True(PatchApplier.Apply(doc, done.InversePatch!).Success);
        }
        Assert.Equal(original, SchematicSerializer.Serialize(doc));
    }

    [Fact]
    public void A_failing_operation_leaves_the_document_as_it_was()
    {
        var doc = Divider();
        string before = SchematicSerializer.Serialize(doc);

        // Each bad operation follows a valid ADD of C1, so an unchanged snapshot shows that the
        // earlier, successful step in the same patch is rolled back too; the cases are an unknown
        // definition, the existing id R1, pin 9 on R1, the unknown component R9 and an unknown op
        // name.
        foreach (var bad in new[]
        {
            Add("R3", "std:no_such_part", "1k", 0),
            Add("R1", "std:resistor", "1k", 0),
            Connect("MID", "R1", "9", "R2", "1"),
            new PatchOperation { Op = "UPDATE_COMPONENT", Id = "R9", Value = "1k" },
            new PatchOperation { Op = "FLIP_TABLE" },
        })
        {
            var result = PatchApplier.Apply(doc, new SchematicPatchDocument { Operations = [Add("C1", "std:capacitor", "1u", 300), bad] });
            Assert.False(result.Success);
            Assert.Null(result.InversePatch);
            Assert.Equal(before, SchematicSerializer.Serialize(doc));
        }
    }

    [Fact]
    public void Connecting_a_pin_that_is_already_on_a_net_joins_the_two_nets()
    {
        var doc = Divider();
        // This CONNECT_NET names a single pin instead of a from/to pair; since R1 pin 2 is already
        // on MID, MID is folded into GND, which ends up with R1 pin 2, both R2 pins and V1's minus
        // pin, four nodes in all.
        var result = PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations = [new PatchOperation { Op = "CONNECT_NET", NetId = "GND", ComponentId = "R1", PinId = "2" }],
        });

        Assert.True(result.Success);
        Assert.DoesNotContain(doc.Nets, n => n.Id == "MID");
        Assert.Equal(4, doc.Nets.Single(n => n.Id == "GND").Nodes.Count);
        Assert.All(doc.Components.Single(c => c.Id == "R2").Pins, p => Assert.Equal("GND", p.ConnectedNetId));
    }

    [Fact]
    public void A_part_without_coordinates_is_placed_beside_its_target()
    {
        var doc = Divider();
        PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations =
            [
                new PatchOperation { Op = "ADD_COMPONENT", Id = "D1", DefinitionId = "std:led_red", RelativePlacement = new RelativePlacement { TargetComponentId = "R2", Direction = "down", GridOffset = 2 } },
            ],
        });
        // R2 sits at (200, 100); two grid steps down give (200, 140), so each step is 20 units and
        // "down" means increasing y.
        Assert.Equal(new Point2D(200, 140), doc.Components.Single(c => c.Id == "D1").Position);
    }

    [Fact]
    public void Patches_read_from_json_apply_like_built_ones()
    {
        // Keys come in camel case and in one case as "Description"; R1 has no position at all, and
        // the mpn parameter is expected to end up in the component's Mpn.
        var patch = PatchSerializer.Deserialize("""
            { "Description": "LED", "operations": [
              { "op": "ADD_COMPONENT", "id": "D1", "definitionId": "std:led_red", "position": { "x": 40, "y": 60 }, "parameters": { "mpn": "X1" } },
              { "op": "ADD_COMPONENT", "id": "R1", "definitionId": "std:resistor", "value": "330" },
              { "op": "CONNECT_NET", "netName": "DRIVE", "from": { "componentId": "R1", "pinId": "2" }, "to": { "componentId": "D1", "pinId": "anode" } } ] }
            """)!;
        var doc = new SchematicDocument();

        var result = PatchApplier.Apply(doc, patch);

        Assert.True(result.Success, result.Message);
        Assert.Equal("X1", doc.Components[0].Mpn);
        // The net is built from its name alone without an id, and the pin written as "anode" is
        // stored as "A".
        Assert.Equal([new NetNode("R1", "2"), new NetNode("D1", "A")], Assert.Single(doc.Nets).Nodes);
    }
}
