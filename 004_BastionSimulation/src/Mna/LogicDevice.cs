using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A 74HC logic IC. Its inputs are read against its own VCC and GND pins with CMOS thresholds
/// (high above 0.7 VCC, low below 0.3 VCC, the last level in between); each enabled output is a
/// 50 Ω switch to VCC or to GND, a disabled one floats, and a part whose supply is under 2 V drives
/// nothing and forgets its state. The gates and selectors settle within a step as Newton
/// iterates; flip-flops, counters and latches change on the edges seen at the end of a step, or
/// the moment a microcontroller drives one of their inputs, so a sketch's shiftOut clocks a
/// 74HC595 however many edges fall inside one step. The quad gates and the quad selector are one unit each, as the
/// catalog draws them; the 74HC74 holds both its flip-flops.
/// </summary>
public sealed class LogicDevice : CircuitDevice, INonlinearDevice, IPinListener
{
    /// <summary>
    /// Each part's input and output pin ids (the catalog's), in the bit order its logic reads and
    /// writes them. The 74HC245's A and B pins are on both lists: DIR picks which side it drives.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string[] Inputs, string[] Outputs)> Pinouts = new Dictionary<string, (string[], string[])>
    {
        ["std:74hc00"] = (["A", "B"], ["Y"]),
        ["std:74hc02"] = (["A", "B"], ["Y"]),
        ["std:74hc04"] = (["A"], ["Y"]),
        ["std:74hc08"] = (["A", "B"], ["Y"]),
        ["std:74hc32"] = (["A", "B"], ["Y"]),
        ["std:74hc86"] = (["A", "B"], ["Y"]),
        ["std:74hc74"] = (["D", "CLK", "CLR", "PRE", "D2", "CLK2", "CLR2", "PRE2"], ["Q", "QBAR", "Q2", "QBAR2"]),
        ["std:74hc161"] = (["CLK", "CLR", "LOAD", "EN", "ENT", "D0", "D1", "D2", "D3"], ["Q0", "Q1", "Q2", "Q3", "RCO"]),
        ["std:74hc595"] = (["SER_IN", "CLK", "CLR", "RCLK", "OE"], ["Q0", "Q1", "Q2", "Q3", "Q4", "Q5", "Q6", "Q7", "SER_OUT"]),
        ["std:74hc157"] = (["S0", "D0", "D1", "EN"], ["Y"]),
        ["std:74hc138"] = (["A", "B", "C", "EN", "G2A", "G2B"], ["Y0", "Y1", "Y2", "Y3", "Y4", "Y5", "Y6", "Y7"]),
        ["std:74hc245"] = (["DIR", "OE", .. Octal("A"), .. Octal("B")], [.. Octal("A"), .. Octal("B")]),
        ["std:74hc373"] = (["OE", "LE", .. Octal("D")], Octal("Q")),
        ["std:74hc540"] = (["OE1", "OE2", .. Octal("A")], Octal("Y")),
    };

    private static string[] Octal(string prefix) => [prefix + "1", prefix + "2", prefix + "3", prefix + "4", prefix + "5", prefix + "6", prefix + "7", prefix + "8"];

    public const double OutputOhms = 50.0;
    public const double MinSupplyVolts = 2.0;
    public const double VihFraction = 0.7, VilFraction = 0.3;

    /// <summary>Quiescent supply current at 5 V, drawn as a resistor; it also pulls an open supply pin to the other.</summary>
    public const double QuiescentAmps = 2e-6;

    private const int MaxChangesPerStep = 8;

    /// <summary>The catalog id, a key of <see cref="Pinouts"/>.</summary>
    public required string Part { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }

    /// <summary>Nodes in <see cref="Pinouts"/> order; −1 for an unconnected pin (an input reads low, an output drives nothing).</summary>
    public required int[] InputNodes { get; init; }
    public required int[] OutputNodes { get; init; }

    private long _in, _held, _state, _latch;
    private int _changes;
    private bool _powered;

    /// <summary>Output levels (bit i is output i) and which outputs drive; a disabled output floats.</summary>
    private long _outputs, _enabled;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        StampConductance(A, NodeVcc, NodeGnd, QuiescentAmps / 5.0);
        if (!_powered) return;
        for (int i = 0; i < OutputNodes.Length; i++)
            if (OutputNodes[i] >= 0 && (_enabled >> i & 1) != 0)
                StampConductance(A, OutputNodes[i], (_outputs >> i & 1) != 0 ? NodeVcc : NodeGnd, 1 / OutputOhms);
    }

    /// <summary>Reads the inputs at this iteration and sets the outputs they give; settled when no output moved.</summary>
    public bool UpdateOperatingPoint(double[] x)
    {
        bool powered = ReadInputs(x);
        var (value, enabled) = powered ? Evaluate() : (0L, 0L);
        if (powered == _powered && enabled == _enabled && ((value ^ _outputs) & enabled) == 0) return true;
        // A loop of gates still toggling after a few changes is metastable (an SR latch powered up
        // with both outputs alike): from then on each part moves only at random, so the loop falls
        // one way or the other as a real one does.
        if (_changes >= MaxChangesPerStep && Random.Shared.Next(2) == 0) return true;
        _changes++;
        (_powered, _outputs, _enabled) = (powered, value, enabled);
        return false;
    }

    /// <summary>After a step: the edges since the last one clock the state, then the outputs follow it.</summary>
    public override void UpdateState(double[] x, double dt)
    {
        _powered = ReadInputs(x);
        if (_powered) Clock();
        else _state = _latch = 0;
        _held = _in;
        (_outputs, _enabled) = _powered ? Evaluate() : (0L, 0L);
        _changes = 0;
    }

    /// <summary>A microcontroller drove a net this part reads: its edge clocks the part at once.</summary>
    public void OnPinLevel(int node, bool high)
    {
        if (!_powered) return;
        bool mine = false;
        for (int i = 0; i < InputNodes.Length; i++)
            if (InputNodes[i] == node)
            {
                _in = high ? _in | 1L << i : _in & ~(1L << i);
                mine = true;
            }
        if (!mine) return;
        Clock();
        _held = _in;
        (_outputs, _enabled) = Evaluate();
    }

    /// <summary>The input levels, with hysteresis between the thresholds; true while the supply is up.</summary>
    private bool ReadInputs(double[] x)
    {
        double gnd = Volt(x, NodeGnd), vcc = Volt(x, NodeVcc) - gnd;
        for (int i = 0; i < InputNodes.Length; i++)
        {
            double v = InputNodes[i] < 0 ? 0 : Volt(x, InputNodes[i]) - gnd;
            bool high = v > VihFraction * vcc || (In(i) && v >= VilFraction * vcc);
            _in = high ? _in | 1L << i : _in & ~(1L << i);
        }
        return vcc >= MinSupplyVolts;
    }

    private bool In(int i) => (_in >> i & 1) != 0;

    private bool Rising(int i) => ((_in & ~_held) >> i & 1) != 0;

    /// <summary>The outputs the inputs and the stored state give now: (levels, enabled).</summary>
    private (long Value, long Enabled) Evaluate()
    {
        long x = _in;
        switch (Part)
        {
            case "std:74hc00": return (~(x & x >> 1) & 1, 1);
            case "std:74hc02": return (~(x | x >> 1) & 1, 1);
            case "std:74hc04": return (~x & 1, 1);
            case "std:74hc08": return (x & x >> 1 & 1, 1);
            case "std:74hc32": return ((x | x >> 1) & 1, 1);
            case "std:74hc86": return ((x ^ x >> 1) & 1, 1);
            case "std:74hc74":
            {
                // Two flip-flops, four inputs and two outputs each. Preset and clear act at once;
                // both low drive Q and QBAR high together.
                long value = 0;
                for (int u = 0; u < 2; u++)
                {
                    bool clr = In(4 * u + 2), pre = In(4 * u + 3), set = (_state >> u & 1) != 0;
                    bool q = !pre || (clr && set), qBar = !clr || (pre && !set);
                    value |= ((q ? 1L : 0) | (qBar ? 2L : 0)) << 2 * u;
                }
                return (value, 15);
            }
            case "std:74hc161":
            {
                long q = In(1) ? _state : 0;
                return (q | (In(4) && q == 15 ? 16L : 0), 31);
            }
            case "std:74hc595":
            {
                // QH' shows the shift register's last stage whatever OE says.
                long shift = In(2) ? _state : 0;
                return (_latch | (shift >> 7 & 1) << 8, In(4) ? 0x100 : 0x1FF);
            }
            case "std:74hc157": return (!In(3) && (In(0) ? In(2) : In(1)) ? 1 : 0, 1);
            case "std:74hc138":
            {
                bool enabled = In(3) && !In(4) && !In(5);
                return (0xFF & ~(enabled ? 1L << (int)(x & 7) : 0), 0xFF);
            }
            case "std:74hc245":
                if (In(1)) return (0, 0);
                return In(0) ? ((x >> 2 & 0xFF) << 8, 0xFF00) : (x >> 10 & 0xFF, 0xFF);
            case "std:74hc373": return (In(1) ? x >> 2 & 0xFF : _latch, In(0) ? 0 : 0xFF);
            case "std:74hc540": return (~(x >> 2) & 0xFF, In(0) || In(1) ? 0 : 0xFF);
            default: return (0, 0);
        }
    }

    /// <summary>Moves the stored state on the inputs' edges since they were last clocked, and on the asynchronous inputs.</summary>
    private void Clock()
    {
        switch (Part)
        {
            case "std:74hc74":
                for (int u = 0, d = 0; u < 2; u++, d += 4)
                {
                    long bit = 1L << u;
                    if (!In(d + 2)) _state &= ~bit;
                    else if (!In(d + 3)) _state |= bit;
                    else if (Rising(d + 1)) _state = In(d) ? _state | bit : _state & ~bit;
                }
                break;
            case "std:74hc161":
                // LOAD low loads A–D on the clock; counting needs both ENP and ENT high.
                if (!In(1)) _state = 0;
                else if (Rising(0)) _state = !In(2) ? _in >> 5 & 15 : In(3) && In(4) ? (_state + 1) & 15 : _state;
                break;
            case "std:74hc595":
                // The storage register takes the shift register as it was before a shift on the same edge.
                if (Rising(3)) _latch = _state;
                if (!In(2)) _state = 0;
                else if (Rising(1)) _state = (_state << 1 | (In(0) ? 1L : 0)) & 0xFF;
                break;
            case "std:74hc373":
                if (In(1)) _latch = _in >> 2 & 0xFF;
                break;
        }
    }
}
