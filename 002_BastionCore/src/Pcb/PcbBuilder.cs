using Bastion.Core.Models;

namespace Bastion.Core.Pcb;

/// <summary>
/// Turns a schematic into a routed two-layer board. Parts the layout pins keep their spot, the
/// rest are packed next to the parts they share nets with. Every net is first tried with cheap
/// straight, L and Z patterns; the <see cref="MazeRouter"/> only handles the connections those
/// miss, because a grid search per connection is far slower than a handful of pattern checks.
/// What cannot be routed or breaks a rule is reported on the board instead of thrown, so the
/// editor and the export can still show and write the rest.
/// </summary>
public static class PcbBuilder
{
    /// <summary>Free space around auto-placed courtyards so traces can pass between parts.</summary>
    private const double PartGap = 2.0;
    /// <summary>Space between the outermost courtyards and the board edge.</summary>
    private const double Margin = 2.0;
    private const double Eps = 1e-6;

    /// <summary>A pad or via outline: circles use the smaller side as diameter.</summary>
    private readonly record struct Blob(double X, double Y, double W, double H, bool Circle)
    {
        public static Blob Of(BoardPad p) => new(p.X, p.Y, p.Width, p.Height, p.Shape == PadShape.Circle);
        public static Blob Of(Via v) => new(v.X, v.Y, v.Diameter, v.Diameter, true);
        public double R => Math.Min(W, H) / 2;
    }

    /// <param name="edgeClearance">Minimum copper-to-board-edge spacing in millimetres.</param>
    /// <param name="layout">Manual placements and outline; the document's stored layout when null.</param>
    /// <param name="previous">A board built before; its traces are kept for nets whose pads did not change.</param>
    public static PcbBoard Build(SchematicDocument doc, double traceWidth = 0.25, double clearance = 0.2,
        double edgeClearance = 0.4, PcbLayout? layout = null, PcbBoard? previous = null)
    {
        layout ??= doc.PcbLayout;
        var board = new PcbBoard
        {
            Name = string.IsNullOrWhiteSpace(doc.Metadata?.Name) ? "board" : doc.Metadata.Name,
            TraceWidth = layout?.TraceWidth ?? traceWidth,
            Clearance = layout?.Clearance ?? clearance,
            EdgeClearance = edgeClearance,
        };
        foreach (var net in doc.Nets)
        {
            board.NetNames[net.Id] = string.IsNullOrWhiteSpace(net.Name) ? net.Id : net.Name;
            if (net.TraceWidthMm is > 0) board.NetWidths[net.Id] = net.TraceWidthMm.Value;
        }

        CreateParts(doc, board, layout);
        FindConflicts(doc, board);
        Place(board, layout);

        var pads = board.Pads().ToList();
        var nets = pads.Where(p => p.NetId != null).GroupBy(p => p.NetId!)
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        foreach (var id in nets.Keys) board.NetNames.TryAdd(id, id);

        var toRoute = new List<string>();
        foreach (var (id, netPads) in nets)
        {
            if (previous != null && Keep(board, previous, id, netPads, pads)) board.KeptNets++;
            else toRoute.Add(id);
        }
        board.ReroutedNets = toRoute.Count;
        Route(board, pads, nets, toRoute);
        Check(board, pads, nets);
        return board;
    }

    /// <summary>Gives every physical part its footprint and the net and pin behind each pad.</summary>
    private static void CreateParts(SchematicDocument doc, PcbBoard board, PcbLayout? layout)
    {
        // Net.Nodes backs up pins whose ConnectedNetId was never set.
        var nodeNets = new Dictionary<(string, string), string>();
        foreach (var net in doc.Nets)
            foreach (var node in net.Nodes)
                nodeNets.TryAdd((node.ComponentId, node.PinId), net.Id);

        foreach (var comp in doc.Components)
        {
            var fp = FootprintLibrary.For(comp);
            if (fp == null) continue;
            var part = new PlacedPart { ComponentId = comp.Id, Value = comp.Value, Footprint = fp };
            // A pad named like a pin id takes that pin; the rest pair up in order.
            var pins = comp.Pins.ToList();
            var open = new List<FootprintPad>();
            foreach (var pad in fp.Pads)
            {
                var pin = pins.FirstOrDefault(p => p.PinId == pad.Name);
                if (pin == null) { open.Add(pad); continue; }
                pins.Remove(pin);
                Assign(part, pad, pin, comp, nodeNets);
            }
            for (var i = 0; i < open.Count && i < pins.Count; i++)
                Assign(part, open[i], pins[i], comp, nodeNets);

            if (layout != null && layout.Parts.TryGetValue(comp.Id, out var pl))
            {
                part.X = pl.X;
                part.Y = pl.Y;
                part.Rotation = (pl.Rotation % 360 + 360) % 360;
                part.Locked = pl.Locked;
            }
            board.Parts.Add(part);
        }
    }

    private static void Assign(PlacedPart part, FootprintPad pad, PinInstance pin, ComponentInstance comp,
        Dictionary<(string, string), string> nodeNets)
    {
        part.PadPins[pad.Name] = pin.PinId;
        var net = pin.ConnectedNetId ?? (nodeNets.TryGetValue((comp.Id, pin.PinId), out var n) ? n : null);
        if (net != null) part.PadNets[pad.Name] = net;
    }

    /// <summary>
    /// Two or more push-pull outputs on one net fight each other on the real board. Power outputs
    /// are left out: the ground symbol and every source's negative pin are typed as such, so
    /// sources in series or beside a ground symbol are normal.
    /// </summary>
    private static void FindConflicts(SchematicDocument doc, PcbBoard board)
    {
        var drivers = doc.Components
            .SelectMany(c => c.Pins.Where(p => p.ElectricalType == ElectricalType.Output)
                .Select(p => (Comp: c.Id, Pin: p, Net: p.ConnectedNetId ?? doc.Nets
                    .FirstOrDefault(n => n.Nodes.Contains(new NetNode(c.Id, p.PinId)))?.Id)))
            .Where(d => d.Net != null)
            .GroupBy(d => d.Net!);
        foreach (var g in drivers.Where(g => g.Count() > 1))
        {
            board.ConflictedNets.Add(g.Key);
            board.Notes.Add($"Net {NameOf(board, g.Key)} has {g.Count()} drivers: " +
                            string.Join(", ", g.Select(d => $"{d.Comp}.{d.Pin.Name}")));
        }
    }

    private static string NameOf(PcbBoard board, string netId) =>
        board.NetNames.TryGetValue(netId, out var n) ? n : netId;

    // --- Placement ---------------------------------------------------------------------------

    /// <summary>
    /// Packs the parts without a manual placement one by one, strongest-connected first, each on
    /// the free 1 mm grid spot closest to the parts it shares nets with. An automatic outline then
    /// wraps everything; a fixed one keeps its size and flags whatever does not fit.
    /// </summary>
    private static void Place(PcbBoard board, PcbLayout? layout)
    {
        var pinned = board.Parts.Where(p => layout?.Parts.ContainsKey(p.ComponentId) == true).ToList();
        var free = board.Parts.Except(pinned).ToList();
        double? fixedW = layout?.Width, fixedH = layout?.Height;
        board.FixedOutline = fixedW != null || fixedH != null;

        // Shared nets between parts weigh how close they should sit.
        var weight = new Dictionary<(PlacedPart, PlacedPart), int>();
        foreach (var a in board.Parts)
            foreach (var b in board.Parts)
                if (a != b)
                {
                    var w = a.PadNets.Values.Distinct().Count(n => b.PadNets.ContainsValue(n));
                    if (w > 0) weight[(a, b)] = w;
                }
        int W(PlacedPart a, PlacedPart b) => weight.TryGetValue((a, b), out var w) ? w : 0;

        var placed = new List<PlacedPart>(pinned);
        var order = new List<PlacedPart>();
        var left = new List<PlacedPart>(free);
        while (left.Count > 0)
        {
            var next = left.OrderByDescending(p => placed.Concat(order).Sum(q => W(p, q)))
                .ThenByDescending(p => board.Parts.Sum(q => W(p, q)))
                .ThenByDescending(p => p.CourtyardWidth * p.CourtyardHeight).First();
            order.Add(next);
            left.Remove(next);
        }

        var area = free.Sum(p => (p.CourtyardWidth + PartGap) * (p.CourtyardHeight + PartGap));
        var side = Math.Sqrt(area) * 1.25 + 2 * Margin;
        var areaW = fixedW ?? Math.Max(side, free.Select(p => p.CourtyardWidth + 2 * Margin + 1).DefaultIfEmpty(0).Max());
        var areaH = fixedH ?? side;
        var outside = 0.0;
        foreach (var part in order)
        {
            (double X, double Y)? spot;
            // A free height grows until the part fits; a part wider than a fixed width never will.
            while ((spot = FindSpot(part, placed, areaW, areaH, W)) == null && fixedH == null &&
                   part.CourtyardWidth + 2 * Margin + 1 <= areaW)
                areaH += 5;
            if (spot is { } s) { part.X = s.X; part.Y = s.Y; }
            else
            {
                // Parked beside the fixed outline so the user can still see and drag it in.
                part.X = PcbEditSession.Snap(areaW + Margin + part.CourtyardWidth / 2);
                part.Y = PcbEditSession.Snap(outside + part.CourtyardHeight / 2);
                outside += part.CourtyardHeight + PartGap;
                board.Notes.Add($"{part.ComponentId} does not fit inside the fixed outline.");
            }
            placed.Add(part);
        }

        var right = board.Parts.Select(p => p.X + p.CourtyardWidth / 2).DefaultIfEmpty(0).Max();
        var top = board.Parts.Select(p => p.Y + p.CourtyardHeight / 2).DefaultIfEmpty(0).Max();
        board.Width = fixedW ?? Math.Max(10, Math.Ceiling(right + Margin));
        board.Height = fixedH ?? Math.Max(10, Math.Ceiling(top + Margin));
    }

    private static (double X, double Y)? FindSpot(PlacedPart part, List<PlacedPart> placed, double areaW, double areaH,
        Func<PlacedPart, PlacedPart, int> weight)
    {
        var partners = placed.Select(q => (q, w: weight(part, q))).Where(t => t.w > 0).ToList();
        double hw = part.CourtyardWidth / 2, hh = part.CourtyardHeight / 2;
        (double X, double Y)? best = null;
        var bestScore = double.MaxValue;
        for (var y = Math.Ceiling((Margin + hh) * 2) / 2; y + hh <= areaH - Margin + Eps; y += 1)
            for (var x = Math.Ceiling((Margin + hw) * 2) / 2; x + hw <= areaW - Margin + Eps; x += 1)
            {
                // Near the partners first; among equals, towards the origin to keep the board small.
                var score = partners.Sum(t => t.w * (Math.Abs(x - t.q.X) + Math.Abs(y - t.q.Y))) + 0.1 * (x + y);
                if (score >= bestScore) continue;
                if (placed.Any(q => Math.Abs(x - q.X) < hw + q.CourtyardWidth / 2 + PartGap - Eps &&
                                    Math.Abs(y - q.Y) < hh + q.CourtyardHeight / 2 + PartGap - Eps))
                    continue;
                best = (x, y);
                bestScore = score;
            }
        return best;
    }

    // --- Keeping previous routes --------------------------------------------------------------

    /// <summary>
    /// Keeps a net's previous copper when its pads sit exactly where they were, the rules did not
    /// change, the old copper still joins every pad and nothing foreign moved into it.
    /// </summary>
    private static bool Keep(PcbBoard board, PcbBoard previous, string netId, List<BoardPad> netPads, List<BoardPad> pads)
    {
        if (Math.Abs(previous.Clearance - board.Clearance) > Eps ||
            Math.Abs(previous.EdgeClearance - board.EdgeClearance) > Eps ||
            Math.Abs(previous.WidthFor(netId) - board.WidthFor(netId)) > Eps)
            return false;
        var before = previous.Pads().Where(p => p.NetId == netId).ToList();
        if (before.Count != netPads.Count || before.Any(b => !netPads.Any(n => n == b))) return false;
        var traces = previous.Traces.Where(t => t.NetId == netId).ToList();
        var vias = previous.Vias.Where(v => v.NetId == netId).ToList();
        if (Groups(netPads, traces, vias).Count > 1) return false;

        var edge = board.EdgeClearance;
        foreach (var t in traces)
        {
            var hw = t.Width / 2;
            if (Math.Min(t.X1, t.X2) - hw < edge - Eps || Math.Min(t.Y1, t.Y2) - hw < edge - Eps ||
                Math.Max(t.X1, t.X2) + hw > board.Width - edge + Eps || Math.Max(t.Y1, t.Y2) + hw > board.Height - edge + Eps)
                return false;
            if (pads.Any(p => p.NetId != netId && p.OnLayer(t.Layer) &&
                              SegBlob(t.X1, t.Y1, t.X2, t.Y2, Blob.Of(p)) - hw < board.Clearance - Eps))
                return false;
        }
        if (vias.Any(v => pads.Any(p => p.NetId != netId && BlobBlob(Blob.Of(v), Blob.Of(p)) < board.Clearance - Eps)))
            return false;
        board.Traces.AddRange(traces);
        board.Vias.AddRange(vias);
        return true;
    }

    // --- Routing ----------------------------------------------------------------------------

    private static void Route(PcbBoard board, List<BoardPad> pads, Dictionary<string, List<BoardPad>> nets, List<string> toRoute)
    {
        // Short nets first: they have the fewest ways around obstacles.
        var order = toRoute.OrderBy(id => Span(nets[id])).ThenBy(id => id, StringComparer.Ordinal).ToList();
        var missed = new List<(string Net, BoardPad A, BoardPad B)>();
        foreach (var id in order)
            foreach (var (a, b) in SpanningTree(nets[id]))
                if (!Pattern(board, pads, id, a, b)) missed.Add((id, a, b));
        if (missed.Count == 0) return;

        var maze = new MazeRouter(board);
        foreach (var g in board.Traces.GroupBy(t => t.NetId))
            maze.Occupy(g, board.Vias.Where(v => v.NetId == g.Key), g.Key);
        foreach (var (id, a, b) in missed)
        {
            if (maze.Route(a, b, id) is not { } route) continue;
            var traces = Simplify(route.Points, route.Layers, board.WidthFor(id), id);
            board.Traces.AddRange(traces);
            board.Vias.AddRange(route.Vias);
            maze.Occupy(traces, route.Vias, id);
        }
    }

    private static double Span(List<BoardPad> pads) =>
        pads.Max(p => p.X) - pads.Min(p => p.X) + pads.Max(p => p.Y) - pads.Min(p => p.Y);

    /// <summary>Prim's tree over Manhattan distance: the shortest set of pad-to-pad connections.</summary>
    private static List<(BoardPad, BoardPad)> SpanningTree(List<BoardPad> pads)
    {
        var edges = new List<(BoardPad, BoardPad)>();
        var inTree = new List<BoardPad> { pads[0] };
        var rest = pads.Skip(1).ToList();
        while (rest.Count > 0)
        {
            var (a, b) = inTree.SelectMany(t => rest.Select(r => (t, r)))
                .MinBy(e => Math.Abs(e.t.X - e.r.X) + Math.Abs(e.t.Y - e.r.Y));
            edges.Add((a, b));
            inTree.Add(b);
            rest.Remove(b);
        }
        return edges;
    }

    /// <summary>
    /// Tries a straight line, two L shapes and two Z shapes on the top layer, then on the bottom
    /// when both pads go through the board, and lays the first one that keeps clear.
    /// </summary>
    private static bool Pattern(PcbBoard board, List<BoardPad> pads, string netId, BoardPad a, BoardPad b)
    {
        double mx = PcbEditSession.Snap((a.X + b.X) / 2), my = PcbEditSession.Snap((a.Y + b.Y) / 2);
        var shapes = new List<(double X, double Y)[]>();
        if (Math.Abs(a.X - b.X) < Eps || Math.Abs(a.Y - b.Y) < Eps) shapes.Add([(a.X, a.Y), (b.X, b.Y)]);
        shapes.Add([(a.X, a.Y), (b.X, a.Y), (b.X, b.Y)]);
        shapes.Add([(a.X, a.Y), (a.X, b.Y), (b.X, b.Y)]);
        shapes.Add([(a.X, a.Y), (mx, a.Y), (mx, b.Y), (b.X, b.Y)]);
        shapes.Add([(a.X, a.Y), (a.X, my), (b.X, my), (b.X, b.Y)]);
        var width = board.WidthFor(netId);
        var layers = a.IsThroughHole && b.IsThroughHole ? new[] { PcbLayer.Top, PcbLayer.Bottom } : new[] { PcbLayer.Top };
        foreach (var layer in layers)
            foreach (var pts in shapes)
            {
                var segs = new List<TraceSegment>();
                for (var i = 1; i < pts.Length; i++)
                    if (Math.Abs(pts[i].X - pts[i - 1].X) + Math.Abs(pts[i].Y - pts[i - 1].Y) > Eps)
                        segs.Add(new TraceSegment(layer, pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y, width, netId));
                if (segs.All(s => Clear(board, pads, s)))
                {
                    board.Traces.AddRange(segs);
                    return true;
                }
            }
        return false;
    }

    /// <summary>True when the segment stays on the board and a full clearance away from foreign copper.</summary>
    private static bool Clear(PcbBoard board, List<BoardPad> pads, TraceSegment s)
    {
        double hw = s.Width / 2, edge = board.EdgeClearance + hw, c = board.Clearance - Eps;
        if (Math.Min(s.X1, s.X2) < edge - Eps || Math.Min(s.Y1, s.Y2) < edge - Eps ||
            Math.Max(s.X1, s.X2) > board.Width - edge + Eps || Math.Max(s.Y1, s.Y2) > board.Height - edge + Eps)
            return false;
        foreach (var p in pads)
            if (p.NetId != s.NetId && p.OnLayer(s.Layer) && SegBlob(s.X1, s.Y1, s.X2, s.Y2, Blob.Of(p)) - hw < c)
                return false;
        foreach (var v in board.Vias)
            if (v.NetId != s.NetId && SegBlob(s.X1, s.Y1, s.X2, s.Y2, Blob.Of(v)) - hw < c)
                return false;
        foreach (var t in board.Traces)
            if (t.NetId != s.NetId && t.Layer == s.Layer &&
                SegSeg(s.X1, s.Y1, s.X2, s.Y2, t.X1, t.Y1, t.X2, t.Y2) - hw - t.Width / 2 < c)
                return false;
        return true;
    }

    /// <summary>The maze router returns one point per grid step; merges runs in one direction and layer.</summary>
    private static List<TraceSegment> Simplify(List<(double X, double Y)> pts, List<PcbLayer> layers, double width, string netId)
    {
        var result = new List<TraceSegment>();
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            var (x1, y1) = pts[i];
            var (x2, y2) = pts[i + 1];
            if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) < Eps) continue;
            if (result.Count > 0 && result[^1] is var last && last.Layer == layers[i] &&
                Math.Abs(last.X2 - x1) < Eps && Math.Abs(last.Y2 - y1) < Eps &&
                Math.Abs((last.X2 - last.X1) * (y2 - y1) - (last.Y2 - last.Y1) * (x2 - x1)) < Eps &&
                (last.X2 - last.X1) * (x2 - x1) + (last.Y2 - last.Y1) * (y2 - y1) > 0)
                result[^1] = last with { X2 = x2, Y2 = y2 };
            else
                result.Add(new TraceSegment(layers[i], x1, y1, x2, y2, width, netId));
        }
        return result;
    }

    // --- Design-rule check ------------------------------------------------------------------

    /// <summary>
    /// Reports unjoined nets, copper closer than the clearance, copper off the board and
    /// overlapping parts. Every rule is re-checked on the finished board, since manual placement
    /// and kept routes can break what the routers themselves never would.
    /// </summary>
    private static void Check(PcbBoard board, List<BoardPad> pads, Dictionary<string, List<BoardPad>> nets)
    {
        foreach (var (id, netPads) in nets)
        {
            var groups = Groups(netPads, board.Traces.Where(t => t.NetId == id).ToList(),
                board.Vias.Where(v => v.NetId == id).ToList());
            if (groups.Count < 2) continue;
            var text = string.Join(" | ", groups.Select(g => string.Join(", ", g.Select(p => $"{p.ComponentId}.{p.PadName}"))));
            board.Notes.Add($"Net {NameOf(board, id)} could not be routed completely; unjoined groups: {text}");
            board.Violations.Add(new DrcViolation("Unrouted", $"net {NameOf(board, id)} is split into {groups.Count} groups"));
        }

        var c = board.Clearance - Eps;
        string Who(string? net) => net == null ? "unconnected" : NameOf(board, net);
        // The description is only built for a real violation; most pairs are far apart.
        void Close(double gap, string? n1, string? n2, Func<string> what)
        {
            if (gap < c && (n1 == null || n1 != n2))
                board.Violations.Add(new DrcViolation("Clearance",
                    $"{what()} of {Who(n1)} and {Who(n2)} are {Math.Max(0, gap):0.###} mm apart (minimum {board.Clearance:0.###} mm)"));
        }
        static string Pad(BoardPad p) => $"pad {p.ComponentId}.{p.PadName}";
        for (var i = 0; i < pads.Count; i++)
            for (var j = i + 1; j < pads.Count; j++)
            {
                // Every pad is on the top layer, so any two pads can touch.
                BoardPad a = pads[i], b = pads[j];
                Close(BlobBlob(Blob.Of(a), Blob.Of(b)), a.NetId, b.NetId, () => $"{Pad(a)} and {Pad(b)}");
            }
        var traces = board.Traces;
        for (var i = 0; i < traces.Count; i++)
        {
            var t = traces[i];
            foreach (var p in pads.Where(p => p.OnLayer(t.Layer)))
                Close(SegBlob(t.X1, t.Y1, t.X2, t.Y2, Blob.Of(p)) - t.Width / 2, t.NetId, p.NetId, () => $"a trace and {Pad(p)}");
            foreach (var v in board.Vias)
                Close(SegBlob(t.X1, t.Y1, t.X2, t.Y2, Blob.Of(v)) - t.Width / 2, t.NetId, v.NetId, () => "a trace and a via");
            for (var j = i + 1; j < traces.Count; j++)
            {
                var u = traces[j];
                if (u.Layer == t.Layer)
                    Close(SegSeg(t.X1, t.Y1, t.X2, t.Y2, u.X1, u.Y1, u.X2, u.Y2) - t.Width / 2 - u.Width / 2,
                        t.NetId, u.NetId, () => "traces");
            }
        }
        for (var i = 0; i < board.Vias.Count; i++)
        {
            var v = board.Vias[i];
            foreach (var p in pads)
                Close(BlobBlob(Blob.Of(v), Blob.Of(p)), v.NetId, p.NetId, () => $"a via and {Pad(p)}");
            for (var j = i + 1; j < board.Vias.Count; j++)
            {
                var w = board.Vias[j];
                Close(BlobBlob(Blob.Of(v), Blob.Of(w)), v.NetId, w.NetId, () => "vias");
            }
        }

        var edge = board.EdgeClearance - Eps;
        foreach (var part in board.Parts)
        {
            var off = pads.Where(p => p.ComponentId == part.ComponentId).Any(p =>
                p.X - p.Width / 2 < edge || p.Y - p.Height / 2 < edge ||
                p.X + p.Width / 2 > board.Width - edge || p.Y + p.Height / 2 > board.Height - edge);
            if (off)
                board.Violations.Add(new DrcViolation("Edge",
                    $"{part.ComponentId} has copper outside the board or closer than {board.EdgeClearance:0.###} mm to its edge"));
        }
        for (var i = 0; i < board.Parts.Count; i++)
            for (var j = i + 1; j < board.Parts.Count; j++)
            {
                PlacedPart a = board.Parts[i], b = board.Parts[j];
                if (Math.Abs(a.X - b.X) < (a.CourtyardWidth + b.CourtyardWidth) / 2 - Eps &&
                    Math.Abs(a.Y - b.Y) < (a.CourtyardHeight + b.CourtyardHeight) / 2 - Eps)
                    board.Violations.Add(new DrcViolation("Overlap", $"{a.ComponentId} and {b.ComponentId} overlap"));
            }
    }

    /// <summary>
    /// Splits a net's pads into the groups its copper actually joins: a trace end touching a pad,
    /// a via or another trace of the same layer joins them.
    /// </summary>
    private static List<List<BoardPad>> Groups(List<BoardPad> pads, List<TraceSegment> traces, List<Via> vias)
    {
        int np = pads.Count, nt = traces.Count;
        var parent = Enumerable.Range(0, np + nt + vias.Count).ToArray();
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        void Join(int a, int b) => parent[Find(a)] = Find(b);
        for (var i = 0; i < nt; i++)
        {
            var t = traces[i];
            (double X, double Y)[] ends = [(t.X1, t.Y1), (t.X2, t.Y2)];
            for (var p = 0; p < np; p++)
                if (pads[p].OnLayer(t.Layer) && ends.Any(e => BlobPoint(Blob.Of(pads[p]), e.X, e.Y) <= Eps))
                    Join(i + np, p);
            for (var v = 0; v < vias.Count; v++)
                if (ends.Any(e => BlobPoint(Blob.Of(vias[v]), e.X, e.Y) <= Eps))
                    Join(i + np, np + nt + v);
            for (var j = i + 1; j < nt; j++)
            {
                var u = traces[j];
                if (u.Layer != t.Layer) continue;
                if (ends.Any(e => PointSeg(e.X, e.Y, u.X1, u.Y1, u.X2, u.Y2) <= u.Width / 2) ||
                    PointSeg(u.X1, u.Y1, t.X1, t.Y1, t.X2, t.Y2) <= t.Width / 2 ||
                    PointSeg(u.X2, u.Y2, t.X1, t.Y1, t.X2, t.Y2) <= t.Width / 2)
                    Join(i + np, j + np);
            }
        }
        for (var v = 0; v < vias.Count; v++)
            for (var p = 0; p < np; p++)
                if (BlobPoint(Blob.Of(pads[p]), vias[v].X, vias[v].Y) <= Eps)
                    Join(np + nt + v, p);
        return pads.Select((p, i) => (p, root: Find(i))).GroupBy(t => t.root)
            .Select(g => g.Select(t => t.p).ToList()).ToList();
    }

    // --- Geometry ---------------------------------------------------------------------------

    private static double PointSeg(double px, double py, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
        var u = len2 < 1e-12 ? 0 : Math.Clamp(((px - x1) * dx + (py - y1) * dy) / len2, 0, 1);
        return Math.Sqrt((px - x1 - u * dx) * (px - x1 - u * dx) + (py - y1 - u * dy) * (py - y1 - u * dy));
    }

    private static double SegSeg(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        static double Cross(double ox, double oy, double px, double py, double qx, double qy) =>
            (px - ox) * (qy - oy) - (py - oy) * (qx - ox);
        double d1 = Cross(cx, cy, dx, dy, ax, ay), d2 = Cross(cx, cy, dx, dy, bx, by);
        double d3 = Cross(ax, ay, bx, by, cx, cy), d4 = Cross(ax, ay, bx, by, dx, dy);
        if ((d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0)) return 0;
        return Math.Min(Math.Min(PointSeg(ax, ay, cx, cy, dx, dy), PointSeg(bx, by, cx, cy, dx, dy)),
                        Math.Min(PointSeg(cx, cy, ax, ay, bx, by), PointSeg(dx, dy, ax, ay, bx, by)));
    }

    /// <summary>Distance from a point to a pad or via outline; zero inside.</summary>
    private static double BlobPoint(Blob b, double x, double y)
    {
        if (b.Circle) return Math.Max(0, Math.Sqrt((x - b.X) * (x - b.X) + (y - b.Y) * (y - b.Y)) - b.R);
        double gx = Math.Max(0, Math.Abs(x - b.X) - b.W / 2), gy = Math.Max(0, Math.Abs(y - b.Y) - b.H / 2);
        return Math.Sqrt(gx * gx + gy * gy);
    }

    private static double SegBlob(double x1, double y1, double x2, double y2, Blob b)
    {
        if (b.Circle) return Math.Max(0, PointSeg(b.X, b.Y, x1, y1, x2, y2) - b.R);
        if (BlobPoint(b, x1, y1) <= 0) return 0;
        double l = b.X - b.W / 2, r = b.X + b.W / 2, lo = b.Y - b.H / 2, hi = b.Y + b.H / 2;
        return Math.Min(Math.Min(SegSeg(x1, y1, x2, y2, l, lo, r, lo), SegSeg(x1, y1, x2, y2, r, lo, r, hi)),
                        Math.Min(SegSeg(x1, y1, x2, y2, r, hi, l, hi), SegSeg(x1, y1, x2, y2, l, hi, l, lo)));
    }

    private static double BlobBlob(Blob a, Blob b)
    {
        if (a.Circle && b.Circle) return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) - a.R - b.R;
        if (a.Circle) return BlobPoint(b, a.X, a.Y) - a.R;
        if (b.Circle) return BlobPoint(a, b.X, b.Y) - b.R;
        double gx = Math.Abs(a.X - b.X) - (a.W + b.W) / 2, gy = Math.Abs(a.Y - b.Y) - (a.H + b.H) / 2;
        return gx > 0 && gy > 0 ? Math.Sqrt(gx * gx + gy * gy) : Math.Max(gx, gy);
    }
}
