using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A quad half-H driver (L293D). Each output follows its input while its enable is high: high
/// drives it from VS less the Darlington's saturation (0.4 V plus 1.5 Ω, about 1.3 V at 0.6 A),
/// low sinks it to GND through 0.2 V plus 1.5 Ω; a disabled output floats. Inputs read high above
/// 2.3 V. The flyback diodes to VS and GND are separate diode devices of the same component.
/// </summary>
public sealed class MotorDriverDevice : CircuitDevice
{
    /// <summary>Input and output node of each of the four channels.</summary>
    public required int[] Inputs { get; init; }
    public required int[] Outputs { get; init; }

    /// <summary>Enable of channels 1–2 and of channels 3–4.</summary>
    public required int[] Enables { get; init; }
    public int NodeMotorSupply { get; init; }
    public int NodeLogicSupply { get; init; }
    public int NodeGnd { get; init; }

    public const double InputHighVolts = 2.3;
    public const double StageOhms = 1.5;

    /// <summary>Per channel: +1 driven high, −1 driven low, 0 floating.</summary>
    public int[] Drive { get; } = new int[4];

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        // Logic supply current, about 24 mA at 5 V.
        StampConductance(A, NodeLogicSupply, NodeGnd, 0.024 / 5.0);
        for (int ch = 0; ch < 4; ch++)
        {
            if (Drive[ch] > 0) StampSeriesDrop(A, b, NodeMotorSupply, Outputs[ch], 0.4, 1 / StageOhms);
            else if (Drive[ch] < 0) StampSeriesDrop(A, b, Outputs[ch], NodeGnd, 0.2, 1 / StageOhms);
        }
    }

    public override void UpdateState(double[] x, double dt)
    {
        double gnd = Volt(x, NodeGnd);
        bool powered = Volt(x, NodeLogicSupply) - gnd > 4.5;
        for (int ch = 0; ch < 4; ch++)
        {
            bool enabled = powered && Volt(x, Enables[ch / 2]) - gnd > InputHighVolts;
            Drive[ch] = !enabled ? 0 : Volt(x, Inputs[ch]) - gnd > InputHighVolts ? 1 : -1;
        }
    }
}
