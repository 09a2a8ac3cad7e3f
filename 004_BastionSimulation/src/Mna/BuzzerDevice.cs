using System;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A piezo buzzer: electrically a 200 Ω load (25 mA at its 5 V rating); acoustically a square
/// wave. Held on DC it beeps at its resonance, as an active buzzer; driven with a PWM or tone it
/// follows the drive frequency and duty, measured from the edges of the voltage across it.
/// </summary>
public sealed class BuzzerDevice : CircuitDevice, IAudioEmitter
{
    public int NodePlus { get; init; }
    public int NodeMinus { get; init; }
    public double Ohms { get; init; } = 200.0;
    public double ResonantFrequencyHz { get; init; } = 2400.0;

    /// <summary>Above this voltage the drive counts as on.</summary>
    public double OnVolts { get; init; } = 1.5;

    public string EmitterId => ComponentId;
    public bool IsActive { get; private set; }
    public double FrequencyHz { get; private set; }
    public double DutyCycle { get; private set; } = 0.5;
    public double Volume { get; set; } = 0.8;
    public AudioWaveform Waveform => AudioWaveform.Square;

    private bool _high;
    private double _lastRise = double.NaN, _highTime, _period;

    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodePlus, NodeMinus, 1 / Ohms);

    public override void UpdateState(double[] x, double dt)
    {
        bool high = Volt(x, NodePlus) - Volt(x, NodeMinus) > OnVolts;
        double t = Now;
        if (high && !_high)
        {
            if (!double.IsNaN(_lastRise)) _period = t - _lastRise;
            _lastRise = t;
        }
        else if (!high && _high) _highTime = t - _lastRise;
        _high = high;
        // An edge within the last two periods (and 50 ms) means a tone is driving it.
        bool toneDriven = _period > 0 && t - _lastRise < Math.Min(2 * _period, 0.05);
        if (toneDriven)
        {
            FrequencyHz = 1 / _period;
            DutyCycle = Math.Clamp(_highTime / _period, 0.05, 0.95);
        }
        else
        {
            FrequencyHz = ResonantFrequencyHz;
            DutyCycle = 0.5;
        }
        IsActive = toneDriven || high;
    }

    public float GenerateSample(double time)
    {
        if (!IsActive || FrequencyHz <= 0) return 0f;
        double phase = time * FrequencyHz - Math.Floor(time * FrequencyHz);
        return (float)((phase < DutyCycle ? 1.0 : -1.0) * Volume);
    }
}
