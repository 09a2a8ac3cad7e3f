namespace Bastion.Core.Pcb;

/// <summary>
/// Computes the rectangles of the copper-pour ground fill for one copper layer.
///
/// The region is every grid cell inside the board outline that stays clear of
/// copper on other nets and is reachable from ground copper. Ground pads, traces
/// and vias are the seeds. A grid flood fill grows outward from them through
/// every cell that is not blocked.
/// </summary>
public static class CopperPour
{
    /// <summary>Flood-fill grid cell in mm.</summary>
    public const double Cell = 0.25;

    /// <summary>
    /// Cell centres are tested against copper; 0.18 is about half the 0.25 cell diagonal, so a cell
    /// counts as touching copper when its centre lies within that reach.
    /// </summary>
    private const double HalfDiagonal = 0.18; // point-to-cell reach

    public static HashSet<string> GroundNets(PcbBoard board) =>
        board.NetNames.Where(kv => kv.Value.Equals("GND", StringComparison.OrdinalIgnoreCase)
                                || kv.Value.StartsWith("GND", StringComparison.OrdinalIgnoreCase))
              .Select(kv => kv.Key).ToHashSet();

    /// <summary>Fill rectangles inside the board outline, merged into vertical strips.</summary>
    public static List<PourRect> Compute(PcbBoard board, PcbLayer layer)
    {
        var result = new List<PourRect>();
        var ground = GroundNets(board);
        if (ground.Count == 0) return result; // no ground net, no pour
        // Cells cover only whole multiples of the cell size; a 10.1 mm wide board gives 40 columns
        // and leaves the last 0.1 mm unfilled.
        int nx = (int)Math.Floor(board.Width / Cell), ny = (int)Math.Floor(board.Height / Cell);
        if (nx < 2 || ny < 2) return result;

        var blocked = new bool[nx, ny];   // not reachable by the fill
        var seed = new bool[nx, ny];      // touched by ground copper
        var clear = new bool[nx, ny];     // inside a thermal relief field
        var allow = new bool[nx, ny];     // inside a ground pad itself

        // Keep the whole pour inside the outline, past the edge clearance.
        double inner = board.EdgeClearance + 0.1 + HalfDiagonal;
        for (int ix = 0; ix < nx; ix++)
            for (int iy = 0; iy < ny; iy++)
            {
                double x = (ix + 0.5) * Cell, y = (iy + 0.5) * Cell;
                // With a 0.5 mm edge clearance the inner margin is 0.5 + 0.1 + 0.18 = 0.78 mm, so
                // cells whose centres lie closer than that to any edge never fill.
                if (x < inner || y < inner || x > board.Width - inner || y > board.Height - inner)
                    blocked[ix, iy] = true;
            }

        // The stamp window is widened by one extra cell beyond the blocking distance so the
        // floor-based index range cannot cut off a cell that still falls inside it.
        double keep = board.Clearance + HalfDiagonal + Cell; // stamp reach around non-ground copper

        void Stamp(double minX, double minY, double maxX, double maxY, bool isGround, double reach,
                   Func<double, double, double> dist)
        {
            // The window is clamped to the grid; copper partly off the board stamps only the cells
            // that exist.
            int x0 = Math.Max(0, (int)Math.Floor((minX - reach) / Cell));
            int x1 = Math.Min(nx - 1, (int)Math.Floor((maxX + reach) / Cell));
            int y0 = Math.Max(0, (int)Math.Floor((minY - reach) / Cell));
            int y1 = Math.Min(ny - 1, (int)Math.Floor((maxY + reach) / Cell));
            for (int ix = x0; ix <= x1; ix++)
                for (int iy = y0; iy <= y1; iy++)
                {
                    double d = dist((ix + 0.5) * Cell, (iy + 0.5) * Cell);
                    // Ground copper within one cell of a centre seeds it; foreign copper blocks
                    // cells closer than the clearance plus the centre-to-corner reach.
                    if (isGround) { if (d <= Cell) seed[ix, iy] = true; }   // ground copper seeds the fill
                    else if (d < board.Clearance + HalfDiagonal) blocked[ix, iy] = true; // non-ground copper stays clear
                }
        }

        // Pads: a ground pad seeds the fill, a foreign one blocks it.
        foreach (var p in board.Pads().Where(p => p.OnLayer(layer)))
        {
            // A pad with no net is treated as foreign copper and blocks the fill.
            bool gp = p.NetId != null && ground.Contains(p.NetId);
            double hw = p.Width / 2, hh = p.Height / 2;
            Stamp(p.X - hw, p.Y - hh, p.X + hw, p.Y + hh, gp, gp ? Cell : keep,
                  (x, y) => PointToRect(x, y, p.X - hw, p.Y - hh, p.X + hw, p.Y + hh, p.Shape == PadShape.Circle));
        }

        // Thermal reliefs: around each ground pad a gap ring is kept clear,
        // except along four cardinal spoke bars that connect the pad to the fill.
        if (board.ThermalReliefs)
        {
            foreach (var p in board.Pads().Where(p => p.OnLayer(layer) && p.NetId != null && ground.Contains(p.NetId)))
            {
                double hw = p.Width / 2, hh = p.Height / 2;
                double ring = board.ThermalGap + HalfDiagonal;
                double bar = board.ThermalSpoke / 2;
                int x0 = Math.Max(0, (int)Math.Floor((p.X - hw - ring) / Cell));
                int x1 = Math.Min(nx - 1, (int)Math.Floor((p.X + hw + ring) / Cell));
                int y0 = Math.Max(0, (int)Math.Floor((p.Y - hh - ring) / Cell));
                int y1 = Math.Min(ny - 1, (int)Math.Floor((p.Y + hh + ring) / Cell));
                for (int ix = x0; ix <= x1; ix++)
                    for (int iy = y0; iy <= y1; iy++)
                    {
                        double cx = (ix + 0.5) * Cell, cy = (iy + 0.5) * Cell;
                        double d = PointToRect(cx, cy, p.X - hw, p.Y - hh, p.X + hw, p.Y + hh, p.Shape == PadShape.Circle);
                        // The pad interior is marked before the ring test so that later blocking
                        // of relief fields spares cells inside any ground pad, even where a
                        // neighbouring pad's gap overlaps it.
                        if (d <= 0) { allow[ix, iy] = true; continue; }   // the pad itself
                        if (d >= ring) continue;                          // beyond the gap
                        // Spoke bars run through the pad centre along both axes; a cell within
                        // half the spoke width of either axis line stays unblocked so the fill can
                        // reach the pad.
                        if (Math.Abs(cx - p.X) <= bar || Math.Abs(cy - p.Y) <= bar) continue; // a spoke cell
                        clear[ix, iy] = true;                             // the field, gap rim included
                    }
            }
        }

        // Block the relief fields, except where they overlap a ground pad itself.
        for (int ix = 0; ix < nx; ix++)
            for (int iy = 0; iy < ny; iy++)
                if (clear[ix, iy] && !allow[ix, iy]) blocked[ix, iy] = true;

        foreach (var t in board.Traces.Where(t => t.Layer == layer))
        {
            bool gt = ground.Contains(t.NetId);
            Stamp(Math.Min(t.X1, t.X2), Math.Min(t.Y1, t.Y2), Math.Max(t.X1, t.X2), Math.Max(t.Y1, t.Y2),
                  gt, (gt ? Cell : keep) + t.Width / 2,
                  (x, y) => PointToSegment(x, y, t.X1, t.Y1, t.X2, t.Y2) - t.Width / 2);
        }
        // Vias are stamped on every layer, with no layer filter.
        foreach (var v in board.Vias)
        {
            bool gv = ground.Contains(v.NetId);
            Stamp(v.X, v.Y, v.X, v.Y, gv, (gv ? Cell : keep) + v.Diameter / 2,
                  (x, y) => Math.Sqrt((x - v.X) * (x - v.X) + (y - v.Y) * (y - v.Y)) - v.Diameter / 2);
        }

        // Flood from the ground seeds, 4-connected, never crossing a blocked cell.
        var reach = new bool[nx, ny];
        var queue = new Queue<(int, int)>();
        // A seed cell that is also blocked never starts the flood, so ground copper sitting inside
        // a relief gap or near foreign copper adds no fill of its own.
        for (int ix = 0; ix < nx; ix++)
            for (int iy = 0; iy < ny; iy++)
                if (seed[ix, iy] && !blocked[ix, iy]) { reach[ix, iy] = true; queue.Enqueue((ix, iy)); }
        int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
        while (queue.Count > 0)
        {
            var (cx, cy) = queue.Dequeue();
            for (int k = 0; k < 4; k++)
            {
                int nxi = cx + dx[k], nyi = cy + dy[k];
                if (nxi < 0 || nyi < 0 || nxi >= nx || nyi >= ny) continue;
                if (blocked[nxi, nyi] || reach[nxi, nyi]) continue;
                reach[nxi, nyi] = true; queue.Enqueue((nxi, nyi));
            }
        }

        // Sweep rows for maximal runs and merge vertically adjacent runs of the
        // same extent, so the fill is a handful of rects rather than a thousand.
        var open = new Dictionary<(int, int), int>(); // run extent -> index into result
        for (int iy = 0; iy < ny; iy++)
        {
            var next = new Dictionary<(int, int), int>();
            for (int ix = 0; ix < nx; )
            {
                if (!reach[ix, iy]) { ix++; continue; }
                int start = ix;
                while (ix < nx && reach[ix, iy]) ix++;
                var key = (start, ix);
                // A run continues an open strip only when its start and end columns match the run
                // directly above exactly; any change in extent starts a new rect.
                if (open.TryGetValue(key, out int idx))
                {
                    result[idx].MaxY = (iy + 1) * Cell; // extend the open strip
                    next[key] = idx;
                }
                else
                {
                    result.Add(new PourRect(start * Cell, iy * Cell, ix * Cell, (iy + 1) * Cell));
                    next[key] = result.Count - 1;
                }
            }
            // Strips not matched in this row drop out of the open set and are never extended
            // again, even if the same extent reappears in a later row.
            open = next;
        }
        return result;
    }

    private static double PointToRect(double x, double y, double minX, double minY, double maxX, double maxY, bool circle)
    {
        if (circle)
        {
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            // Circular pads use the smaller side as the diameter, so a 1.0 by 1.4 pad is treated
            // as a circle of radius 0.5.
            double rd = Math.Min(maxX - minX, maxY - minY) / 2;
            return Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - rd;
        }
        double gx = Math.Max(Math.Max(minX - x, 0), x - maxX);
        double gy = Math.Max(Math.Max(minY - y, 0), y - maxY);
        return Math.Sqrt(gx * gx + gy * gy);
    }

    private static double PointToSegment(double x, double y, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1, len2 = dx * dx + dy * dy;
        // A zero-length trace is treated as a single point at its first end, avoiding a divide by
        // zero.
        double u = len2 < 1e-12 ? 0 : Math.Clamp(((x - x1) * dx + (y - y1) * dy) / len2, 0, 1);
        double px = x1 + u * dx, py = y1 + u * dy;
        return Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }
}
