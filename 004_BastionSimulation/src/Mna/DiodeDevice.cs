using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A junction diode (Shockley), used for rectifiers, zeners and LEDs. The saturation current is
/// chosen so that the part drops its catalog forward voltage at its reference current; a zener adds
/// a reverse exponential that passes its test current at the zener voltage. Newton steps on the
/// junction voltage are limited the way SPICE does (pnjlim), so a diode switched straight onto a
/// supply still converges.
/// </summary>
public sealed class DiodeDevice : CircuitDevice, INonlinearDevice
{
    /// <summary>Thermal voltage kT/q at 25 °C.</summary>
    public const double ThermalVoltage = 0.025693;

    public int NodeAnode { get; init; }
    public int NodeCathode { get; init; }
    public double SaturationCurrent { get; init; } = 1e-14;
    public double Emission { get; init; } = 1.0;

    /// <summary>Zener voltage; 0 for a diode without a specified breakdown.</summary>
    public double BreakdownVoltage { get; init; }

    /// <summary>Reverse current at the zener voltage.</summary>
    public double BreakdownCurrent { get; init; } = 5e-3;
    public double BreakdownEmission { get; init; } = 1.5;

    /// <summary>True for an LED: reverse bias above <see cref="ReverseFaultVolts"/> reads as fitted the wrong way round.</summary>
    public bool IsLed { get; init; }
    public double ReverseFaultVolts { get; init; } = 2.5;

    /// <summary>V(anode) − V(cathode) and the forward current after the last step.</summary>
    public double Voltage { get; private set; }
    public double Current { get; private set; }

    private double _vd;

    /// <summary>A diode that drops <paramref name="forwardVolts"/> at <paramref name="referenceAmps"/>.</summary>
    public static double SaturationFor(double forwardVolts, double referenceAmps, double emission)
        => referenceAmps / (Math.Exp(forwardVolts / (emission * ThermalVoltage)) - 1.0);

    /// <summary>Current and small-signal conductance at junction voltage vd.</summary>
    public void Evaluate(double vd, out double current, out double conductance)
    {
        double nvt = Emission * ThermalVoltage;
        double e = SafeExp(vd / nvt);
        current = SaturationCurrent * (e - 1.0);
        conductance = SaturationCurrent * SafeExpSlope(vd / nvt) / nvt;
        if (BreakdownVoltage > 0)
        {
            double nzt = BreakdownEmission * ThermalVoltage;
            double u = (-vd - BreakdownVoltage) / nzt;
            current -= BreakdownCurrent * SafeExp(u);
            conductance += BreakdownCurrent * SafeExpSlope(u) / nzt;
        }
    }

    /// <summary>The junction voltage the device is linearised at.</summary>
    public double OperatingVoltage => _vd;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        Evaluate(_vd, out double i, out double g);
        g += MnaSolver.Gmin;
        StampConductance(A, NodeAnode, NodeCathode, g);
        StampCurrent(b, NodeAnode, NodeCathode, i - g * _vd);
    }

    public bool UpdateOperatingPoint(double[] solution)
    {
        double v = Volt(solution, NodeAnode) - Volt(solution, NodeCathode);
        double nvt = Emission * ThermalVoltage;
        double limited = LimitJunction(v, _vd, nvt, CriticalVoltage(nvt, SaturationCurrent));
        if (BreakdownVoltage > 0 && limited < -BreakdownVoltage)
        {
            double nzt = BreakdownEmission * ThermalVoltage;
            limited = -BreakdownVoltage - LimitJunction(-limited - BreakdownVoltage, -_vd - BreakdownVoltage, nzt, CriticalVoltage(nzt, BreakdownCurrent));
        }
        bool settled = limited == v && Math.Abs(v - _vd) <= Tolerance + 1e-9 * Math.Abs(v);
        _vd = limited;
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        Voltage = Volt(x, NodeAnode) - Volt(x, NodeCathode);
        Evaluate(Voltage, out double i, out _);
        Current = i;
    }

    public override string? PolarityFault => IsLed && Voltage < -ReverseFaultVolts
        ? $"{ComponentId} is reverse-biased by {-Voltage:F1} V: check which way round it is fitted"
        : null;

    /// <summary>The junction voltage above which SPICE starts limiting Newton steps.</summary>
    public static double CriticalVoltage(double nvt, double saturation) => nvt * Math.Log(nvt / (Math.Sqrt(2.0) * saturation));

    /// <summary>SPICE's pnjlim: a large forward step on an exponential junction becomes a logarithmic one.</summary>
    public static double LimitJunction(double vNew, double vOld, double nvt, double vCrit)
    {
        if (vNew > vCrit && Math.Abs(vNew - vOld) > 2 * nvt)
        {
            if (vOld > 0)
            {
                double arg = 1 + (vNew - vOld) / nvt;
                return arg > 0 ? vOld + nvt * Math.Log(arg) : vCrit;
            }
            return nvt * Math.Log(vNew / nvt);
        }
        return vNew;
    }

    /// <summary>e^x, continued as a straight line above x = 80 so a wild iterate cannot overflow.</summary>
    public static double SafeExp(double x) => x <= 80 ? Math.Exp(x) : Math.Exp(80) * (1 + x - 80);

    public static double SafeExpSlope(double x) => Math.Exp(Math.Min(x, 80));
}
