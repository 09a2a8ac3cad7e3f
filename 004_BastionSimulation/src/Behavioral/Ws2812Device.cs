using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A WS2812B addressable LED. It times the 800 kHz stream on DIN: each bit is a high pulse, 0.4 µs
/// for a 0 and 0.8 µs for a 1 (the split is at 0.6 µs). The first 24 bits after a reset are its own
/// colour, green, red, blue, most significant bit first; every later bit it passes on DOUT to the
/// next LED of the chain. The line low for 50 µs or more is a reset, and the colour received
/// lights the LED. The canvas shows it through the part's "hexColor"; each lit channel draws its
/// share of the 20 mA it takes at full brightness from VDD.
/// </summary>
public sealed class Ws2812Device : SensorDevice, IPinListener
{
    private const double OneThresholdSeconds = 0.6e-6, ResetSeconds = 50e-6, ChannelAmps = 0.02;

    private bool _high, _passing;
    private double _roseAt, _fellAt = double.NegativeInfinity;
    private int _bits, _received, _shown = -1;

    public int NodeDin { get; init; } = -1;
    public int NodeDout { get; init; } = -1;

    /// <summary>The colour lit, 0xRRGGBB.</summary>
    private int Rgb { get; set; }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        if (!Powered) return;
        double amps = ChannelAmps * ((Rgb >> 16) + (Rgb >> 8 & 0xFF) + (Rgb & 0xFF)) / 255.0;
        StampConductance(A, NodeVcc, NodeGnd, amps / Math.Max(Supply, 1));
    }

    protected override void PowerLost()
    {
        Rgb = 0;
        _bits = 0;
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (!_high && Now - _fellAt >= ResetSeconds) Latch();
    }

    private void Latch()
    {
        if (_bits >= 24) Rgb = (_received >> 8 & 0xFF) << 16 | (_received >> 16 & 0xFF) << 8 | (_received & 0xFF);
        _bits = 0;
    }

    /// <summary>It times what it hears, so it takes the edges through <see cref="OnPinEdge"/>.</summary>
    public void OnPinLevel(int node, bool high) { }

    public void OnPinEdge(int node, bool high, bool driven, double time)
    {
        if (node != NodeDin || !Powered) return;
        high &= driven;
        if (high == _high) return;
        _high = high;
        if (high)
        {
            if (time - _fellAt >= ResetSeconds) Latch();
            _roseAt = time;
            _passing = _bits >= 24;
        }
        else
        {
            _fellAt = time;
            if (!_passing)
            {
                _received = (_received << 1 | (time - _roseAt > OneThresholdSeconds ? 1 : 0)) & 0xFFFFFF;
                _bits++;
            }
        }
        if (_passing && NodeDout > 0 && Owner is not null)
            foreach (var d in Owner.Devices)
                if (d is IPinListener next && d != this) next.OnPinEdge(NodeDout, high, true, time);
    }

    /// <summary>The colour goes to the canvas when it changes.</summary>
    public override void EndFrame()
    {
        if (Component is null || Rgb == _shown) return;
        _shown = Rgb;
        Component.Parameters["hexColor"] = $"#{Rgb:X6}";
    }
}
