using Bastion.Core.Models;

namespace Bastion.Core.Pcb;

/// <summary>A laid-out copper trace segment, in millimetres.</summary>
/// <param name="Layer">Copper layer the segment is routed on.</param>
public sealed record TraceSegment(PcbLayer Layer, double X1, double Y1, double X2, double Y2, double Width, string NetId);

/// <summary>A plated via between the two copper layers, in millimetres.</summary>
public sealed record Via(double X, double Y, double Diameter, double Drill, string NetId);

/// <summary>A board-level design-rule complaint that could not be solved.</summary>
public sealed record DrcViolation(string Kind, string Message);

/// <summary>
/// A physical PCB layout: placed footprints, their traces and vias, and an outline.
/// </summary>
public sealed class PcbBoard
{
    /// <summary>
    /// Width and Height are the outline size, in millimetres like the rest of the board.
    /// </summary>
    public string Name { get; set; } = "board";
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>True when the outline is the design's authored board, not one sized to fit.</summary>
    public bool FixedOutline { get; set; }
    /// <summary>
    /// Placed footprints; Pads() walks them in list order, so pad order follows part order.
    /// </summary>
    public List<PlacedPart> Parts { get; } = [];

    /// <summary>Laid-out copper traces.</summary>
    public List<TraceSegment> Traces { get; } = [];

    /// <summary>Laid-out plated vias.</summary>
    public List<Via> Vias { get; } = [];

    /// <summary>Nets that were ripped up and routed again.</summary>
    public int ReroutedNets { get; set; }

    /// <summary>Nets kept as they were by the rip-up and reroute pass.</summary>
    public int KeptNets { get; set; }

    /// <summary>Board-level design-rule violations.</summary>
    public List<DrcViolation> Violations { get; } = [];

    /// <summary>Free-text notes about the layout.</summary>
    public List<string> Notes { get; } = [];

    /// <summary>Net ids with multiple drivers.</summary>
    public HashSet<string> ConflictedNets { get; } = [];

    /// <summary>Every footprint pad resolved to board coordinates with its net.</summary>
    public IEnumerable<BoardPad> Pads()
    {
        foreach (var part in Parts)
        {
            foreach (var pad in part.Footprint.Pads)
            {
                var (dx, dy, w, h) = part.PadGeometry(pad);
                // Pad offsets and sizes come from the part's own geometry, so each pad lands at
                // the part origin plus that offset. A pad with no entry in PadNets is yielded with
                // a null net rather than skipped.
                yield return new BoardPad(
                    part.ComponentId,
                    pad.Name,
                    part.X + dx,
                    part.Y + dy,
                    w,
                    h,
                    pad.Shape,
                    pad.Drill,
                    part.PadNets.TryGetValue(pad.Name, out var net) ? net : null);
            }
        }
    }

    /// <summary>Distinct nets that carry at least one trace.</summary>
    public int Connections => Traces.Select(t => t.NetId).Distinct(StringComparer.Ordinal).Count();

    /// <summary>Per-net routed widths, keyed by net id. Nets without an entry use TraceWidth.</summary>
    public Dictionary<string, double> NetWidths { get; } = new(StringComparer.Ordinal);

    /// <summary>The trace width routed for a net: its entry in NetWidths, else TraceWidth.</summary>
    public double WidthFor(string? netId) =>
        netId is not null && NetWidths.TryGetValue(netId, out var w) ? w : TraceWidth;

    /// <summary>The widest copper trace on the board: the default width or the widest
    /// per-net width, whichever is larger.</summary>
    public double MaxTraceWidth =>
        NetWidths.Count == 0 ? TraceWidth : Math.Max(TraceWidth, NetWidths.Values.Max());

    /// <summary>Net id -> net name.</summary>
    public Dictionary<string, string> NetNames { get; } = new(StringComparer.Ordinal);

    /// <summary>Default trace width in millimetres.</summary>
    public double TraceWidth { get; set; } = 0.25;
    /// <summary>
    /// Minimum copper-to-copper spacing in millimetres, 0.2 by default.
    /// </summary>
    public double Clearance { get; set; } = 0.2;

    /// <summary>Via pad diameter in millimetres.</summary>
    public double ViaDiameter { get; set; } = 0.6;

    /// <summary>Via drill diameter in millimetres.</summary>
    public double ViaDrill { get; set; } = 0.3;

    /// <summary>
    /// Minimum copper-to-board-edge spacing in millimetres, 0.3 by default.
    /// </summary>
    public double EdgeClearance { get; set; } = 0.3;

    /// <summary>Fill the board with a ground copper pour.</summary>
    public bool GroundPour { get; set; } = true;

    /// <summary>Relieve ground pads with thermal spokes instead of a solid join.</summary>
    public bool ThermalReliefs { get; set; } = true;

    /// <summary>Thermal relief annulus width in millimetres.</summary>
    public double ThermalGap { get; set; } = 0.3;

    /// <summary>Thermal spoke width in millimetres.</summary>
    public double ThermalSpoke { get; set; } = 0.4;
}
