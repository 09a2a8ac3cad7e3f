/*
 * Holds one microcontroller pin's mutable state as public fields: index, circuit node, role,
 * sketch mode, drive settings, and last voltage and current.
 */
using System;
using Bastion.Simulation.Mcu;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mna;

public sealed class McuPin
{
    public int Index;
    public int Node;
    public McuProfile.PinRole Role;
    public SketchPinMode Mode;
    public bool Latch;
    public double PwmHz;
    public double ToneHz;
    public double ServoUs;
    public bool DriveHigh;
    public bool InputHigh;
    public double Voltage;
    public double Current;
    /// <summary>
    /// Derived from Mode only; DriveHigh alone does not make a pin an output.
    /// </summary>
    public bool IsOutput => Mode == SketchPinMode.Output;
    public string PinId = "";
    public double PwmDuty = -1.0;
}
