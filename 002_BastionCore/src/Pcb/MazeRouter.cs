namespace Bastion.Core.Pcb;

/// <summary>
/// Grid routing for a single net that did not complete in the pattern passes. Works on both
/// layers at once so it can find paths the rectilinear patterns miss: obstacle cells (foreign copper,
/// foreign through-holes, off-board) are blocked and own-net cells passed through, every axis move costs a
/// step, direction changes cost a little more (so it prefers straight lines), and stepping onto the other
/// layer costs a lot but only where a free annular via fits, so the via lands clear of other copper and
/// can drop next to a pad without shorting it. A* with a scaled Manhattan distance as heuristic.
/// </summary>
internal sealed class MazeRouter
{
    // Grid pitch.
    private const double Step = 0.25;
    /// <summary>
    /// Negative markers are never valid net indices, so Usable only passes Shared cells for no net,
    /// and Free cells for every net.
    /// </summary>
    private const int Free = -1, Shared = -2;

    private readonly PcbBoard _board;
    private readonly int _nx, _ny;
    /// <summary>
    /// Generation counter that marks which search wrote each state. Bumping it resets all states
    /// without clearing the arrays.
    /// </summary>
    private int _search;
    // per-layer: -1 free, -2 foreign copper seen, otherwise index into _netIndex
    private readonly int[][] _owner;
    private readonly Dictionary<string, int> _netIndex = new();

    // search state: one cell per layer and arrival direction
    private float[] _cost = Array.Empty<float>();
    private int[] _from = Array.Empty<int>();
    private int[] _stamp = Array.Empty<int>();

    public MazeRouter(PcbBoard board)
    {
        _board = board;
        // Grid points sit on multiples of Step and include both edges. A 10 mm wide board gives
        // ceil(40) + 1 = 41 columns.
        _nx = (int)Math.Ceiling(board.Width / Step) + 1;
        _ny = (int)Math.Ceiling(board.Height / Step) + 1;
        _owner = new[] { new int[_nx * _ny], new int[_nx * _ny] };
        Array.Fill(_owner[0], Free);
        Array.Fill(_owner[1], Free);
        // There are two layers and four arrival directions per cell, so turns can be priced by the
        // direction the search arrived from.
        var n = 2 * _nx * _ny * 4;
        _cost = new float[n];
        _from = new int[n];
        _stamp = new int[n];
        // Through-hole pads pass Free (negative) so both layers get blocked. Surface pads block
        // only layer 0.
        foreach (var pad in board.Pads())
            Mark(pad.IsThroughHole ? Free : 0, pad.X - pad.Width / 2, pad.Y - pad.Height / 2,
                 pad.X + pad.Width / 2, pad.Y + pad.Height / 2, NetOf(pad.NetId),
                 board.Clearance + board.MaxTraceWidth / 2);
        // This runs after the pads and overwrites any claim near the edge with Shared, so no net
        // can route there.
        var edge = board.EdgeClearance + board.MaxTraceWidth / 2;
        for (var layer = 0; layer < 2; layer++)
            for (var ix = 0; ix < _nx; ix++)
                for (var iy = 0; iy < _ny; iy++)
                    if (ix * Step < edge || iy * Step < edge || ix * Step > board.Width - edge || iy * Step > board.Height - edge)
                        _owner[layer][ix * _ny + iy] = Shared;
    }

    /// <summary>
    /// A padless or unnamed net maps to Shared, which blocks its copper for every net including
    /// itself. A new net name gets the next index, starting at 0.
    /// </summary>
    private int NetOf(string? net) => net is null ? Shared
        : _netIndex.TryGetValue(net, out var i) ? i : _netIndex[net] = _netIndex.Count;

    /// <summary>Blocks every grid point within <paramref name="inflate"/> of the given rectangle (or both
    /// layers for a negative layer). Free cells are claimed for the net; cells already held by another
    /// net become shared.</summary>
    private void Mark(int layer, double x1, double y1, double x2, double y2, int net, double inflate)
    {
        // The 1e-9 nudges keep a boundary exactly on a grid line from slipping out through
        // floating-point rounding.
        var ix1 = Math.Max(0, (int)Math.Ceiling((x1 - inflate) / Step - 1e-9));
        var ix2 = Math.Min(_nx - 1, (int)Math.Floor((x2 + inflate) / Step + 1e-9));
        var iy1 = Math.Max(0, (int)Math.Ceiling((y1 - inflate) / Step - 1e-9));
        var iy2 = Math.Min(_ny - 1, (int)Math.Floor((y2 + inflate) / Step + 1e-9));
        for (var l = 0; l < 2; l++)
        {
            if (layer >= 0 && l != layer) continue;
            var own = _owner[l];
            for (var ix = ix1; ix <= ix2; ix++)
            {
                var gx = ix * Step;
                var dx = Math.Max(0d, Math.Max(x1 - gx, gx - x2));
                for (var iy = iy1; iy <= iy2; iy++)
                {
                    var gy = iy * Step;
                    var dy = Math.Max(0d, Math.Max(y1 - gy, gy - y2));
                    // The test uses true distance from the rectangle, so inflated corners are
                    // rounded. Points exactly at the inflate distance are left open.
                    if (Math.Sqrt(dx * dx + dy * dy) >= inflate - 1e-9)
                        continue; // corner only
                    var at = ix * _ny + iy;
                    if (own[at] == Free) own[at] = net;
                    else if (own[at] != net) own[at] = Shared;
                }
            }
        }
    }

    private bool Usable(int layer, int ix, int iy, int net)
    {
        var o = _owner[layer][ix * _ny + iy];
        return o == Free || o == net;
    }

    /// <summary>A via is 3x3 grid cells; every layer must be free of anything foreign there.</summary>
    private bool ViaOk(int ix, int iy, int net)
    {
        for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
            {
                var nx = ix + dx; var ny = iy + dy;
                // A via touching the grid border has no full 3x3 footprint, so it is refused.
                if (nx < 0 || ny < 0 || nx >= _nx || ny >= _ny) return false;
                if (!Usable(0, nx, ny, net) || !Usable(1, nx, ny, net)) return false;
            }
        return true;
    }

    /// <summary>
    /// The layer is folded into the column index. Decoding uses cell / _ny, which gives layer * _nx
    /// + ix, then splits that by _nx.
    /// </summary>
    private int State(int layer, int ix, int iy, int dir) => ((layer * _nx + ix) * _ny + iy) * 4 + dir;
    private static readonly int[] Dx = { 1, -1, 0, 0 };
    private static readonly int[] Dy = { 0, 0, 1, -1 };

    /// <summary>Collects the cells a pad can attach to: every usable cell its copper covers on its own
    /// layers, shrunk by half the trace width so the centreline stays inside the pad rather than its
    /// outline. When nothing fits inside the pad on a layer, falls back to the cell nearest its centre.</summary>
    private List<(int layer, int ix, int iy)> AccessCells(BoardPad pad, int net, double width)
    {
        var cells = new List<(int layer, int ix, int iy)>();
        var inset = width / 2;
        var x1 = pad.X - pad.Width / 2 + inset;
        var x2 = pad.X + pad.Width / 2 - inset;
        var y1 = pad.Y - pad.Height / 2 + inset;
        var y2 = pad.Y + pad.Height / 2 - inset;
        // On a pad narrower than the trace, the inset range inverts, so it collapses to the pad
        // centre on that axis.
        if (x1 > x2) { x1 = x2 = pad.X; }
        if (y1 > y2) { y1 = y2 = pad.Y; }
        for (var layer = 0; layer < 2; layer++)
        {
            // Surface pads are attached to layer 0 only.
            if (layer == 1 && !pad.IsThroughHole) continue;
            for (var ix = (int)Math.Ceiling(x1 / Step - 1e-9); ix <= (int)Math.Floor(x2 / Step + 1e-9); ix++)
                for (var iy = (int)Math.Ceiling(y1 / Step - 1e-9); iy <= (int)Math.Floor(y2 / Step + 1e-9); iy++)
                    if (ix >= 0 && iy >= 0 && ix < _nx && iy < _ny && Usable(layer, ix, iy, net))
                        cells.Add((layer, ix, iy));
            if (cells.Count(r => r.layer == layer) == 0)
            {
                var ix = (int)Math.Round(pad.X / Step);
                var iy = (int)Math.Round(pad.Y / Step);
                if (ix >= 0 && iy >= 0 && ix < _nx && iy < _ny && Usable(layer, ix, iy, net))
                    cells.Add((layer, ix, iy));
            }
        }
        return cells;
    }

    /// <summary>Routes one segment between two pads of the same net, returning the centreline points; null
    /// if there is no way through the free space. Layer changes are drawn as vias at the point where the
    /// path changes layer.</summary>
    public (List<(double X, double Y)> Points, List<PcbLayer> Layers, List<Via> Vias)? Route(BoardPad a, BoardPad b, string netId)
    {
        var net = NetOf(netId);
        var width = _board.WidthFor(netId);
        var starts = AccessCells(a, net, width);
        var target = new HashSet<int>();
        foreach (var cell in AccessCells(b, net, width)) target.Add(cell.layer * _nx * _ny + cell.ix * _ny + cell.iy);
        if (starts.Count == 0 || target.Count == 0) return null;
        _search++;
        var heap = new PriorityQueue<int, float>();
        var targetX = b.X / Step;
        var targetY = b.Y / Step;
        // Scaling by 0.9 keeps the estimate below the cheapest cost of 1 per step, so the search
        // leans toward the goal without overestimating.
        float H(int ix, int iy) => (float)(Math.Abs(ix - targetX) + Math.Abs(iy - targetY)) * 0.9f;
        foreach (var start in starts)
            foreach (var dir in new[] { 0, 1, 2, 3 })
            {
                var state = State(start.layer, start.ix, start.iy, dir);
                // Seeding all four directions at zero cost means the first move out of a pad is
                // never charged a turn.
                _stamp[state] = _search; _cost[state] = 0; _from[state] = -1;
                heap.Enqueue(state, H(start.ix, start.iy));
            }

        var best = -1;
        while (heap.TryDequeue(out var st, out var prio))
        {
            var d = st % 4; var cell = st / 4;
            var iy = cell % _ny; var ix = cell / _ny;
            var layer = ix / _nx; ix %= _nx;
            var g = _cost[st];
            // Entries are never removed when a cheaper route to the same state is found. Since the
            // queue priority is g + H, a priority above the stored cost plus H means a newer,
            // cheaper entry exists.
            if (prio - H(ix, iy) > g + 0.001) continue; // stale
            if (target.Contains(layer * _nx * _ny + ix * _ny + iy)) { best = st; break; }
            for (var n = 0; n < 4; n++)
            {
                var nx = ix + Dx[n]; var ny = iy + Dy[n];
                if (nx < 0 || ny < 0 || nx >= _nx || ny >= _ny) continue;
                if (!Usable(layer, nx, ny, net)) continue; // if the move is blocked, any turn would be blocked too
                // A turn costs 0.35 extra, so a path with one bend beats a staircase of equal
                // length.
                var move = g + 1f + (n != d ? 0.35f : 0f);
                Relax(heap, State(layer, nx, ny, n), move, st, H(nx, ny));
            }
            if (ViaOk(ix, iy, net))
                Relax(heap, State(1 - layer, ix, iy, d), g + 12f, st, H(ix, iy));
        }
        if (best < 0) return null;

        var cells = new List<(int layer, int ix, int iy)>();
        var s = best;
        // The walk goes back through _from until reaching a seed state, whose predecessor is -1.
        while (s >= 0)
        {
            var cell = s / 4;
            var iy = cell % _ny; var ix = cell / _ny;
            var layer = ix / _nx; ix %= _nx;
            // Consecutive states on the same cell are kept only once.
            if (cells.Count == 0 || cells[^1] != (layer, ix, iy)) cells.Add((layer, ix, iy));
            if (_from[s] < 0) break;
            s = _from[s];
        }
        cells.Reverse();

        // Points begin and end at the pad centres, outside the grid. This gives layers one entry
        // per segment, with layers[i] covering points[i] to points[i+1].
        var points = new List<(double X, double Y)> { (a.X, a.Y) };
        var layers = new List<PcbLayer>();
        var vias = new List<Via>();
        var cur = cells[0].layer == 0 ? PcbLayer.Top : PcbLayer.Bottom;
        var first = cells[0];
        points.Add((first.ix * Step, first.iy * Step));
        layers.Add(cur);
        // If the first cell is on the bottom layer but the pad is surface-only, a via at the pad
        // centre connects the two.
        if (!a.IsThroughHole && cur != PcbLayer.Top) vias.Add(new Via(a.X, a.Y, _board.ViaDiameter, _board.ViaDrill, netId));
        for (var k = 1; k < cells.Count; k++)
        {
            var c = cells[k]; var prev = cells[k - 1];
            var wx = c.ix * Step; var wy = c.iy * Step;
            if (c.layer != prev.layer)
            {
                vias.Add(new Via(wx, wy, _board.ViaDiameter, _board.ViaDrill, netId));
                points.Add((wx, wy));
                // The segment leading into the via is drawn on the layer it arrived on. Later
                // segments use the new layer.
                layers.Add(prev.layer == 0 ? PcbLayer.Top : PcbLayer.Bottom);
                cur = c.layer == 0 ? PcbLayer.Top : PcbLayer.Bottom;
            }
            else
            {
                points.Add((wx, wy));
                layers.Add(cur);
            }
        }
        var last = cells[^1];
        points.Add((b.X, b.Y));
        layers.Add(last.layer == 0 ? PcbLayer.Top : PcbLayer.Bottom);
        // A bottom-layer arrival at a surface pad needs a via at its centre to reach the pad.
        if (!b.IsThroughHole && last.layer != 0) vias.Add(new Via(b.X, b.Y, _board.ViaDiameter, _board.ViaDrill, netId));
        return (points, layers, vias);
    }

    private void Relax(PriorityQueue<int, float> heap, int state, float cost, int from, float h)
    {
        // Within the current search, only a strictly cheaper cost replaces a state. States from
        // older searches always count as unvisited.
        if (_stamp[state] == _search && _cost[state] <= cost) return;
        _stamp[state] = _search; _cost[state] = cost; _from[state] = from;
        heap.Enqueue(state, cost + h);
    }

    /// <summary>Marks a routed net on the grid so later segments route around it.</summary>
    public void Occupy(IEnumerable<TraceSegment> traces, IEnumerable<Via> vias, string netId)
    {
        var net = NetOf(netId);
        foreach (var trace in traces)
        {
            // The inflate adds half this trace's width to half the widest trace, so any later
            // trace's centreline stays a full clearance away.
            Mark(trace.Layer != PcbLayer.Top ? 1 : 0,
                 Math.Min(trace.X1, trace.X2), Math.Min(trace.Y1, trace.Y2),
                 Math.Max(trace.X1, trace.X2), Math.Max(trace.Y1, trace.Y2), net,
                 _board.Clearance + trace.Width / 2 + _board.MaxTraceWidth / 2);
        }
        // Vias block both layers.
        foreach (var via in vias)
            Mark(Free, via.X - via.Diameter / 2, via.Y - via.Diameter / 2,
                 via.X + via.Diameter / 2, via.Y + via.Diameter / 2, net,
                 _board.Clearance + _board.MaxTraceWidth / 2);
    }
}
