namespace Bastion.Core.Pcb;

/// <summary>Double-sided PCB Layer enumeration.</summary>
public enum PcbLayer
{
    /// <summary>
    /// Only two copper layers are modelled.
    /// </summary>
    Top,
    Bottom
}

/// <summary>Circuit Pad geometric form.</summary>
public enum PadShape
{
    /// <summary>
    /// Only these two pad forms are modelled.
    /// </summary>
    Rect,
    Circle
}
