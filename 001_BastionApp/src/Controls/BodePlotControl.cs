/*
 * Draws an AC sweep as two stacked panels on a shared logarithmic frequency axis, with gain in dB
 * on top and phase in degrees below. Render reads Result each time it draws. It derives the axis
 * ranges, unwraps the phase, then draws the grid, both curves, the -3 dB and 0 dB markers and the
 * crosshair readout. The pointer handlers only set or clear _cursorHz and request a redraw.
 * PlotArea and FrequencyAt use the same geometry as Render, so the crosshair lands on the
 * frequency under the mouse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Bastion.Simulation.Mna;

namespace Bastion.App.Controls;

/// <summary>
/// Stacked gain/phase Bode plot for an AC small-signal sweep. Log-frequency axis,
/// gain in dB, phase in degrees; a crosshair readout and -3 dB / unity-gain markers
/// give a sweep the same quantitative cursors a bench scope has. Purely presentational.
/// </summary>
public class BodePlotControl : Control
{
    public static readonly StyledProperty<AcSweepResult?> ResultProperty =
        AvaloniaProperty.Register<BodePlotControl, AcSweepResult?>(nameof(Result));

    private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#09090b"));
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse("#1c1c21"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#9a9aa3"));
    private static readonly IBrush MagBrush = new SolidColorBrush(Color.Parse("#4da3e0"));
    private static readonly IBrush PhaseBrush = new SolidColorBrush(Color.Parse("#f59e0b"));
    private static readonly IBrush MarkBrush = new SolidColorBrush(Color.Parse("#22c55e"));
    private static readonly IPen GridPen = new Pen(GridBrush);
    private static readonly IPen AxisPen = new Pen(new SolidColorBrush(Color.Parse("#2a2a31")));
    private static readonly IPen MagPen = new Pen(MagBrush, 2);
    private static readonly IPen PhasePen = new Pen(PhaseBrush, 2);
    private static readonly IPen CursorPen = new Pen(new SolidColorBrush(Color.Parse("#e4e4e7")), 1,
        new DashStyle(new double[] { 3, 3 }, 0));
    private static readonly IPen MarkPen = new Pen(MarkBrush, 1, new DashStyle(new double[] { 2, 4 }, 0));
    private static readonly Typeface UiTypeface = new("fonts:Inter#Inter");

    /// <summary>
    /// Frequency under the mouse. Null hides the crosshair; the pointer handlers write it and
    /// Render reads it.
    /// </summary>
    private double? _cursorHz;

    public AcSweepResult? Result
    {
        get => GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    /// <summary>
    /// Setting Result redraws the control by itself, but a change to _cursorHz does not, so the
    /// pointer handlers call InvalidateVisual.
    /// </summary>
    static BodePlotControl() => AffectsRender<BodePlotControl>(ResultProperty);

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var r = Result;
        // Fewer than two points gives no frequency span to map against; Render also draws no plot
        // in this case.
        if (r is null || r.Points.Count < 2)
        {
            return;
        }
        var plot = PlotArea();
        var x = e.GetPosition(this).X;
        // Leaving the plot horizontally clears the crosshair instead of clamping it to an edge.
        if (x < plot.Left || x > plot.Right)
        {
            _cursorHz = null;
            InvalidateVisual();
            return;
        }
        // Log-spaced frequencies -> cursor frequency is exponential in screen position.
        _cursorHz = FrequencyAt(x, plot, r);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _cursorHz = null;
        InvalidateVisual();
    }

    /// <summary>
    /// The margins leave 64 px on the left for dB and degree labels and 30 px at the bottom for
    /// frequency labels. For example, a 400x300 control gives a 320x258 plot. The 10 px minimum
    /// keeps the size positive when the control is tiny.
    /// </summary>
    private Rect PlotArea() => new(64, 12, Math.Max(10, Bounds.Width - 64 - 16), Math.Max(10, Bounds.Height - 12 - 30));

    private static double FrequencyAt(double x, Rect plot, AcSweepResult r)
    {
        var log0 = Math.Log10(r.Points[0].FrequencyHz);
        var log1 = Math.Log10(r.Points[^1].FrequencyHz);
        // This is the inverse of XOfHz in Render. On a 10 Hz to 100 kHz sweep, the middle of the plot
        // maps to 10^2.5, about 316 Hz. It assumes the first and last frequencies are positive.
        return Math.Pow(10, log0 + (x - plot.Left) / plot.Width * (log1 - log0));
    }

    private static void Text(DrawingContext ctx, string text, Point at, IBrush brush, double size = 10,
        bool alignRight = false, bool alignCenter = false)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            UiTypeface, size, brush);
        // Right alignment ends the text at at.X and wins if both flags are set; centre alignment
        // centres the text on at.X.
        var x = alignRight ? at.X - ft.Width : alignCenter ? at.X - ft.Width / 2 : at.X;
        ctx.DrawText(ft, new Point(x, at.Y));
    }

    /// <summary>Engineering notation for a frequency with an engineering prefix.</summary>
    public static string FormatHz(double hz)
    {
        // Interpolation uses the current culture. For example, 2.5e6 gives "2.5 MHz", 1500 gives
        // "1.5 kHz" and 50 gives "50 Hz".
        if (hz >= 1e6)
        {
            return $"{hz / 1e6:0.###} MHz";
        }
        return hz >= 1e3 ? $"{hz / 1e3:0.###} kHz" : $"{hz:0.##} Hz";
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        ctx.FillRectangle(BackgroundBrush, new Rect(Bounds.Size));
        var r = Result;
        if (r is null || r.Points.Count < 2)
        {
            Text(ctx, "Choose an input source and an output net, then press Run sweep.", new Point(Bounds.Width / 2,
                Bounds.Height / 2 - 6), TextBrush, 12, alignCenter: true);
            return;
        }
        var plot = PlotArea();
        const double pad = 26;
        // The gain panel gets 58% of the height left after the gap. For a 258 px plot that is
        // 134.56 px for gain, a 26 px gap and 97.44 px for phase.
        var magRect = new Rect(plot.Left, plot.Top, plot.Width, (plot.Height - pad) * 0.58);
        var phRect = new Rect(plot.Left, magRect.Bottom + pad, plot.Width, plot.Height - magRect.Height - pad);

        // Axis ranges: magnitude rounded to 10 dB steps; phase unwrapped and rounded to 45 deg steps.
        var fLo = Math.Log10(r.Points[0].FrequencyHz);
        var fHi = Math.Log10(r.Points[^1].FrequencyHz);
        // The range gets a 3 dB margin and is rounded outward to 10 dB. For example, a maximum of
        // 6.2 gives 10 and a minimum of -41 gives -50.
        var magMax = Math.Ceiling((r.Points.Max(p => p.MagnitudeDb) + 3) / 10) * 10;
        var magMin = Math.Floor((r.Points.Min(p => p.MagnitudeDb) - 3) / 10) * 10;
        // Capping the range at 120 dB stops a deep null from squashing the rest of the curve; the
        // curve is clamped later instead.
        magMin = Math.Max(magMin, magMax - 120);
        if (magMax - magMin < 20)
        {
            magMin = magMax - 20;
        }

        var unwrapped = new List<double>();
        // Each phase is shifted by multiples of 360 until it lies within 180 of the previous one.
        // For example, -170 followed by 175 becomes -170, -185, so the curve does not jump.
        var prev = r.Points[0].PhaseDegrees;
        unwrapped.Add(prev);
        for (var i = 1; i < r.Points.Count; i++)
        {
            var phase = r.Points[i].PhaseDegrees;
            while (phase - prev > 180) phase -= 360;
            while (phase - prev < -180) phase += 360;
            unwrapped.Add(phase);
            prev = phase;
        }
        // The phase range gets a 5 degree margin and is rounded outward to 45 degrees. If the span
        // is under 90 degrees, it is widened by 45 on each side.
        var phMax = Math.Ceiling((unwrapped.Max() + 5) / 45) * 45;
        var phMin = Math.Floor((unwrapped.Min() - 5) / 45) * 45;
        if (phMax - phMin < 90)
        {
            phMax += 45;
            phMin -= 45;
        }

        // These map frequency, dB and degrees to pixels. XOfHz is the inverse of FrequencyAt.
        double XOfHz(double hz) => plot.Left + (Math.Log10(hz) - fLo) / (fHi - fLo) * plot.Width;
        double YOfDb(double db) => magRect.Bottom - (db - magMin) / (magMax - magMin) * magRect.Height;
        double YOfDeg(double deg) => phRect.Bottom - (deg - phMin) / (phMax - phMin) * phRect.Height;

        // Gridlines: decade lines for frequency, 10 dB and 45 deg for the amplitudes.
        for (var decade = (int)Math.Floor(fLo); decade <= (int)Math.Ceiling(fHi); decade++)
        {
            foreach (var mult in new[] { 1, 2, 5 })
            {
                var hz = mult * Math.Pow(10, decade);
                if (hz < r.Points[0].FrequencyHz || hz > r.Points[^1].FrequencyHz)
                {
                    continue;
                }
                var x = XOfHz(hz);
                ctx.DrawLine(mult == 1 ? AxisPen : GridPen, new Point(x, magRect.Top), new Point(x, magRect.Bottom));
                ctx.DrawLine(mult == 1 ? AxisPen : GridPen, new Point(x, phRect.Top), new Point(x, phRect.Bottom));
                if (mult == 1)
                {
                    Text(ctx, FormatHz(hz), new Point(x, phRect.Bottom + 6), TextBrush, 9, alignCenter: true);
                }
            }
        }
        // The small epsilon keeps the top line despite floating-point drift in the step. The 0 dB
        // line uses the axis pen.
        for (var db = magMin; db <= magMax + 1e-9; db += 10)
        {
            ctx.DrawLine(db == 0 ? AxisPen : GridPen, new Point(magRect.Left, YOfDb(db)), new Point(magRect.Right, YOfDb(db)));
            Text(ctx, $"{db:0} dB", new Point(magRect.Left - 6, YOfDb(db) - 6), TextBrush, 9, alignRight: true);
        }
        for (var deg = phMin; deg <= phMax + 1e-9; deg += 45)
        {
            ctx.DrawLine(GridPen, new Point(phRect.Left, YOfDeg(deg)), new Point(phRect.Right, YOfDeg(deg)));
            Text(ctx, $"{deg:0}°", new Point(phRect.Left - 6, YOfDeg(deg) - 6), TextBrush, 9, alignRight: true);
        }
        Text(ctx, "GAIN", new Point(magRect.Left + 6, magRect.Top + 2), MagBrush, 9);
        Text(ctx, "PHASE", new Point(phRect.Left + 6, phRect.Top + 2), PhaseBrush, 9);

        // Curves.
        var magGeom = new StreamGeometry();
        using (var gc = magGeom.Open())
        {
            for (var i = 0; i < r.Points.Count; i++)
            {
                // The point is clamped because the 120 dB cap can put low magnitudes below the
                // panel.
                var pt = new Point(XOfHz(r.Points[i].FrequencyHz), Math.Clamp(YOfDb(r.Points[i].MagnitudeDb), magRect.Top,
                    magRect.Bottom));
                if (i == 0) gc.BeginFigure(pt, false); else gc.LineTo(pt);
            }
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, MagPen, magGeom);

        var phGeom = new StreamGeometry();
        using (var gc = phGeom.Open())
        {
            for (var i = 0; i < r.Points.Count; i++)
            {
                var pt = new Point(XOfHz(r.Points[i].FrequencyHz), Math.Clamp(YOfDeg(unwrapped[i]), phRect.Top, phRect.Bottom));
                if (i == 0) gc.BeginFigure(pt, false); else gc.LineTo(pt);
            }
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, PhasePen, phGeom);

        // -3 dB and unity-gain (0 dB) markers.
        if (r.MinusThreeDbHz is { } threeDb)
        {
            var x = XOfHz(threeDb);
            ctx.DrawLine(MarkPen, new Point(x, magRect.Top), new Point(x, phRect.Bottom));
            Text(ctx, "-3 dB " + FormatHz(threeDb), new Point(x + 4, magRect.Top + 14), MarkBrush);
        }
        // The unity marker appears only when 0 dB falls inside the gain axis.
        if (r.UnityGainHz is { } unity && magMin < 0 && magMax > 0)
        {
            var x = XOfHz(unity);
            ctx.DrawLine(MarkPen, new Point(x, magRect.Top), new Point(x, phRect.Bottom));
            Text(ctx, "0 dB " + FormatHz(unity), new Point(x + 4, magRect.Top + 28), MarkBrush);
        }

        // Crosshair readout.
        if (_cursorHz is { } fc)
        {
            var x = XOfHz(fc);
            ctx.DrawLine(CursorPen, new Point(x, magRect.Top), new Point(x, phRect.Bottom));
            // The nearest sample is found by log-ratio distance, to match the log axis. The
            // readout shows sampled values, not interpolated ones. Its phase comes from PhaseAt,
            // not from the unwrapped list.
            var nearest = r.Points.OrderBy(p => Math.Abs(Math.Log10(p.FrequencyHz / fc))).First();
            var phase = r.PhaseAt(nearest.FrequencyHz);
            var readout = $"{FormatHz(nearest.FrequencyHz)}   {nearest.MagnitudeDb:0.00} dB   {phase:0.0}°";
            // Reserving 230 px keeps the 226 px box, which starts 4 px left of tx, inside the
            // right edge.
            var tx = Math.Min(x + 8, Bounds.Width - 230);
            ctx.FillRectangle(new SolidColorBrush(Color.Parse("#17171b")),
                new Rect(tx - 4, magRect.Top + 42, 226, 18));
            Text(ctx, readout, new Point(tx, magRect.Top + 44), new SolidColorBrush(Color.Parse("#e4e4e7")));
        }
    }
}
