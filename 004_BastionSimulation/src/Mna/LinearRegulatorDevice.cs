using System;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A linear regulator: drops Vin(GND) down to a fixed output, with a small dropout and a
/// quiescent draw — it eats the headroom as heat. Modelled as an ideal source regulating V(Out
/// − GND) to <c>min(SetVoltage, Vin − GND − Dropout)</c> through a small Rout, the way a real LDO
/// sags as it loses headroom; once the input is below the dropout it behaves like the Rout it has.
///
/// Optionally (when <see cref="ThermalResistance"/> &gt; 0) a first‑order thermal model tracks
/// junction temperature from dissipated power; once it rises above the shutdown threshold the
/// pass element is treated as open (an over‑temp‑protection "thermal shutdown") until it cools
/// past the hysteresis band. Off by default (Rθ = 0).
/// </summary>
public class LinearRegulatorDevice : CircuitDevice, INonlinearDevice
{
    public int NodeIn { get; set; }
    public int NodeGnd { get; set; }
    public int NodeOut { get; set; }
    public double SetVoltage { get; set; } = 5.0;
    public double Dropout { get; set; } = 2.0;
    public double QuiescentCurrent { get; set; } = 0.005;
    public double OutputResistance { get; set; } = 0.05;
    public double MaxCurrent { get; set; } = 1.5;
    public bool CurrentLimited { get; private set; }

    /// <summary>The current regulated target V(Out) − V(GND), after dropout and the set voltage.</summary>
    public double Target { get; private set; }

    /// <summary>The current sourced at Out (load only), after the last solve.</summary>
    public double OutputCurrent { get; private set; }
    public double Current => OutputCurrent;

    private double _vinRel, _voutRel, _inputDraw;

    // ---- thermal state ----
    /// <summary>Thermal resistance junction→ambient (°C/W). 0 disables the thermal model.</summary>
    public double ThermalResistance { get; set; }
    public double AmbientC { get; set; } = 25.0;
    public double ThermalTimeConstant { get; set; } = 5.0;
    public double ShutdownTempC { get; set; } = 150.0;
    public double ShutdownHysteresisC { get; set; } = 20.0;
    private double _tj = double.NaN;

    /// <summary>True while the thermal model has shut the regulator off (latched until it cools).</summary>
    public bool ThermalShutdown { get; private set; }
    public double JunctionTempC => double.IsNaN(_tj) ? AmbientC : _tj;

    public override double PowerDissipated =>
        Math.Max(0.0, (_vinRel - _voutRel) * OutputCurrent) + _vinRel * QuiescentCurrent;

    private static double V(double[] s, int node) => node <= 0 ? 0.0 : s[node - 1];

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        // Conductance of the output resistance; a zero OutputResistance gives infinity here and
        // poisons the stamp.
        double g = 1.0 / OutputResistance;
        if (ThermalShutdown)
        {
            // In shutdown only a tiny conductance is stamped so the Out row stays non-singular
            // while the pass element is open.
            if (NodeOut > 0) A[NodeOut - 1, NodeOut - 1] += 1e-9;
        }
        else if (CurrentLimited)
        {
            // Current limit replaces the source with a fixed MaxCurrent injection into Out,
            // returned from GND; 1e-9 keeps the row solvable.
            if (NodeOut > 0) { A[NodeOut - 1, NodeOut - 1] += 1e-9; b[NodeOut - 1] += MaxCurrent; }
            if (NodeGnd > 0) b[NodeGnd - 1] -= MaxCurrent;
        }
        else
        {
            // Norton form of a Target source through Rout between Out and GND: g on the diagonals,
            // −g off-diagonal, g·Target on the right-hand side.
            if (NodeOut > 0)
            {
                A[NodeOut - 1, NodeOut - 1] += g;
                if (NodeGnd > 0) A[NodeOut - 1, NodeGnd - 1] -= g;
                b[NodeOut - 1] += g * Target;
            }
            if (NodeGnd > 0)
            {
                A[NodeGnd - 1, NodeGnd - 1] += g;
                if (NodeOut > 0) A[NodeGnd - 1, NodeOut - 1] -= g;
                b[NodeGnd - 1] -= g * Target;
            }
        }

        // The input draw flows from In to GND, so the regulator also loads its supply with the
        // quiescent current.
        if (NodeGnd > 0) b[NodeGnd - 1] += _inputDraw;
        if (NodeIn > 0) b[NodeIn - 1] -= _inputDraw;
    }

    public bool UpdateOperatingPoint(double[] solution)
    {
        double vIn = V(solution, NodeIn), vGnd = V(solution, NodeGnd), vOut = V(solution, NodeOut);
        // Regulated level, clamped to [0, SetVoltage]: Vin−GND = 6 V with 2 V dropout gives 4 V,
        // not 5 V.
        double headroom = Math.Min(SetVoltage, Math.Max(0.0, vIn - vGnd - Dropout));
        if (ThermalShutdown)
        {
            double quiescentOnly = QuiescentCurrent;
            // Converges only once Target has decayed near zero and the draw has settled on the
            // quiescent current alone.
            bool ok = Math.Abs(Target) < 1e-4 && Math.Abs(quiescentOnly - _inputDraw) < 1e-6;
            Target = 0.5 * Target;
            CurrentLimited = false;
            _inputDraw = 0.5 * (_inputDraw + quiescentOnly);
            return ok;
        }

        bool wasLimited = CurrentLimited;

        // Positive current flows out of Out into the load.
        double iOut = CurrentLimited ? MaxCurrent : (Target + vGnd - vOut) / OutputResistance;
        if (!CurrentLimited && iOut > MaxCurrent) CurrentLimited = true;
        else if (CurrentLimited && vOut - vGnd >= headroom - 1e-3) CurrentLimited = false;
        if (CurrentLimited) iOut = MaxCurrent;
        double iInput = Math.Max(0.0, iOut) + QuiescentCurrent;

        // Not settled while the limit state flips or Target and the draw still move between
        // iterations.
        bool settled = CurrentLimited == wasLimited
                       && Math.Abs(headroom - Target) < 1e-4
                       && Math.Abs(iInput - _inputDraw) < 1e-6;
        // Half-step damping: each iteration moves Target and the draw halfway toward the new
        // value, which keeps Newton iterations from oscillating.
        Target = 0.5 * (Target + headroom);
        _inputDraw = 0.5 * (_inputDraw + iInput);
        return settled;
    }

    public override void UpdateState(double[] solution, double dt)
    {
        double vGnd = V(solution, NodeGnd), vOut = V(solution, NodeOut);
        OutputCurrent = CurrentLimited ? MaxCurrent : (Target + vGnd - vOut) / OutputResistance;
        _vinRel = V(solution, NodeIn) - vGnd;
        _voutRel = vOut - vGnd;

        if (ThermalShutdown)
            OutputCurrent = 0.0;                                 // pass element open — no load current

        if (ThermalResistance > 0.0)
        {
            if (double.IsNaN(_tj)) _tj = AmbientC;
            double targetT = AmbientC + PowerDissipated * ThermalResistance;
            // Exact first-order step: with dt equal to τ, Tj covers about 63% of the gap to the
            // steady-state temperature.
            _tj += (targetT - _tj) * (1.0 - Math.Exp(-Math.Max(dt, 0.0) / Math.Max(ThermalTimeConstant, 1e-6)));
            // Shutdown trips at ShutdownTempC and clears only below ShutdownTempC −
            // ShutdownHysteresisC, 130 °C by default.
            if (!ThermalShutdown && _tj >= ShutdownTempC) ThermalShutdown = true;
            else if (ThermalShutdown && _tj <= ShutdownTempC - ShutdownHysteresisC) ThermalShutdown = false;
        }
    }
}
