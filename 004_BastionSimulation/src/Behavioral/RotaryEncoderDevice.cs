namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A KY-040 rotary encoder: two contacts to ground on CLK (phase A) and DT (phase B) and the push
/// button on SW, each with the module's 10 kΩ pull-up. At rest both contacts are open (CLK and DT
/// high). Turning it to the part's "position" (in detents) goes one detent at a time through the
/// four quadrature states, 1 ms each: clockwise (a higher position) A falls before B, back the
/// other way B before A. "pressed" closes the button.
/// </summary>
public sealed class RotaryEncoderDevice : SensorDevice
{
    private const double PhaseSeconds = 1e-3, PullUpOhms = 10e3, ContactOhms = 1.0;

    private int _detent, _phase, _direction;
    private double _nextPhase;

    public int NodeClk { get; init; } = -1;
    public int NodeDt { get; init; } = -1;
    public int NodeSw { get; init; } = -1;

    /// <summary>Contacts closed in each quadrature state, clockwise from rest: (A, B).</summary>
    private static readonly (bool A, bool B)[] Closed = [(false, false), (true, false), (true, true), (false, true)];

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        if (!Powered) return;
        var (a, bClosed) = Closed[_direction >= 0 ? _phase : (4 - _phase) % 4];
        Contact(A, b, NodeClk, a);
        Contact(A, b, NodeDt, bClosed);
        Contact(A, b, NodeSw, Flag("pressed"));
    }

    private void Contact(double[,] A, double[] b, int node, bool closed)
    {
        if (node <= 0) return;
        StampSeriesDrop(A, b, node, NodeGnd, Supply, 1 / PullUpOhms);
        if (closed) StampConductance(A, node, NodeGnd, 1 / ContactOhms);
    }

    /// <summary>A shaft turned while the module had no power gave no pulses: it starts where it stands.</summary>
    protected override void PowerOn() => (_detent, _phase) = ((int)Math.Round(Quantity("position", 0)), 0);

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        if (Now < _nextPhase) return;
        if (_phase == 0)
        {
            int target = (int)Math.Round(Quantity("position", 0));
            if (target == _detent) return;
            _direction = Math.Sign(target - _detent);
        }
        _nextPhase = Now + PhaseSeconds;
        if (++_phase < 4) return;
        _phase = 0;
        _detent += _direction;
    }
}
