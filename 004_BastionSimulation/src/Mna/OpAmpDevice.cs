using System;
using System.Numerics;

namespace Bastion.Simulation.Mna;

/// <summary>
/// An operational amplifier (LM358): open-loop gain A0 with one pole at GBW/A0, an output that
/// swings from just above V− to 1.5 V below V+ (a single-supply part), a small output resistance
/// and the quiescent current of the package. Between rails the output is a linear controlled
/// source; Newton picks the region (linear, high, low) the solution sits in.
/// </summary>
public sealed class OpAmpDevice : CircuitDevice, INonlinearDevice
{
    public int NodeNonInverting { get; init; }
    public int NodeInverting { get; init; }
    public int NodeOutput { get; init; }
    public int NodePositiveSupply { get; init; }
    public int NodeNegativeSupply { get; init; }
    public double OpenLoopGain { get; init; } = 1e5;
    public double GainBandwidthHz { get; init; } = 1e6;
    public double OutputOhms { get; init; } = 10.0;
    public double HighHeadroom { get; init; } = 1.5;
    public double LowHeadroom { get; init; } = 0.02;
    public double QuiescentCurrent { get; init; } = 0.7e-3;

    private enum Region { Linear, High, Low }
    private Region _region;
    private double _y; // the internal (pre-clamp) output the pole integrates

    private double PoleSeconds => OpenLoopGain / (2 * Math.PI * GainBandwidthHz);

    /// <summary>The internal output y = α·y_prev + β·(V+ − V−) for this step; at DC simply A0·(V+ − V−).</summary>
    private (double alpha, double beta) Pole(double dt)
    {
        if (dt <= 0) return (0, OpenLoopGain);
        double r = dt / PoleSeconds;
        return (1 / (1 + r), OpenLoopGain * r / (1 + r));
    }

    private double _lastDt;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        _lastDt = dt;
        double g = 1.0 / OutputOhms;
        // The quiescent draw is a conductance between the rails sized at a 5 V supply.
        StampConductance(A, NodePositiveSupply, NodeNegativeSupply, QuiescentCurrent / 5.0);
        switch (_region)
        {
            case Region.High:
                StampSeriesDrop(A, b, NodePositiveSupply, NodeOutput, HighHeadroom, g);
                break;
            case Region.Low:
                StampSeriesDrop(A, b, NodeOutput, NodeNegativeSupply, LowHeadroom, g);
                break;
            default:
                var (alpha, beta) = Pole(dt);
                // Output current g·(α·y_prev + β·(V+ − V−) − Vout), from ground into the output.
                StampConductance(A, NodeOutput, 0, g);
                StampControlledCurrent(A, b, 0, NodeOutput, NodeNonInverting, NodeInverting, g * beta, g * alpha * _y, 0);
                break;
        }
    }

    /// <summary>
    /// The DC stamp carries the gain A0; between the rails the pole turns it into
    /// A0 / (1 + jωτ), so the difference is added to the output row.
    /// </summary>
    public override void StampAc(Complex[,] A, double omega)
    {
        if (_region != Region.Linear || NodeOutput <= 0) return;
        Complex extra = OpenLoopGain / OutputOhms * (1 / new Complex(1, omega * PoleSeconds) - 1);
        if (NodeNonInverting > 0) A[NodeOutput - 1, NodeNonInverting - 1] -= extra;
        if (NodeInverting > 0) A[NodeOutput - 1, NodeInverting - 1] += extra;
    }

    private double Internal(double[] x, double dt)
    {
        var (alpha, beta) = Pole(dt);
        return alpha * _y + beta * (Volt(x, NodeNonInverting) - Volt(x, NodeInverting));
    }

    public bool UpdateOperatingPoint(double[] x)
    {
        double y = Internal(x, _lastDt);
        double hi = Volt(x, NodePositiveSupply) - HighHeadroom, lo = Volt(x, NodeNegativeSupply) + LowHeadroom;
        var region = y > hi ? Region.High : y < lo || hi < lo ? Region.Low : Region.Linear;
        bool settled = region == _region;
        _region = region;
        return settled;
    }

    public override void UpdateState(double[] x, double dt)
    {
        double hi = Volt(x, NodePositiveSupply) - HighHeadroom, lo = Volt(x, NodeNegativeSupply) + LowHeadroom;
        // The integrator is held within half a volt of the rails, so leaving saturation takes no
        // more than a real recovery time.
        _y = Math.Clamp(Internal(x, dt), Math.Min(lo, hi) - 0.5, Math.Max(lo, hi) + 0.5);
    }
}
