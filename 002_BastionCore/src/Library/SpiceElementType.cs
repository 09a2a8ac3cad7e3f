namespace Bastion.Core.Library;

/// <summary>
/// SPICE matrix simulator circuit components types.
/// </summary>
public enum SpiceElementType
{
    /// <summary>
    /// Declaration order fixes the numeric values, so reordering changes stored integers.
    /// </summary>
    Resistor,
    Capacitor,
    Inductor,
    Diode,
    VoltageSource,
    CurrentSource,
    VCVS,
    VCCS,
    /// <summary>
    /// Used when an element cannot be classified.
    /// </summary>
    Unknown
}
