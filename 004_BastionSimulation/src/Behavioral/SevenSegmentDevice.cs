using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A one-digit seven-segment LED display: its eight segment LEDs are ordinary diodes in the circuit,
/// and the surface lights each segment of a 9×11 glyph as brightly as its LED's current (full at
/// 10 mA). Segment order a, b, c, d, e, f, g, dp.
/// </summary>
public sealed class SevenSegmentDevice : DisplayDevice
{
    public DiodeDevice[] Segments { get; init; } = [];

    public override string Kind => "sevenseg";
    public override int PixelWidth => 9;
    public override int PixelHeight => 11;

    public override double Pixel(int x, int y)
    {
        int s = SegmentAt(x, y);
        return s < 0 || s >= Segments.Length ? 0 : Math.Clamp(Segments[s].Current / 0.010, 0, 1);
    }

    /// <summary>Which segment a glyph dot belongs to, −1 for none.</summary>
    private static int SegmentAt(int x, int y) => (x, y) switch
    {
        (8, 10) => 7,
        (>= 1 and <= 5, 0) => 0,
        (6, >= 1 and <= 4) => 1,
        (6, >= 6 and <= 9) => 2,
        (>= 1 and <= 5, 10) => 3,
        (0, >= 6 and <= 9) => 4,
        (0, >= 1 and <= 4) => 5,
        (>= 1 and <= 5, 5) => 6,
        _ => -1,
    };

    public override void Stamp(double[,] A, double[] b, double dt) { }

    public override void UpdateState(double[] solution, double dt) => Powered = true;
}
