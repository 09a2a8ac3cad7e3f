using System.Collections.Generic;
using Bastion.Core.Library;

namespace Bastion.PluginSDK;

/// <summary>
/// Defines an external custom component library that registers new elements
/// (e.g. Custom Sensors, Heatsink Arrays) into Bastion's native design palette.
/// </summary>
public interface ICircuitComponent
{
    /// <summary>Static definition describing geometry, pins, default values, etc.</summary>
    ComponentDefinition Definition { get; }

    /// <summary>
    /// Returns a custom vector SVG path string (d attribute) to draw this component.
    /// Return null to use default generic box symbol.
    /// </summary>
    string? CustomSvgSymbol { get; }

    /// <summary>
    /// Returns SPICE subcircuit netlist body as a string for digital/analog engines.
    /// Return null if this component does not have a native SPICE model.
    /// </summary>
    string? SpiceSubcircuitModel { get; }

    /// <summary>
    /// Default parameter values applied when dropping this component on the canvas.
    /// </summary>
    IReadOnlyDictionary<string, object?> DefaultParameters { get; }
}
