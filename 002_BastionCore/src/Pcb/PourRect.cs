namespace Bastion.Core.Pcb;

/// <summary>
/// An axis-aligned rectangle of poured copper, in millimetres. It is mutable because the pour
/// grows an open strip downwards row by row.
/// </summary>
public class PourRect(double minX, double minY, double maxX, double maxY)
{
    public double MinX { get; set; } = minX;
    public double MinY { get; set; } = minY;
    public double MaxX { get; set; } = maxX;
    public double MaxY { get; set; } = maxY;
}
