/*
 * Draws a Monte Carlo result as a histogram. Render asks the result for 36 bin counts and their
 * value range, widens that range to take in the nominal value and any limits, and pads it. One
 * local function, X, then maps values to pixels for the sigma band, the bars, the marker lines and
 * the tick labels. Setting Result or Unit triggers a repaint, and with no result or no samples
 * only a prompt is drawn.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Bastion.Simulation.Mna;

namespace Bastion.App.Controls;

/// <summary>
/// Histogram of a Monte Carlo result as a custom <see cref="Control"/>.
///
/// The axis spans the samples, the nominal value and the limits, padded by a fixed
/// 4% of that range.
/// </summary>
public class HistogramControl : Control
{
    public static readonly StyledProperty<MonteCarloResult?> ResultProperty =
        AvaloniaProperty.Register<HistogramControl, MonteCarloResult?>(nameof(Result));

    public static readonly StyledProperty<string> UnitProperty =
        AvaloniaProperty.Register<HistogramControl, string>(nameof(Unit), string.Empty);

    public MonteCarloResult? Result { get => GetValue(ResultProperty); set => SetValue(ResultProperty, value); }
    public string Unit { get => GetValue(UnitProperty); set => SetValue(UnitProperty, value); }

    /// <summary>
    /// Registering both properties invalidates the visual whenever either one is set, so callers
    /// need not request a repaint.
    /// </summary>
    static HistogramControl() => AffectsRender<HistogramControl>(ResultProperty, UnitProperty);

    private static readonly Typeface UiTypeface = new("fonts:Inter#Inter");
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#9A9AA3"));
    private static readonly IBrush BarBrush = new SolidColorBrush(Color.Parse("#4DA3E0"));
    private static readonly IBrush BadBarBrush = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush BandBrush = new SolidColorBrush(Color.Parse("#4DA3E0"), 0.12);
    private static readonly IPen NominalPen = new Pen(new SolidColorBrush(Color.Parse("#22C55E")), 1.5);
    private static readonly IPen LimitPen = new Pen(new SolidColorBrush(Color.Parse("#F59E0B")), 1.5, new DashStyle(new double[] { 4, 3 }, 0));
    private static readonly IPen AxisPen = new Pen(new SolidColorBrush(Color.Parse("#2A2A31")), 1);

    /// <summary>
    /// The point gives the top of the text; with center the measured width is halved so the text is
    /// centred on at.X.
    /// </summary>
    private static void Text(DrawingContext ctx, string text, Point at, IBrush brush, double size = 10, bool center = false)
    {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, UiTypeface, size, brush);
        ctx.DrawText(ft, new Point(center ? at.X - ft.Width / 2 : at.X, at.Y));
    }

    /// <summary>Formats an axis/stat value readably.</summary>
    public static string Format(double v) => Math.Abs(v) >= 1000 || (Math.Abs(v) > 0 && Math.Abs(v) < 0.01)
        ? v.ToString("0.###e+0", CultureInfo.InvariantCulture)
        : v.ToString("0.####", CultureInfo.InvariantCulture);

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        ctx.FillRectangle(new SolidColorBrush(Color.Parse("#09090B")), new Rect(Bounds.Size));
        var res = Result;
        // A null result or one with no samples stops here, so nothing below runs on empty data.
        if (res is null || res.Samples.Count == 0)
        {
            Text(ctx, "Choose a measurement and press Run.", new Point(Bounds.Width / 2, Bounds.Height / 2 - 6), TextBrush, 12, center: true);
            return;
        }

        const double left = 46, top = 14, bottom = 34;
        double right = Bounds.Width - 18;
        // Bottom reserves room for the axis tick labels below, not just the axis itself.
        var plot = new Rect(left + 2, top, Math.Max(10, right - (left + 2)), Math.Max(10, Bounds.Height - top - bottom));

        var counts = res.Histogram(36, out double minV, out double maxV);

        // Axis widened by the nominal/limits too, so an out-of-window distribution still
        // shows the limit lines rather than clipping them.
        double axLo = minV, axHi = maxV;
        // A missing limit falls back to the sample bound, which leaves the range unchanged.
        foreach (double b in new[] { res.Nominal, res.LowLimit ?? minV, res.HighLimit ?? maxV })
        {
            axLo = Math.Min(axLo, b);
            axHi = Math.Max(axHi, b);
        }
        // The 4% pad keeps end bars and lines off the plot edges. The 1e-12 keeps axHi above axLo
        // when every value is equal, so X never divides by zero. Example: samples from 9.8 to 10.2
        // with a high limit of 10.5 give a range of 0.7, a pad of 0.028 and an axis from 9.772 to
        // 10.528.
        double pad = (axHi - axLo) * 0.04 + 1e-12;
        axLo -= pad;
        axHi += pad;

        double X(double v) => plot.Left + (v - axLo) / (axHi - axLo) * plot.Width;

        // ±1 sigma band.
        double sigmaLeft = X(res.Mean - res.StdDev), sigmaRight = X(res.Mean + res.StdDev);
        // The width is held at one pixel or more, so a zero deviation still shows as a line at the
        // mean.
        ctx.FillRectangle(BandBrush, new Rect(sigmaLeft, plot.Top, Math.Max(1, sigmaRight - sigmaLeft), plot.Height));

        // Max(1, ...) keeps the height division finite when every count is zero, and the length
        // check avoids calling Max on an empty array.
        int peak = Math.Max(1, counts.Length == 0 ? 1 : counts.Max());
        double binWidth = (maxV - minV) / 36;
        for (int i = 0; i < 36; i++)
        {
            double v0 = minV + i * binWidth, v1 = v0 + binWidth;
            double c = (v0 + v1) / 2;
            // A bar turns red when its bin centre lies below the low limit or above the high one.
            // The bars span only the unpadded sample range, while X maps the padded axis.
            bool bad = (res.LowLimit is { } lo && c < lo) || (res.HighLimit is { } hi && c > hi);
            double h = counts[i] / (double)peak * plot.Height;
            ctx.FillRectangle(bad ? BadBarBrush : BarBrush,
                new Rect(X(v0) + 1, plot.Bottom - h, Math.Max(1, X(v1) - X(v0) - 2), h));
        }

        ctx.DrawLine(AxisPen, new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Bottom));

        ctx.DrawLine(NominalPen, new Point(X(res.Nominal), plot.Top), new Point(X(res.Nominal), plot.Bottom));
        // Format uses exponent form at magnitude 1000 or more, or below 0.01 (12345 gives
        // 1.235e+4), and otherwise up to four decimals (3.14159 gives 3.1416). The label's x is
        // capped 110 px short of the right edge so it stays inside the plot.
        Text(ctx, "nominal " + Format(res.Nominal), new Point(Math.Min(X(res.Nominal) + 4, plot.Right - 110), plot.Top),
            new SolidColorBrush(Color.Parse("#22C55E")));

        if (res.LowLimit is { } low)
        {
            ctx.DrawLine(LimitPen, new Point(X(low), plot.Top), new Point(X(low), plot.Bottom));
            // The min label sits 40 px left of its line and the max label 4 px right of its line,
            // keeping both clear of the dashed marks.
            Text(ctx, "min " + Format(low), new Point(X(low) - 40, plot.Top + 14), new SolidColorBrush(Color.Parse("#F59E0B")));
        }
        if (res.HighLimit is { } high)
        {
            ctx.DrawLine(LimitPen, new Point(X(high), plot.Top), new Point(X(high), plot.Bottom));
            Text(ctx, "max " + Format(high), new Point(X(high) + 4, plot.Top + 14), new SolidColorBrush(Color.Parse("#F59E0B")));
        }

        // x axis ticks at 0, 25, 50, 75 and 100% of the padded axis.
        for (int i = 0; i <= 4; i++)
        {
            // The end ticks show the padded bounds, so their values lie slightly beyond the sample
            // range.
            double v = axLo + (axHi - axLo) * i / 4;
            Text(ctx, Format(v) + (Unit.Length > 0 ? " " + Unit : ""), new Point(X(v), plot.Bottom + 8), TextBrush, 10, center: true);
        }
        Text(ctx, "count", new Point(6, plot.Top), TextBrush, 10);
        // The peak count labels the top of the plot, because bar heights are scaled so the tallest
        // bin reaches plot.Top.
        Text(ctx, peak.ToString(CultureInfo.InvariantCulture), new Point(6, plot.Top + 12), TextBrush, 10);
    }
}
