/*
 * Turns a PcbBoard into fabrication files and returns them as text keyed by filename: Gerber
 * copper, mask, silkscreen and outline layers, an Excellon drill file, a pick-and-place CSV and an
 * SVG preview. Generate calls one builder per file. The Gerber builders share the private
 * GerberWriter, which collects aperture definitions and drawing commands separately and joins
 * header, apertures and body only in Finish. WritePackage writes the loose files into an emptied
 * folder and also writes a zip from Zip, which calls Generate a second time. ReferenceText is
 * shared by the silkscreen and SVG builders, so designators land in the same place in both.
 */
using System.IO.Compression;
using System.Text;

namespace Bastion.Core.Pcb;

/// <summary>
/// Emits fabrication files from a <see cref="PcbBoard"/>.
/// </summary>
/// <remarks>
/// Gerber RS-274X and Excellon are the interchange formats every fab house accepts; SVG is
/// written alongside so the board can be reviewed without a CAM tool.
/// </remarks>
public static class GerberExporter
{
    /// <summary>
    /// Every number is formatted with the invariant culture, so the decimal separator is a dot
    /// whatever the machine locale is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private const double SilkWidth = 0.15;
    private const double OutlineWidth = 0.1;
    /// <summary>
    /// Cap height in mm of the reference designators drawn by ReferenceText.
    /// </summary>
    public const double RefTextHeight = 1d;

    /// <summary>All text files keyed by the filename they should be written as.</summary>
    public static Dictionary<string, string> Generate(PcbBoard board)
    {
        // Every filename starts with the sanitised board name, so "My Board" gives
        // "my_board-F_Cu.gtl" and so on.
        var name = SafeName(board.Name);
        return new Dictionary<string, string>
        {
            [name + "-F_Cu.gtl"]            = CopperLayer(board, PcbLayer.Top,    "Copper,L1,Top"),
            [name + "-B_Cu.gbl"]            = CopperLayer(board, PcbLayer.Bottom, "Copper,L2,Bot"),
            [name + "-F_Mask.gts"]          = MaskLayer(board, PcbLayer.Top,    "Soldermask,Top"),
            [name + "-B_Mask.gbs"]          = MaskLayer(board, PcbLayer.Bottom, "Soldermask,Bot"),
            [name + "-F_Silkscreen.gto"]    = Silkscreen(board),
            [name + "-Edge_Cuts.gm1"]       = Outline(board),
            [name + "-PTH.drl"]             = Drill(board),
            [name + "-pick_and_place.csv"]  = PickAndPlace(board),
            [name + "-preview.svg"]         = Svg(board),
        };
    }

    /// <summary>Writes both the loose files and a bundled archive. Returns the folder and archive paths.</summary>
    public static (string Folder, string Archive) WritePackage(PcbBoard board, string exportDir, string baseName)
    {
        Directory.CreateDirectory(exportDir);
        var folder = Path.Combine(exportDir, baseName + "_gerber");
        // Deleting the folder first removes files left by an earlier export, along with anything
        // else stored in that folder.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
        foreach (var (file, content) in Generate(board))
            File.WriteAllText(Path.Combine(folder, file), content);
        var archive = Path.Combine(exportDir, baseName + "_gerber.zip");
        // The archive is built from a fresh Generate call rather than from the files just written.
        File.WriteAllBytes(archive, Zip(board));
        return (folder, archive);
    }

    public static byte[] Zip(PcbBoard board)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive after the archive is disposed. The archive must
        // be disposed before ToArray so the zip's central directory is written, which is why it
        // uses a scoped using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (file, content) in Generate(board))
            {
                var entry = zip.CreateEntry(file);
                // UTF8Encoding(false) writes the entries without a byte-order mark.
                using var sw = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                sw.Write(content);
            }
        return ms.ToArray();
    }

    /// <summary>
    /// Each character that is not a letter or digit becomes an underscore. Outer underscores are
    /// then trimmed and the result is lower-cased, so " Rev-2! " becomes "rev_2". If nothing is
    /// left, the result is "board".
    /// </summary>
    public static string SafeName(string name)
    {
        var sb = new StringBuilder();
        foreach (var ch in name)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        var s = sb.ToString().Trim('_');
        return s.Length == 0 ? "board" : s.ToLowerInvariant();
    }

    // --- Gerber ------------------------------------------------------------

    /// <summary>
    /// Builds a Gerber document. Apertures are keyed by shape+size so the same pad reuses one
    /// aperture code instead of declaring thousands.
    /// </summary>
    private sealed class GerberWriter
    {
        /// <summary>
        /// Drawing commands are kept apart from the aperture list, because Finish has to place the
        /// definitions before the body.
        /// </summary>
        private readonly StringBuilder _body = new();
        private readonly List<string> _apertures = new();
        /// <summary>
        /// Maps an aperture key such as "C,0.150000" to its D code, so the same shape and size
        /// always reuse one code.
        /// </summary>
        private readonly Dictionary<string, int> _ids = new();
        /// <summary>
        /// Starts at -1 so the first Select always emits a D code.
        /// </summary>
        private int _current = -1;

        /// <summary>
        /// Any kind other than "C" is treated as a rectangle a by b. Codes are handed out from 10
        /// upward in order of first use, because Gerber reserves D01 to D03 for operations. For
        /// example, a first call Aperture("C", 0.15) defines %ADD10C,0.150000*% and returns 10.
        /// </summary>
        public int Aperture(string kind, double a, double b = 0)
        {
            var key = kind == "C" ? "C," + F(a) : "R," + F(a) + "X" + F(b);
            if (_ids.TryGetValue(key, out var existing)) return existing;
            var id = 10 + _apertures.Count;
            _ids[key] = id;
            _apertures.Add($"%ADD{id}{key}*%");
            return id;
        }

        private static string F(double v) => v.ToString("0.000000", Inv);
        /// <summary>
        /// Converts mm to an integer count of millionths to match %FSLAX46Y46*%, so 12.5 mm is
        /// written as 12500000.
        /// </summary>
        private static string Coord(double mm) => ((long)Math.Round(mm * 1e6)).ToString(Inv);

        /// <summary>
        /// A D code is emitted only when the aperture changes, so runs of flashes with the same pad
        /// size select it once.
        /// </summary>
        private void Select(int ap)
        {
            if (ap == _current) return;
            _body.Append('D').Append(ap).AppendLine("*");
            _current = ap;
        }

        public void Flash(int ap, double x, double y)
        {
            Select(ap);
            // D03 flashes the selected aperture once at the point.
            _body.Append('X').Append(Coord(x)).Append('Y').Append(Coord(y)).AppendLine("D03*");
        }

        public void Line(int ap, double x1, double y1, double x2, double y2)
        {
            Select(ap);
            // D02 moves to the start without drawing, then D01 strokes to the end with the
            // selected aperture.
            _body.Append('X').Append(Coord(x1)).Append('Y').Append(Coord(y1)).AppendLine("D02*");
            _body.Append('X').Append(Coord(x2)).Append('Y').Append(Coord(y2)).AppendLine("D01*");
        }

        /// <summary>
        /// Fills an axis-aligned rectangle as a G36/G37 region. A region needs no aperture, so
        /// Select is not called and _current is left as it was.
        /// </summary>
        public void Region(double x1, double y1, double x2, double y2)
        {
            _body.AppendLine("G36*");
            _body.Append('X').Append(Coord(x1)).Append('Y').Append(Coord(y1)).AppendLine("D02*");
            _body.Append('X').Append(Coord(x2)).Append('Y').Append(Coord(y1)).AppendLine("D01*");
            _body.Append('X').Append(Coord(x2)).Append('Y').Append(Coord(y2)).AppendLine("D01*");
            _body.Append('X').Append(Coord(x1)).Append('Y').Append(Coord(y2)).AppendLine("D01*");
            _body.Append('X').Append(Coord(x1)).Append('Y').Append(Coord(y1)).AppendLine("D01*");
            _body.AppendLine("G37*");
        }

        /// <summary>
        /// Must be called after all drawing, since the aperture list is only complete then. Format
        /// and units (mm) are declared before the definitions and the body.
        /// </summary>
        public string Finish(string function, string boardName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("G04 Generated by Bastion Circuit Designer*");
            sb.AppendLine("%TF.GenerationSoftware,Bastion,Circuit Designer,1.0*%");
            sb.AppendLine($"%TF.FileFunction,{function}*%");
            sb.AppendLine("%TF.FilePolarity,Positive*%");
            sb.AppendLine("%FSLAX46Y46*%");
            sb.AppendLine("%MOMM*%");
            foreach (var ap in _apertures) sb.AppendLine(ap);
            sb.AppendLine("G01*");
            sb.AppendLine("%LPD*%");
            sb.Append(_body);
            sb.AppendLine("M02*");
            return sb.ToString();
        }
    }

    /// <summary>
    /// grow is added on every side, so a 1.6 x 1.0 pad with grow 0.05 gives a 1.7 x 1.1 rectangle
    /// aperture.
    /// </summary>
    private static int PadAperture(GerberWriter g, BoardPad p, double grow = 0)
    {
        var w = p.Width + 2 * grow;
        var h = p.Height + 2 * grow;
        return p.Shape == PadShape.Circle ? g.Aperture("C", w) : g.Aperture("R", w, h);
    }

    /// <summary>Mask opening sizes are the pad plus a small expansion (0.05mm each side is typical).</summary>
    private const double MaskExpansion = 0.05;

    private static string CopperLayer(PcbBoard board, PcbLayer layer, string function)
    {
        var g = new GerberWriter();

        // Ground pour goes first so the traces and pads drawn afterwards sit on top of it.
        if (board.GroundPour)
            foreach (var r in CopperPour.Compute(board, layer))
                g.Region(r.MinX, r.MinY, r.MaxX, r.MaxY);

        // Each trace is drawn as a stroke with a round aperture as wide as the trace.
        foreach (var t in board.Traces.Where(t => t.Layer == layer))
        {
            var ap = g.Aperture("C", t.Width);
            g.Line(ap, t.X1, t.Y1, t.X2, t.Y2);
        }
        foreach (var p in board.Pads().Where(p => p.OnLayer(layer)))
            g.Flash(PadAperture(g, p), p.X, p.Y);
        // Vias are not filtered by layer, so they are flashed on both copper layers.
        foreach (var v in board.Vias)
        {
            var ap = g.Aperture("C", v.Diameter);
            g.Flash(ap, v.X, v.Y);
        }
        return g.Finish(function, board.Name);
    }

    /// <summary>
    /// Only pads get mask openings. Vias are not drawn here, so they stay covered by mask.
    /// </summary>
    private static string MaskLayer(PcbBoard board, PcbLayer layer, string function)
    {
        var g = new GerberWriter();
        foreach (var p in board.Pads().Where(p => p.OnLayer(layer)))
            g.Flash(PadAperture(g, p, MaskExpansion), p.X, p.Y);
        return g.Finish(function, board.Name);
    }

    /// <summary>
    /// Silkscreen carries the part outlines, pin-1 markers and reference designators so a
    /// hand-assembler knows which component belongs where without cross-referencing the BOM.
    /// </summary>
    private static string Silkscreen(PcbBoard board)
    {
        var g = new GerberWriter();
        // One stroke aperture is shared by the courtyard outlines and the designator text.
        var line = g.Aperture("C", SilkWidth);
        foreach (var part in board.Parts)
        {
            // The courtyard rectangle is centred on the part position.
            var hw = part.CourtyardWidth / 2;
            var hh = part.CourtyardHeight / 2;
            var (x0, x1, y0, y1) = (part.X - hw, part.X + hw, part.Y - hh, part.Y + hh);
            g.Line(line, x0, y0, x1, y0);
            g.Line(line, x1, y0, x1, y1);
            g.Line(line, x1, y1, x0, y1);
            g.Line(line, x0, y1, x0, y0);

            // Pin-1 marker.
            var pin1 = part.Footprint.Pads.First();
            // The marker sits 0.6 mm beyond the edge of pad 1: above it when the pad's X is 0,
            // otherwise to its left. The offset is then turned by part.Rotate, so a pad at X=0
            // with height 1.0 gets (0, 1.1) before rotation.
            var (mx, my) = part.Rotate(
                pin1.X == 0 ? 0 : -(pin1.Width / 2 + 0.6),
                pin1.X == 0 ? pin1.Height / 2 + 0.6 : 0);
            // The marker is placed at the part position, plus pad 1's offset from PadGeometry,
            // plus the rotated marker offset.
            var (lx, ly, _, _) = part.PadGeometry(pin1);
            var ap = g.Aperture("C", 0.5);
            g.Flash(ap, part.X + lx + mx, part.Y + ly + my);

            // Designator above the outline, or below if there is no room above.
            foreach (var (a, b, c, d) in ReferenceText(board, part))
                g.Line(line, a, b, c, d);
        }
        return g.Finish("Legend,Top", board.Name);
    }

    /// <summary>Reference designator drawn above the part, flipped below if it would spill off the board.</summary>
    public static IEnumerable<(double, double, double, double)> ReferenceText(PcbBoard board, PlacedPart part)
    {
        // Returns stroke segments from StrokeFont, in board mm, with a 0.4 mm margin kept from the
        // board edges.
        const double H = RefTextHeight;
        var w = StrokeFont.TextWidth(part.ComponentId, H);
        // The text is centred on the part, then clamped between the margins. Math.Max keeps the
        // upper bound from falling below 0.4 when the text is wider than the board.
        var x = Math.Clamp(part.X - w / 2, 0.4, Math.Max(0.4, board.Width - 0.4 - w));
        var y = part.Y + part.CourtyardHeight / 2 + 0.30;
        // On a 50 mm tall board, a part at Y=48 with a 4 mm courtyard gives y=50.3. Since 51.3
        // exceeds 49.6, the text moves below the part to y=44.7.
        if (y + H > board.Height - 0.4) y = part.Y - part.CourtyardHeight / 2 - 0.30 - H;
        return StrokeFont.Layout(part.ComponentId, x, Math.Max(0.4, y), H);
    }

    /// <summary>
    /// The profile is a rectangle from the origin to the board width and height.
    /// </summary>
    private static string Outline(PcbBoard board)
    {
        var g = new GerberWriter();
        var ap = g.Aperture("C", OutlineWidth);
        var w = board.Width;
        var h = board.Height;
        g.Line(ap, 0, 0, w, 0);
        g.Line(ap, w, 0, w, h);
        g.Line(ap, w, h, 0, h);
        g.Line(ap, 0, h, 0, 0);
        return g.Finish("Profile,NP", board.Name);
    }

    /// <summary>
    /// Excellon drill file. One tool per distinct diameter, listed largest-first.
    /// </summary>
    private static string Drill(PcbBoard board)
    {
        // Holes are collected from through-hole pads and from every via.
        var holes = new List<(double Dia, double X, double Y)>();
        foreach (var p in board.Pads().Where(p => p.IsThroughHole)) holes.Add((p.Drill, p.X, p.Y));
        foreach (var v in board.Vias) holes.Add((v.Drill, v.X, v.Y));

        // Diameters are rounded to three decimals, so near-equal sizes share one tool, and
        // numbered from largest to smallest. Holes of 0.3, 1.0 and 0.8 give T1C1.000, T2C0.800 and
        // T3C0.300.
        var tools = holes.Select(h => Math.Round(h.Dia, 3)).Distinct().OrderByDescending(d => d).ToList();
        var sb = new StringBuilder();
        // M48 opens the header and "%" closes it. METRIC,TZ sets mm units and the zero format, and
        // the tool table is defined in between.
        sb.AppendLine("M48");
        sb.AppendLine("; Generated by Bastion Circuit Designer");
        sb.AppendLine("; #@! TF.FileFunction,Plated,1,2,PTH");
        sb.AppendLine("FMAT,2");
        sb.AppendLine("METRIC,TZ");
        for (var i = 0; i < tools.Count; i++)
            sb.AppendLine($"T{i + 1}C{tools[i].ToString("0.000", Inv)}");
        sb.AppendLine("%");
        sb.AppendLine("G90");
        sb.AppendLine("G05");
        for (var i = 0; i < tools.Count; i++)
        {
            sb.AppendLine($"T{i + 1}");
            // Each hole is matched to its tool with the same rounding, with a small tolerance for
            // floating-point comparison.
            foreach (var h in holes.Where(h => Math.Abs(Math.Round(h.Dia, 3) - tools[i]) < 1e-9))
                sb.AppendLine($"X{h.X.ToString("0.000", Inv)}Y{h.Y.ToString("0.000", Inv)}");
        }
        // T0 unloads the tool and M30 ends the program.
        sb.AppendLine("T0");
        sb.AppendLine("M30");
        return sb.ToString();
    }

    /// <summary>
    /// Only Value is quoted, with embedded quotes doubled as CSV requires. Every part is listed
    /// with side "top".
    /// </summary>
    private static string PickAndPlace(PcbBoard board)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Ref,Value,Package,PosX(mm),PosY(mm),Rotation,Side");
        foreach (var p in board.Parts)
            sb.AppendLine($"{p.ComponentId},\"{p.Value.Replace("\"", "\"\"")}\",{p.Footprint.Name}," +
                          $"{p.X.ToString("0.000", Inv)},{p.Y.ToString("0.000", Inv)},{p.Rotation},top");
        return sb.ToString();
    }

    private static string Svg(PcbBoard board)
    {
        // S sets the preview scale.
        const double S = 10; // 10px per mm
        string X(double v) => (v * S).ToString("0.##", Inv);
        // X(v) only scales, so it is also used for widths and heights. Y mirrors the coordinate
        // and must never be used for a length.
        string Y(double v) => ((board.Height - v) * S).ToString("0.##", Inv); // flip: SVG y is down
        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{X(board.Width)}\" height=\"{(board.Height * S).ToString("0.##", Inv)}\" viewBox=\"0 0 {X(board.Width)} {(board.Height * S).ToString("0.##", Inv)}\">");
        sb.AppendLine($"<rect width=\"100%\" height=\"100%\" fill=\"#0b5d2a\" stroke=\"#d4af37\" stroke-width=\"2\"/>");
        // Bottom pour is drawn before top pour, both translucent, so overlaps stay visible.
        if (board.GroundPour)
            foreach (var (layer, fill) in new[] { (PcbLayer.Bottom, "#3b82f6"), (PcbLayer.Top, "#ef4444") })
                foreach (var r in CopperPour.Compute(board, layer))
                    sb.AppendLine($"<rect x=\"{X(r.MinX)}\" y=\"{Y(r.MaxY)}\" width=\"{X(r.MaxX - r.MinX)}\" height=\"{X(r.MaxY - r.MinY)}\" fill=\"{fill}\" opacity=\"0.22\"/>");
        // Bottom traces are drawn first and dimmed, so top-side traces paint over them.
        foreach (var t in board.Traces.Where(t => t.Layer == PcbLayer.Bottom))
            sb.AppendLine($"<line x1=\"{X(t.X1)}\" y1=\"{Y(t.Y1)}\" x2=\"{X(t.X2)}\" y2=\"{Y(t.Y2)}\" stroke=\"#3b82f6\" stroke-width=\"{(t.Width * S).ToString("0.##", Inv)}\" stroke-linecap=\"round\" opacity=\"0.8\"/>");
        foreach (var t in board.Traces.Where(t => t.Layer == PcbLayer.Top))
            sb.AppendLine($"<line x1=\"{X(t.X1)}\" y1=\"{Y(t.Y1)}\" x2=\"{X(t.X2)}\" y2=\"{Y(t.Y2)}\" stroke=\"#ef4444\" stroke-width=\"{(t.Width * S).ToString("0.##", Inv)}\" stroke-linecap=\"round\"/>");
        foreach (var part in board.Parts)
            sb.AppendLine($"<rect x=\"{X(part.X - part.CourtyardWidth / 2)}\" y=\"{Y(part.Y + part.CourtyardHeight / 2)}\" width=\"{X(part.CourtyardWidth)}\" height=\"{X(part.CourtyardHeight)}\" fill=\"none\" stroke=\"#ffffff\" stroke-width=\"1\" opacity=\"0.7\"/>");
        // Round pads get a copper disc with a dark drill hole on top. Rectangular pads are drawn
        // as solid copper with no hole shown.
        foreach (var p in board.Pads())
            if (p.Shape == PadShape.Circle)
                sb.AppendLine($"<circle cx=\"{X(p.X)}\" cy=\"{Y(p.Y)}\" r=\"{(p.Width / 2 * S).ToString("0.##", Inv)}\" fill=\"#d4af37\"/><circle cx=\"{X(p.X)}\" cy=\"{Y(p.Y)}\" r=\"{(p.Drill / 2 * S).ToString("0.##", Inv)}\" fill=\"#111\"/>");
            else
                sb.AppendLine($"<rect x=\"{X(p.X - p.Width / 2)}\" y=\"{Y(p.Y + p.Height / 2)}\" width=\"{(p.Width * S).ToString("0.##", Inv)}\" height=\"{(p.Height * S).ToString("0.##", Inv)}\" fill=\"#d4af37\"/>");
        foreach (var v in board.Vias)
            sb.AppendLine($"<circle cx=\"{X(v.X)}\" cy=\"{Y(v.Y)}\" r=\"{(v.Diameter / 2 * S).ToString("0.##", Inv)}\" fill=\"#9ca3af\"/><circle cx=\"{X(v.X)}\" cy=\"{Y(v.Y)}\" r=\"{(v.Drill / 2 * S).ToString("0.##", Inv)}\" fill=\"#111\"/>");
        // Designators come last so they are drawn above pads and traces.
        foreach (var p in board.Parts)
            foreach (var (ax, ay, bx, by) in ReferenceText(board, p))
                sb.AppendLine($"<line x1=\"{X(ax)}\" y1=\"{Y(ay)}\" x2=\"{X(bx)}\" y2=\"{Y(by)}\" stroke=\"#ffffff\" stroke-width=\"1.5\" stroke-linecap=\"round\"/>");
        sb.AppendLine("</svg>");
        return sb.ToString();
    }
}
