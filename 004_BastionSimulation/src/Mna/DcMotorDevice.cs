using System;
using System.Collections.Generic;
using Bastion.Core.Models;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A permanent-magnet brushed DC motor: armature resistance in series with a back-EMF Ke·ω, and a
/// rotor whose inertia the torque Kt·I accelerates against viscous friction. Ke and friction are
/// set from its rating (no-load speed and current at rated voltage) and the inertia from a 20 ms
/// mechanical time constant, the size of a hobby motor. The speed is written back to the part so
/// the canvas spins it.
/// </summary>
public sealed class DcMotorDevice : CircuitDevice, ITelemetrySource
{
    public int NodeA { get; init; }
    public int NodeB { get; init; }
    public ComponentInstance? Component { get; init; }
    public double RatedVolts { get; init; } = 5.0;
    public double ArmatureOhms { get; init; } = 5.0;
    public double NoLoadRpm { get; init; } = 9000.0;
    public double NoLoadAmps { get; init; } = 0.08;
    public double MechanicalTimeConstant { get; init; } = 0.02;

    /// <summary>Rotor speed (rad/s), positive when current flows from A to B.</summary>
    public double Omega { get; private set; }
    public double Current { get; private set; }
    public double Rpm => Omega * 60 / (2 * Math.PI);

    private double NoLoadOmega => NoLoadRpm * 2 * Math.PI / 60;
    private double Ke => (RatedVolts - NoLoadAmps * ArmatureOhms) / NoLoadOmega;
    private double Friction => Ke * NoLoadAmps / NoLoadOmega;
    private double Inertia => MechanicalTimeConstant * Ke * Ke / ArmatureOhms;

    public override void Stamp(double[,] A, double[] b, double dt)
        => StampSeriesDrop(A, b, NodeA, NodeB, Ke * Omega, 1 / ArmatureOhms);

    public override void UpdateState(double[] x, double dt)
    {
        Current = (Volt(x, NodeA) - Volt(x, NodeB) - Ke * Omega) / ArmatureOhms;
        // Semi-implicit in the friction so a large step cannot overshoot the steady speed.
        Omega = (Omega + dt * Ke * Current / Inertia) / (1 + dt * Friction / Inertia);
    }

    /// <summary>Only the copper loss is heat; the rest of the power turns the rotor.</summary>
    public override double PowerDissipated => Current * Current * ArmatureOhms;

    public override void EndFrame()
    {
        if (Component is not null) Component.MotorRpm = Math.Round(Rpm);
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        telemetry[id + ".rpm"] = Rpm;
        telemetry[id + ".batteryAmps"] = Current;
        telemetry[id + ".armed"] = 1;
    }
}
