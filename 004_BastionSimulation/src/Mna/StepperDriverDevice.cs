using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A microstepping bipolar stepper driver (A4988 carrier). Each rising STEP edge moves the
/// translator one microstep (MS1–MS3 choose full to 1/16) in the DIR direction; the two H-bridges
/// then chop the coil currents to CurrentLimit·cos θ and CurrentLimit·sin θ, θ starting at 45°.
/// Each bridge regulates (low side on, the high side a current source fed from VMOT) while it has
/// the headroom, drawing from VMOT only the duty-cycle share of the coil current (the rest
/// recirculates through the low side, as in slow decay); when the coil needs more voltage than VMOT it drives fully on, and when the coil
/// carries more than the target it decays fast, the bridge reversed, until the current is back
/// down. The carrier's pull-downs on
/// MS1–MS3 and ENABLE and its pull-up on SLEEP are stamped too; RESET floats, as on the board.
/// </summary>
public sealed class StepperDriverDevice : CircuitDevice, INonlinearDevice
{
    public int NodeEnable { get; init; }
    public required int[] NodeMicrostep { get; init; }
    public int NodeReset { get; init; }
    public int NodeSleep { get; init; }
    public int NodeStep { get; init; }
    public int NodeDirection { get; init; }
    public int NodeMotorSupply { get; init; }
    public int NodeMotorGnd { get; init; }
    public int NodeLogicSupply { get; init; }
    public int NodeLogicGnd { get; init; }

    /// <summary>Coil 1 (1A, 1B) and coil 2 (2A, 2B) output nodes.</summary>
    public required int[] CoilA { get; init; }
    public required int[] CoilB { get; init; }

    public double CurrentLimit { get; init; } = 1.0;
    public double RdsOn { get; init; } = 0.32;

    /// <summary>Translator position in sixteenth steps from home.</summary>
    public int MicrostepPosition { get; private set; }
    public bool Active { get; private set; }

    private enum Mode { Regulate, Drive, Decay }
    private readonly Mode[] _mode = new Mode[2];
    private readonly double[] _duty = new double[2];
    private bool _stepWasHigh;

    /// <summary>Target coil current, positive out of A into the coil.</summary>
    public double CoilTarget(int coil)
    {
        double theta = Math.PI / 4 + MicrostepPosition * (Math.PI / 2) / 16;
        return CurrentLimit * (coil == 0 ? Math.Cos(theta) : Math.Sin(theta));
    }

    private (int hi, int lo, double amps) Bridge(int coil)
    {
        double i = CoilTarget(coil);
        return i >= 0 ? (CoilA[coil], CoilB[coil], i) : (CoilB[coil], CoilA[coil], -i);
    }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        StampConductance(A, NodeLogicSupply, NodeLogicGnd, 0.008 / 5.0);
        StampConductance(A, NodeMotorSupply, NodeMotorGnd, 0.004 / 12.0);
        foreach (int ms in NodeMicrostep) StampConductance(A, ms, NodeLogicGnd, 1e-5);
        StampConductance(A, NodeEnable, NodeLogicGnd, 1e-5);
        StampConductance(A, NodeSleep, NodeLogicSupply, 1e-4);
        if (!Active) return;
        for (int c = 0; c < 2; c++)
        {
            var (hi, lo, amps) = Bridge(c);
            bool decay = _mode[c] == Mode.Decay;
            StampConductance(A, decay ? hi : lo, NodeMotorGnd, 1 / RdsOn);
            if (_mode[c] == Mode.Regulate)
            {
                StampCurrent(b, NodeMotorSupply, hi, amps * _duty[c]);
                StampCurrent(b, NodeMotorGnd, hi, amps * (1 - _duty[c]));
            }
            else StampConductance(A, NodeMotorSupply, decay ? lo : hi, 1 / RdsOn);
        }
    }

    public bool UpdateOperatingPoint(double[] x)
    {
        if (!Active) return true;
        bool settled = true;
        for (int c = 0; c < 2; c++)
        {
            var (hi, lo, amps) = Bridge(c);
            double span = Volt(x, NodeMotorSupply) - Volt(x, NodeMotorGnd), across = Volt(x, hi) - Volt(x, lo);
            var mode = _mode[c] switch
            {
                Mode.Regulate => across > span ? Mode.Drive : across < -span ? Mode.Decay : Mode.Regulate,
                Mode.Drive => (Volt(x, NodeMotorSupply) - Volt(x, hi)) / RdsOn > amps ? Mode.Regulate : Mode.Drive,
                _ => (Volt(x, NodeMotorGnd) - Volt(x, hi)) / RdsOn < amps ? Mode.Regulate : Mode.Decay,
            };
            settled &= mode == _mode[c];
            _mode[c] = mode;
            _duty[c] = span > 0 ? Math.Clamp((Volt(x, hi) - Volt(x, NodeMotorGnd)) / span, 0, 1) : 0;
        }
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        double gnd = Volt(x, NodeLogicGnd), vdd = Volt(x, NodeLogicSupply) - gnd, threshold = 0.5 * vdd;
        bool High(int node) => Volt(x, node) - gnd > threshold;
        if (!High(NodeReset)) MicrostepPosition = 0;
        Active = vdd > 3.0 && Volt(x, NodeMotorSupply) - Volt(x, NodeMotorGnd) > 8.0
                 && !High(NodeEnable) && High(NodeSleep) && High(NodeReset);
        bool step = High(NodeStep);
        if (Active && step && !_stepWasHigh)
        {
            int mode = (High(NodeMicrostep[0]) ? 1 : 0) | (High(NodeMicrostep[1]) ? 2 : 0) | (High(NodeMicrostep[2]) ? 4 : 0);
            int size = mode switch { 0 => 16, 1 => 8, 2 => 4, 3 => 2, _ => 1 };
            MicrostepPosition += High(NodeDirection) ? size : -size;
        }
        _stepWasHigh = step;
    }
}
