namespace Bastion.Core.Pcb;

/// <summary>A pad of a footprint: offset + size from the part centre, in millimetres.</summary>
public sealed record FootprintPad(string Name, double X, double Y, double Width, double Height,
                                  PadShape Shape, double Drill = 0)
{
    public bool IsThroughHole => Drill > 0;
}

/// <summary>A footprint's electrical envelope (silkscreen outlines are not modelled).</summary>
public sealed class Footprint
{
    public string Name { get; init; } = "";
    public List<FootprintPad> Pads { get; init; } = new();
    public double CourtyardWidth { get; init; }
    public double CourtyardHeight { get; init; }
}

/// <summary>A part instance on the board: designator, footprint, net per pad, position.</summary>
public sealed class PlacedPart
{
    public string ComponentId { get; init; } = "";
    public string Value { get; init; } = "";
    public Footprint Footprint { get; init; } = new();
    /// <summary>pad name -> net id.</summary>
    public Dictionary<string, string> PadNets { get; } = new();
    /// <summary>pad name -> component pin.</summary>
    public Dictionary<string, string> PadPins { get; } = new();
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>0 / 90 / 180 / 270: axis-aligned rotation only (90 transposes the courtyard).</summary>
    public int Rotation { get; set; }
    /// <summary>Manual placement lock: auto-placement never moves a locked part.</summary>
    public bool Locked { get; set; }

    /// <summary>
    /// Only a multiple of 180 keeps the footprint axes, so 90 and 270 swap width and height; other
    /// angles are not handled here.
    /// </summary>
    public double CourtyardWidth => Rotation % 180 == 0 ? Footprint.CourtyardWidth : Footprint.CourtyardHeight;
    public double CourtyardHeight => Rotation % 180 == 0 ? Footprint.CourtyardHeight : Footprint.CourtyardWidth;

    /// <summary>Rotate a footprint-local offset into board space (clockwise).</summary>
    public (double X, double Y) Rotate(double x, double y) => Rotation switch
    {
        90 => (-y, x),
        180 => (-x, -y),
        270 => (y, -x),
        _ => (x, y)
    };

    /// <summary>A pad in board space: rotated centre and the orientation-aware axis-aligned
    /// size.</summary>
    public (double X, double Y, double Width, double Height) PadGeometry(FootprintPad pad)
    {
        var (px, py) = Rotate(pad.X, pad.Y);
        // Pads are axis-aligned boxes, so a quarter turn only swaps their size.
        return Rotation % 180 == 0
            ? (px, py, pad.Width, pad.Height)
            : (px, py, pad.Height, pad.Width);
    }
}
