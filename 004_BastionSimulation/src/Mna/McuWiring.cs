namespace Bastion.Simulation.Mna;

/// <summary>
/// How a bus peripheral is wired, so a microcontroller finds the parts on the nets of its bus
/// pins: an I2C part by its SDA and SCL nodes.
/// </summary>
public interface II2cWired
{
    int NodeSda { get; }
    int NodeScl { get; }
}

/// <summary>An SPI part by its clock and data-in nodes; a part without a chip select has NodeCs −1 and is always selected.</summary>
public interface ISpiWired
{
    int NodeSck { get; }
    int NodeMosi { get; }
    int NodeCs { get; }
}

/// <summary>A serial part: NodeRx receives what the microcontroller sends on the same net.</summary>
public interface IUartWired
{
    int NodeRx { get; }
    int NodeTx { get; }
}

/// <summary>
/// A part that watches logic lines a microcontroller drives (chip select, data/command, a
/// bit-banged clock): it hears every edge the moment the firmware makes it, however many fall
/// inside one step of the circuit.
/// </summary>
public interface IPinListener
{
    void OnPinLevel(int node, bool high);

    /// <summary>
    /// The same edge at the firmware's time of it, and whether the pad still drives the line (false
    /// when it was let go to an input, so the line goes where the circuit's pull-ups take it). Parts
    /// that time what they hear (1-Wire slots, a trigger pulse, an LED's data bits) take this one.
    /// </summary>
    void OnPinEdge(int node, bool high, bool driven, double time) => OnPinLevel(node, high);
}
