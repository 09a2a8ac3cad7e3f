using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A single-cell Li-ion charger module (TP4056 with DW01A + 8205A protection). While IN is
/// powered it charges B+ against B− constant-current (a tenth of it below 2.9 V), then holds
/// 4.2 V, terminates when the current falls to a tenth and restarts below 4.05 V. The current is
/// drawn from IN+, as a linear charger does. OUT+ is B+; OUT− (and IN−) reach B− through the
/// protection MOSFETs, which open below 2.5 V on the cell and close again above 3.0 V.
/// </summary>
public sealed class LipoChargerDevice : CircuitDevice, INonlinearDevice
{
    public int NodeInPlus { get; init; }
    public int NodeInMinus { get; init; }
    public int NodeBatteryPlus { get; init; }
    public int NodeBatteryMinus { get; init; }
    public int NodeOutPlus { get; init; }
    public int NodeOutMinus { get; init; }
    public double ChargeCurrent { get; init; } = 1.0;
    public double FloatVoltage { get; init; } = 4.2;

    public const double TraceOhms = 0.005, ProtectionOhms = 0.05, RegulationOhms = 0.05;

    private enum Mode { Off, ConstantCurrent, ConstantVoltage }
    private Mode _mode = Mode.ConstantCurrent;

    public bool Charging { get; private set; } = true;
    public bool ProtectionOpen { get; private set; }

    /// <summary>Charge current into B+ after the last step.</summary>
    public double BatteryCurrent { get; private set; }

    private bool _powered;

    private double CcAmps(double vBat) => vBat < 2.9 ? ChargeCurrent / 10 : ChargeCurrent;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        StampConductance(A, NodeOutPlus, NodeBatteryPlus, 1 / TraceOhms);
        StampConductance(A, NodeInMinus, NodeOutMinus, 1 / TraceOhms);
        if (!ProtectionOpen) StampConductance(A, NodeOutMinus, NodeBatteryMinus, 1 / ProtectionOhms);
        if (!_powered || !Charging) return;
        if (_mode == Mode.ConstantCurrent)
            StampCurrent(b, NodeInPlus, NodeBatteryPlus, CcAmps(_vBat));
        else if (_mode == Mode.ConstantVoltage)
        {
            // g·(V(B−) + Vfloat − V(B+)) flows from IN+ into B+.
            double g = 1 / RegulationOhms;
            StampControlledCurrent(A, b, NodeInPlus, NodeBatteryPlus, NodeBatteryMinus, NodeBatteryPlus, g, g * FloatVoltage, 0);
        }
    }

    private double _vBat;

    private double CvAmps(double[] x) => (Volt(x, NodeBatteryMinus) + FloatVoltage - Volt(x, NodeBatteryPlus)) / RegulationOhms;

    public bool UpdateOperatingPoint(double[] x)
    {
        if (!_powered || !Charging) return true;
        double vBat = Volt(x, NodeBatteryPlus) - Volt(x, NodeBatteryMinus);
        var mode = _mode switch
        {
            Mode.ConstantCurrent => vBat >= FloatVoltage ? Mode.ConstantVoltage : Mode.ConstantCurrent,
            Mode.ConstantVoltage => CvAmps(x) > CcAmps(vBat) ? Mode.ConstantCurrent : CvAmps(x) < 0 ? Mode.Off : Mode.ConstantVoltage,
            _ => vBat < FloatVoltage ? Mode.ConstantCurrent : Mode.Off,
        };
        bool settled = mode == _mode;
        _mode = mode;
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        _vBat = Volt(x, NodeBatteryPlus) - Volt(x, NodeBatteryMinus);
        BatteryCurrent = !_powered || !Charging ? 0.0
            : _mode == Mode.ConstantCurrent ? CcAmps(_vBat)
            : _mode == Mode.ConstantVoltage ? Math.Max(CvAmps(x), 0.0) : 0.0;
        double vIn = Volt(x, NodeInPlus) - Volt(x, NodeInMinus);
        _powered = vIn > 4.0 && vIn > _vBat + 0.1;
        if (Charging && _mode == Mode.ConstantVoltage && BatteryCurrent < ChargeCurrent / 10) Charging = false;
        else if (!Charging && _vBat < 4.05) Charging = true;
        if (!ProtectionOpen && _vBat < 2.5) ProtectionOpen = true;
        else if (ProtectionOpen && _vBat > 3.0) ProtectionOpen = false;
    }
}
