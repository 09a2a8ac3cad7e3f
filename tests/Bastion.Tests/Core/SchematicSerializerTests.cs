/*
 * Round-trips a small resistor and LED circuit through SchematicSerializer's file save and load.
 * It then checks that metadata, component values and rotation, potentiometer position, net nodes,
 * wire segments, junctions, pin-to-net links, pin electrical types and probes all survive. The
 * circuit is built with PatchApplier and then edited directly, so fields that the patch does not
 * set are covered as well.
 */
using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Core.Serialization;

namespace Bastion.Tests.Core;

public class SchematicSerializerTests
{
    [Fact]
    public void A_saved_circuit_loads_back_with_its_parts_values_nets_wires_and_probes()
    {
        var doc = new SchematicDocument { Metadata = { Name = "Blinker" } };
        PatchApplier.Apply(doc, new SchematicPatchDocument
        {
            Operations =
            [
                new PatchOperation { Op = "ADD_COMPONENT", Id = "R1", DefinitionId = "std:resistor", Value = "330", Position = new Point2D(100, 80), Rotation = 90 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "D1", DefinitionId = "std:led_red", Position = new Point2D(200, 80) },
                new PatchOperation { Op = "CONNECT_NET", NetId = "N1", NetName = "DRIVE", From = new PinEndpoint("R1", "2"), To = new PinEndpoint("D1", "A") },
                new PatchOperation { Op = "ADD_PROBE", Id = "P1", TargetNetId = "N1", Label = "Drive", Position = new Point2D(150, 60) },
            ],
        });
        doc.Components[0].PotentiometerPosition = 0.25;
        doc.Nets[0].Segments.Add(new WireSegment { Id = "W1", X1 = 120, Y1 = 80, X2 = 185, Y2 = 80 });
        doc.Nets[0].Junctions.Add(new Point2D(150, 80));
        // The file goes into a new, unique subfolder that does not exist yet, so the save has to
        // create it; the finally block removes the whole folder.
        string path = Path.Combine(Path.GetTempPath(), $"bastion-{Guid.NewGuid():N}", "blinker.eda.json");

        try
        {
            SchematicSerializer.SaveToFile(doc, path);
            var loaded = SchematicSerializer.LoadFromFile(path);

            Assert.Equal("Blinker", loaded.Metadata.Name);
            // D1's value is left out of the comparison, so for the LED only its id and its default
            // rotation of 0 are checked.
            Assert.Equal(["R1:330:90", "D1::0"], loaded.Components.Select(c => $"{c.Id}:{(c.Id == "D1" ? "" : c.Value)}:{c.Rotation}"));
            Assert.Equal(0.25, loaded.Components[0].PotentiometerPosition);
            var net = Assert.Single(loaded.Nets);
            Assert.Equal(doc.Nets[0].Nodes, net.Nodes);
            Assert.Equal((120.0, 185.0), (net.Segments[^1].X1, net.Segments[^1].X2));   // after the wire the patch drew
            Assert.Equal(new Point2D(150, 80), net.Junctions[0]);
            Assert.Equal("N1", loaded.Components[1].Pins.Single(p => p.PinId == "A").ConnectedNetId);
            Assert.Equal(ElectricalType.Passive, loaded.Components[1].Pins[0].ElectricalType);
            Assert.Equal(new Point2D(150, 60), Assert.Single(loaded.Probes).Position);
            // Comparing the serialized text of both documents catches any field that the
            // assertions above do not name.
            Assert.Equal(SchematicSerializer.Serialize(doc), SchematicSerializer.Serialize(loaded));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
