using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Core.Pcb;

namespace Bastion.Tests.Pcb;

public class PcbBuilderTests
{
    /// <summary>A 555 LED blinker, built through the patch engine as the AI and MCP tools do.</summary>
    private static SchematicDocument Blinker()
    {
        var doc = new SchematicDocument { Metadata = { Name = "Blinker" } };
        var ops = new List<PatchOperation>();
        void Add(string id, string def) => ops.Add(new PatchOperation { Op = "ADD_COMPONENT", Id = id, DefinitionId = def, Position = new Point2D(0, 0) });
        // Joins the first pin to each of the others, so n pins give n − 1 CONNECT_NET operations
        // under one net name.
        void Net(string name, params string[] pins)
        {
            foreach (var pin in pins.Skip(1))
                ops.Add(new PatchOperation
                {
                    Op = "CONNECT_NET", NetName = name,
                    From = new PinEndpoint(pins[0].Split('.')[0], pins[0].Split('.')[1]),
                    To = new PinEndpoint(pin.Split('.')[0], pin.Split('.')[1]),
                });
        }
        Add("V1", "std:dc_voltage_source"); Add("U1", "std:ne555"); Add("R1", "std:resistor");
        Add("R2", "std:resistor"); Add("R3", "std:resistor"); Add("C1", "std:capacitor");
        Add("C2", "std:capacitor"); Add("D1", "std:led_red"); Add("G1", "std:ground");
        Net("VCC", "V1.+", "U1.VCC", "U1.RST", "R1.1");
        Net("DIS", "R1.2", "U1.DISCH", "R2.1");
        Net("THR", "R2.2", "U1.THRES", "U1.TRIG", "C1.1");
        Net("GND", "V1.-", "U1.GND", "C1.2", "C2.2", "D1.K", "G1.GND");
        Net("CV", "U1.CV", "C2.1");
        Net("OUT", "U1.OUT", "R3.1");
        Net("LED", "R3.2", "D1.A");
        var result = PatchApplier.Apply(doc, new SchematicPatchDocument { Description = "blinker", Operations = ops });
        Assert.True(result.Success, result.Message);
        return doc;
    }

    /// <summary>Nets with pads on two or more footprints: the ones the router must join.</summary>
    private static List<string> RoutableNets(PcbBoard board) => board.Pads().Where(p => p.NetId != null)
        .GroupBy(p => p.NetId!).Where(g => g.Count() > 1).Select(g => g.Key).ToList();

    [Fact]
    public void Build_PutsEveryPadOnItsNetAndRoutesEveryNet()
    {
        var doc = Blinker();
        var gnd = doc.Nets.Single(n => n.Name == "GND");
        // Only GND gets the wider trace. Every other net keeps the 0.25 mm default checked below.
        gnd.TraceWidthMm = 0.6;

        var board = PcbBuilder.Build(doc);

        // The ground symbol has no package; every other part does.
        Assert.Equal(["C1", "C2", "D1", "R1", "R2", "R3", "U1", "V1"], board.Parts.Select(p => p.ComponentId).Order());
        foreach (var part in board.Parts)
        {
            var comp = doc.Components.Single(c => c.Id == part.ComponentId);
            foreach (var pin in comp.Pins)
            {
                // Single requires each pin to map to exactly one pad of its footprint.
                var pad = part.PadPins.Single(kv => kv.Value == pin.PinId).Key;
                Assert.Equal(pin.ConnectedNetId, part.PadNets[pad]);
            }
        }
        // Pad 8 is the 555's supply pin.
        Assert.Equal("VCC", board.NetNames[board.Parts.Single(p => p.ComponentId == "U1").PadNets["8"]]);
        Assert.Equal(7, RoutableNets(board).Count);
        // All seven nets (VCC, DIS, THR, GND, CV, OUT, LED) join two or more pads, and each one is
        // routed.
        Assert.Equal(7, board.Connections);
        Assert.Empty(board.Violations);
        Assert.All(board.Traces, t => Assert.Equal(t.NetId == gnd.Id ? 0.6 : 0.25, t.Width));
        // No part overlaps another and all stay on the board.
        Assert.All(board.Parts, p => Assert.InRange(p.X + p.CourtyardWidth / 2, 0, board.Width));
    }

    [Fact]
    public void GerberPackage_WritesEveryLayerFileAndTheArchive()
    {
        var board = PcbBuilder.Build(Blinker());
        var dir = Path.Combine(Path.GetTempPath(), "bastion-pcb-" + Guid.NewGuid().ToString("N"));
        try
        {
            var (folder, archive) = GerberExporter.WritePackage(board, dir, "blinker");

            // Ordinal order keeps the expected list fixed on any culture. Upper case sorts before
            // lower, so "PTH" comes before "pick_and_place".
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
            Assert.Equal(["blinker-B_Cu.gbl", "blinker-B_Mask.gbs", "blinker-Edge_Cuts.gm1", "blinker-F_Cu.gtl",
                "blinker-F_Mask.gts", "blinker-F_Silkscreen.gto", "blinker-PTH.drl", "blinker-pick_and_place.csv",
                "blinker-preview.svg"], files);
            using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
            // The archive holds exactly the files written to the folder.
            Assert.Equal(files.Length, zip.Entries.Count);
            var top = File.ReadAllText(Path.Combine(folder, "blinker-F_Cu.gtl"));
            // The X2 file-function attribute marks the top copper layer, and D01 shows that copper
            // is actually drawn.
            Assert.Contains("%TF.FileFunction,Copper,L1,Top*%", top);
            Assert.Contains("D01*", top);
            // The header's two pins and every via are drilled.
            var drill = File.ReadAllLines(Path.Combine(folder, "blinker-PTH.drl"));
            Assert.Equal(2 + board.Vias.Count, drill.Count(l => l.StartsWith('X')));
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    [Fact]
    public void EditSession_LockedPartStaysThroughAutoPlaceInsideAFixedOutline()
    {
        var session = new PcbEditSession(Blinker());
        // A fixed 40 × 40 outline means auto-placement must fit around R3 without growing the
        // board.
        session.SetOutline(40, 40);
        Assert.True(session.Move("R3", 33, 33));
        Assert.True(session.ToggleLock("R3"));

        session.AutoPlace();

        var r3 = session.Part("R3")!;
        Assert.Equal((33.0, 33.0, true), (r3.X, r3.Y, r3.Locked));
        Assert.Equal((40.0, 40.0, true), (session.Board.Width, session.Board.Height, session.Board.FixedOutline));
        // Only the locked part stays in the layout; the rest are placed again.
        Assert.Equal(["R3"], session.Layout.Parts.Keys);
        // The re-packed parts make room for the locked one and every net still gets routed.
        Assert.Empty(session.Board.Violations);
        Assert.Equal(RoutableNets(session.Board).Count, session.Board.Connections);
    }

    [Fact]
    public void EditSession_MoveKeepsTheTracesOfNetsItDidNotTouch()
    {
        var session = new PcbEditSession(Blinker());
        var before = session.Board;
        var r3 = session.Part("R3")!;
        var moved = r3.PadNets.Values.ToHashSet();

        // This moves R3 5 mm past the right edge. With no Edge violation afterwards, the board
        // grows to take it in.
        Assert.True(session.Move("R3", before.Width + 5, r3.Y));

        var after = session.Board;
        // R3 sits on OUT and LED, so only those two of the seven nets are rerouted.
        Assert.Equal((5, 2), (after.KeptNets, after.ReroutedNets));
        foreach (var net in RoutableNets(after).Where(n => !moved.Contains(n)))
            Assert.Equal(before.Traces.Where(t => t.NetId == net), after.Traces.Where(t => t.NetId == net));
        Assert.Empty(after.Violations);
        // A full re-route starts over.
        session.RerouteAll();
        Assert.Equal((0, 7), (session.Board.KeptNets, session.Board.ReroutedNets));
    }

    [Fact]
    public void Build_ReportsOverlapsPartsOffTheBoardAndNetsItCannotRoute()
    {
        var doc = Blinker();
        // fixOutline keeps the width, so D1 placed 10 mm past it lies off the board instead of
        // widening it.
        var layout = PcbLayout.FromBoard(PcbBuilder.Build(doc), fixOutline: true);
        // R1 placed exactly on C1 gives both an Overlap and a Clearance violation.
        layout.Parts["R1"] = new PartPlacement { X = layout.Parts["C1"].X, Y = layout.Parts["C1"].Y };
        layout.Parts["D1"] = new PartPlacement { X = layout.Width!.Value + 10, Y = 5 };

        var board = PcbBuilder.Build(doc, layout: layout);

        Assert.Contains(board.Violations, v => v.Kind == "Overlap" && v.Message.Contains("R1") && v.Message.Contains("C1"));
        Assert.Contains(board.Violations, v => v.Kind == "Clearance");
        Assert.Contains(board.Violations, v => v.Kind == "Edge" && v.Message.Contains("D1"));
        var led = doc.Nets.Single(n => n.Name == "LED").Id;
        Assert.DoesNotContain(board.Traces, t => t.NetId == led);
        Assert.Contains(board.Violations, v => v.Kind == "Unrouted" && v.Message.Contains("LED"));
        // The note names the unconnected pad by part and pad number, not by the pin name.
        Assert.Contains(board.Notes, n => n.Contains("LED") && n.Contains("D1.1"));
    }
}
