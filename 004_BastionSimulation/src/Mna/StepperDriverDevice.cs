using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A microstepping bipolar stepper driver (A4988 carrier). Each rising STEP edge moves the
/// translator one microstep (MS1–MS3 choose full to 1/16) in the DIR direction; the two H-bridges
/// then chop the coil currents to CurrentLimit·cos θ and CurrentLimit·sin θ, θ starting at 45°.
/// Modelled as current sources fed from VMOT while the bridge has headroom, and as the fully-on
/// bridge (Rds(on) each side) when the coil cannot take that current. The carrier's pull-downs on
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

    private readonly bool[] _saturated = new bool[2];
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
            if (_saturated[c])
            {
                StampConductance(A, NodeMotorSupply, hi, 1 / RdsOn);
                StampConductance(A, lo, NodeMotorGnd, 1 / RdsOn);
            }
            else
            {
                StampCurrent(b, NodeMotorSupply, hi, amps);
                StampCurrent(b, lo, NodeMotorGnd, amps);
            }
        }
    }

    public bool UpdateOperatingPoint(double[] x)
    {
        if (!Active) return true;
        bool settled = true;
        for (int c = 0; c < 2; c++)
        {
            var (hi, lo, amps) = Bridge(c);
            bool saturate = _saturated[c]
                ? (Volt(x, NodeMotorSupply) - Volt(x, hi)) / RdsOn <= amps
                : Volt(x, hi) > Volt(x, NodeMotorSupply) || Volt(x, lo) < Volt(x, NodeMotorGnd);
            settled &= saturate == _saturated[c];
            _saturated[c] = saturate;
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
