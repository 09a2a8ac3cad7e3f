using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// An HC-SR04 ultrasonic ranger. A TRIG pulse of 10 µs or more sends its eight-cycle 40 kHz burst
/// (200 µs) when TRIG falls; ECHO then goes high for the round trip to the target: twice the part's
/// "distanceM" over the speed of sound at its temperature (its "tempC", else the ambient). A target
/// beyond "rangeMax" sends nothing back and ECHO times out after 38 ms; one nearer than "rangeMin"
/// reads as rangeMin. A trigger while ECHO is high is ignored.
/// </summary>
public sealed class HcSr04Device : SensorDevice, IPinListener
{
    private const double BurstSeconds = 200e-6, TimeoutSeconds = 0.038;

    private double _trigRose = double.NaN, _echoFrom = double.NaN, _echoUntil = double.NaN;

    public int NodeTrig { get; init; } = -1;
    public int NodeEcho { get; init; } = -1;

    private bool Echoing => Now >= _echoFrom && Now < _echoUntil;

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        StampDrive(A, b, NodeEcho, Echoing, 100);
    }

    /// <summary>It times what it hears, so it takes the edges through <see cref="OnPinEdge"/>.</summary>
    public void OnPinLevel(int node, bool high) { }

    public void OnPinEdge(int node, bool high, bool driven, double time)
    {
        if (node != NodeTrig || !Powered) return;
        if (high && driven) { _trigRose = time; return; }
        if (!(time - _trigRose >= 10e-6 - 1e-9) || time < _echoUntil) return;
        _trigRose = double.NaN;
        double min = Quantity("rangeMin", 0.02), max = Quantity("rangeMax", 4.0), distance = Math.Max(Quantity("distanceM", 1.0), min);
        double soundMs = 331.3 * Math.Sqrt(1 + TemperatureC / 273.15);
        _echoFrom = time + BurstSeconds;
        _echoUntil = _echoFrom + (distance > max ? TimeoutSeconds : 2 * distance / soundMs);
    }
}
