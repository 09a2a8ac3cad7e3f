using System;
using Bastion.Core.Models;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A hobby servo (SG90): it measures each pulse on its signal pin, maps 1.0–2.0 ms onto 0–180°
/// and turns towards it at its rated 0.1 s per 60°. From the supply it draws 10 mA at rest and
/// 250 mA while moving (as loads sized at 5 V). The horn angle is written back to the part so the
/// canvas shows it.
/// </summary>
public sealed class ServoDevice : CircuitDevice, IActuator
{
    public int NodeSignal { get; init; }
    public int NodeSupply { get; init; }
    public int NodeGnd { get; init; }
    public ComponentInstance? Component { get; init; }
    public double MinPulseSeconds { get; init; } = 1.0e-3;
    public double MaxPulseSeconds { get; init; } = 2.0e-3;
    public double RangeDegrees { get; init; } = 180.0;

    public string ActuatorId => ComponentId;
    public double CurrentPosition { get; private set; } = 90.0;
    public double TargetPosition { get; private set; } = 90.0;
    public double SlewRate { get; set; } = 600.0;
    public double Velocity { get; private set; }

    private bool _high, _powered;
    private double _rise;

    public void StartAt(double degrees) => CurrentPosition = TargetPosition = degrees;

    public override void Stamp(double[,] A, double[] b, double dt)
        => StampConductance(A, NodeSupply, NodeGnd, (Velocity != 0 ? 0.25 : 0.01) / 5.0);

    public override void UpdateState(double[] x, double dt)
    {
        double gnd = Volt(x, NodeGnd);
        _powered = Volt(x, NodeSupply) - gnd > 4.0;
        bool high = Volt(x, NodeSignal) - gnd > 1.5;
        if (high && !_high) _rise = Now;
        else if (!high && _high)
        {
            double width = Now - _rise;
            // Pulses far outside the servo frame (glitches, a plain DC level) are ignored.
            if (width >= 0.5e-3 && width <= 2.5e-3)
                TargetPosition = Math.Clamp((width - MinPulseSeconds) / (MaxPulseSeconds - MinPulseSeconds), 0, 1) * RangeDegrees;
        }
        _high = high;
        Update(dt);
    }

    public void Update(double dt)
    {
        double before = CurrentPosition;
        if (_powered)
            CurrentPosition += Math.Clamp(TargetPosition - CurrentPosition, -SlewRate * dt, SlewRate * dt);
        Velocity = dt > 0 ? (CurrentPosition - before) / dt : 0;
    }

    public override void EndFrame()
    {
        if (Component is not null) Component.ServoAngle = CurrentPosition;
    }
}
