using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A brushless propulsion unit: ESC, motor and propeller (or thruster) on one battery.
///
/// The ESC measures the servo pulse on SIG: 1000–2000 µs is stop to full throttle, or, when
/// bidirectional, full reverse to full forward with 1500 µs (±25 µs) as stop. It arms once it has
/// seen the stop pulse for <see cref="ArmSeconds"/>, and disarms when the pulses stop, the supply
/// fails or falls under the low-voltage cutoff; it must then be armed again.
///
/// Armed, it chops the battery at the throttle's duty d onto the motor: the motor current is
/// (d·V − Ke·ω)/R while it drives (no regenerative braking) and the battery gives d times that,
/// stamped as the conductance d²/R behind the back-EMF Ke·ω/d. The rotor (Kv, resistance, no-load
/// current as friction, inertia) turns against the propeller's torque; thrust and torque follow
/// the propeller coefficients: T = Ct·ρ·n²·D⁴, Q = Cp·ρ·n²·D⁵/2π, n in revolutions per second.
/// </summary>
public sealed class PropulsionUnitDevice : CircuitDevice, ITelemetrySource
{
    /// <summary>How long the ESC must see the stop pulse to arm.</summary>
    public const double ArmSeconds = 0.25;

    /// <summary>Without a pulse for this long the ESC stops the motor and disarms (lost signal).</summary>
    public const double SignalTimeoutSeconds = 0.1;

    private const double MinVolts = 5.0, StopBand = 0.05;

    private bool _high, _driving;
    private double _rise, _lastPulse = double.NaN, _stopSince = double.NaN, _command, _stampedOmega, _duty, _sign;

    public int NodeSupply { get; init; }
    public int NodeGnd { get; init; }
    public int NodeSignal { get; init; }
    public double Kv { get; init; } = 920;
    public double ResistanceOhms { get; init; } = 0.12;
    public double NoLoadAmps { get; init; } = 0.5;
    public double PropDiameterM { get; init; } = 0.254;
    public double Ct { get; init; } = 0.11;
    public double Cp { get; init; } = 0.045;
    /// <summary>Density of the medium (air 1.225, water 1000 kg/m³).</summary>
    public double Density { get; init; } = 1.225;
    /// <summary>Rotor and propeller inertia (kg·m²).</summary>
    public double Inertia { get; init; } = 1e-4;
    public double LowVoltageCutoff { get; init; }
    public bool Bidirectional { get; init; }

    public bool Armed { get; private set; }
    /// <summary>Throttle the ESC applies, −1..1 (negative only when bidirectional).</summary>
    public double Throttle => Armed ? _command : 0;
    /// <summary>Shaft speed (rad/s), negative in reverse.</summary>
    public double Omega { get; private set; }
    public double Rpm => Omega * 60 / (2 * Math.PI);
    public double BatteryAmps { get; private set; }
    public double MotorAmps { get; private set; }

    /// <summary>Thrust along the unit's axis (N), negative in reverse.</summary>
    public double Thrust => Ct * Density * Math.Pow(PropDiameterM, 4) * Omega * Math.Abs(Omega) / (4 * Math.PI * Math.PI);

    /// <summary>Torque the propeller takes from the shaft (N·m), the sign of the rotation; the frame feels it reversed.</summary>
    public double Torque => TorqueFactor * Omega * Math.Abs(Omega);

    private double TorqueFactor => Cp * Density * Math.Pow(PropDiameterM, 5) / Math.Pow(2 * Math.PI, 3);
    private double Ke => 60 / (2 * Math.PI * Kv);

    /// <summary>Whether the ESC drives the motor at this supply: duty and direction of the throttle, and the winding not outrunning it.</summary>
    private bool Driving(double supply, out double duty, out double sign)
    {
        double t = Throttle;
        duty = Math.Abs(t);
        sign = Math.Sign(t);
        return duty > 0 && duty * supply > sign * Ke * Omega;
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        double supply = Owner is { } o ? o.NodeVoltage(NodeSupply) - o.NodeVoltage(NodeGnd) : 0;
        _driving = Driving(supply, out _duty, out _sign);
        _stampedOmega = Omega;
        if (_driving) StampSeriesDrop(A, b, NodeSupply, NodeGnd, _sign * Ke * Omega / _duty, _duty * _duty / ResistanceOhms);
    }

    public override void UpdateState(double[] x, double dt)
    {
        double gnd = Volt(x, NodeGnd), supply = Volt(x, NodeSupply) - gnd;

        // The current the circuit gave this step, as it was stamped.
        double d = _driving ? _duty : 0, s = _sign;
        MotorAmps = _driving ? (s * d * supply - Ke * _stampedOmega) / ResistanceOhms : 0;
        BatteryAmps = d * s * MotorAmps;

        // The rotor, implicit in the back-EMF and the propeller's drag so a large step cannot overshoot.
        double friction = Ke * NoLoadAmps;
        double num = Inertia * Omega / dt + Ke * s * d * supply / ResistanceOhms;
        double den = Inertia / dt + (_driving ? Ke * Ke / ResistanceOhms : 0) + TorqueFactor * Math.Abs(Omega);
        if (Math.Abs(Omega) > 10) num -= friction * Math.Sign(Omega);
        else den += friction / 10;
        Omega = num / den;

        MeasurePulse(Volt(x, NodeSignal) - gnd > 1.5, supply);
        if (Armed && (supply < MinVolts || supply < LowVoltageCutoff || Now - _lastPulse > SignalTimeoutSeconds)) Disarm();
    }

    /// <summary>Edges on SIG: each pulse of servo width sets the command; a stop pulse held long enough arms.</summary>
    private void MeasurePulse(bool high, double supply)
    {
        if (high && !_high) _rise = Now;
        else if (!high && _high)
        {
            double us = (Now - _rise) * 1e6;
            if (us is >= 800 and <= 2200)
            {
                _lastPulse = Now;
                _command = Bidirectional ? Math.Clamp((us - 1500) / 500, -1, 1) : Math.Clamp((us - 1000) / 1000, 0, 1);
                if (Math.Abs(_command) <= StopBand) _command = 0;
                if (_command != 0) _stopSince = double.NaN;
                else if (double.IsNaN(_stopSince)) _stopSince = Now;
                if (!Armed && _command == 0 && Now - _stopSince >= ArmSeconds && supply >= Math.Max(MinVolts, LowVoltageCutoff)) Armed = true;
            }
        }
        _high = high;
    }

    private void Disarm()
    {
        Armed = false;
        _stopSince = double.NaN;
    }

    /// <summary>Only the copper loss is heat; the rest turns the propeller.</summary>
    public override double PowerDissipated => MotorAmps * MotorAmps * ResistanceOhms;

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".rpm"] = Rpm;
        telemetry[id + ".thrustN"] = Thrust;
        telemetry[id + ".batteryAmps"] = BatteryAmps;
        telemetry[id + ".armed"] = Armed ? 1 : 0;
    }
}
