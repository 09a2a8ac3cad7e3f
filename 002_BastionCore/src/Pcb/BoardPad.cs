namespace Bastion.Core.Pcb;

/// <summary>A pad in board space with the net it belongs to.</summary>
public sealed record BoardPad(string ComponentId, string PadName, double X, double Y,
                              double Width, double Height, PadShape Shape,
                              double Drill, string NetId)
{
    public bool IsThroughHole => Drill > 0;

    /// <summary>
    /// A through-hole pad is on every layer; a surface pad only on the top layer.
    /// </summary>
    public bool OnLayer(PcbLayer layer) => IsThroughHole || layer == PcbLayer.Top;
}
