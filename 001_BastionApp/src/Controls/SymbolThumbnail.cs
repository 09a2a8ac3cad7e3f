/*
 * Renders a fixed-size tile that previews a schematic symbol: a dark rounded square with a thin
 * border, then a small line drawing chosen by the Symbol property. Render works out the tile
 * centre from Bounds and passes it to one static helper per symbol family. Every helper places its
 * strokes at offsets of at most 14 units from that centre, so each drawing fits inside the default
 * 36 by 36 tile. Most brushes and pens are shared static fields, and a change to Symbol triggers a
 * redraw through the registration in the static constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Bastion.Core.Library;

namespace Bastion.App.Controls;

/// <summary>
/// Draws a small representative preview of the on-canvas schematic symbol to match the familiar ECAD
/// schematic style (no external SVG/XAML assembly dependency at runtime).
/// </summary>
public class SymbolThumbnail : Control
{
    /// <summary>
    /// Styled property behind Symbol. Its default is GenericIc, which has no case of its own in
    /// Render and so draws the chip outline.
    /// </summary>
    public static readonly StyledProperty<SymbolType> SymbolProperty =
        AvaloniaProperty.Register<SymbolThumbnail, SymbolType>(nameof(Symbol), SymbolType.GenericIc);

    public SymbolType Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    /// <summary>
    /// Tile background and border colours. The border pen is 1 unit wide.
    /// </summary>
    private static readonly IBrush TileBg = new SolidColorBrush(Color.Parse("#141416"));
    private static readonly IBrush TileBorder = new SolidColorBrush(Color.Parse("#27272a"));
    private static readonly IPen BorderPen = new Pen(TileBorder, 1);

    /// <summary>
    /// Symbol bodies use a pen 1.5 units wide, while connecting leads use a grey pen 1.2 units
    /// wide.
    /// </summary>
    private static readonly IBrush SymbolBrush = new SolidColorBrush(Color.Parse("#38bdf8")); // cyan schematic
    private static readonly IPen SymbolPen = new Pen(SymbolBrush, 1.5);
    private static readonly IPen LeadPen = new Pen(new SolidColorBrush(Color.Parse("#71717a")), 1.2);

    /// <summary>
    /// AffectsRender invalidates the visual whenever SymbolProperty changes. Without it, a newly
    /// set symbol would not appear until something else caused a redraw.
    /// </summary>
    static SymbolThumbnail()
    {
        AffectsRender<SymbolThumbnail>(SymbolProperty);
    }

    public SymbolThumbnail()
    {
        // Default size of 36 by 36. Render reads Bounds, so a layout that overrides this size
        // moves the centre, but every symbol keeps its fixed pixel size.
        Width = 36;
        Height = 36;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // The tile fills the whole bounds, with corner radii of 4.
        var r = new Rect(0, 0, Bounds.Width, Bounds.Height);
        context.DrawRectangle(TileBg, BorderPen, r, 4, 4);

        // With the default size the centre is (18, 18), and every helper positions its strokes
        // relative to it.
        double cx = Bounds.Width / 2;
        double cy = Bounds.Height / 2;
        var c = new Point(cx, cy);

        // Several related types share one drawing. Any value not listed here, including GenericIc,
        // gets the chip outline.
        switch (Symbol)
        {
            case SymbolType.Resistor:
                DrawMiniResistor(context, c);
                break;
            case SymbolType.Potentiometer:
                // Draws the resistor zigzag, then a vertical stroke from 10 units below centre up
                // to 2 below. That stroke reaches into the zigzag band, which spans 5 units above
                // and below centre.
                DrawMiniResistor(context, c);
                // wiper arrow
                context.DrawLine(SymbolPen, new Point(cx, cy + 10), new Point(cx, cy + 2));
                break;
            case SymbolType.Capacitor:
            case SymbolType.CapacitorPolarized:
                DrawMiniCapacitor(context, c, Symbol == SymbolType.CapacitorPolarized);
                break;
            case SymbolType.Inductor:
                DrawMiniInductor(context, c);
                break;
            case SymbolType.Diode:
            case SymbolType.ZenerDiode:
                // The flag passed to the helper is true only for ZenerDiode.
                DrawMiniDiode(context, c, Symbol == SymbolType.ZenerDiode);
                break;
            case SymbolType.BjtNpn:
            case SymbolType.BjtPnp:
            case SymbolType.Nmos:
            case SymbolType.MosfetPch:
                DrawMiniTransistor(context, c);
                break;
            case SymbolType.GateAnd:
            case SymbolType.GateNand:
                DrawMiniGateAnd(context, c);
                break;
            case SymbolType.GateOr:
            case SymbolType.GateNor:
            case SymbolType.GateXor:
                DrawMiniGateOr(context, c);
                break;
            case SymbolType.GateNot:
                DrawMiniGateNot(context, c);
                break;
            case SymbolType.OpAmp:
                DrawMiniOpAmp(context, c);
                break;
            case SymbolType.DcSource:
            case SymbolType.Ground:
                // One helper covers both types, and the flag picks the ground bars over the source
                // circle.
                DrawMiniSourceOrGnd(context, c, Symbol == SymbolType.Ground);
                break;
            case SymbolType.Buzzer:
                DrawMiniBuzzer(context, c);
                break;
            case SymbolType.Display7Segment:
            case SymbolType.DisplayLcd16x2:
            case SymbolType.DisplayOled128x64:
            case SymbolType.Ws2812:
                DrawMiniDisplay(context, c);
                break;
            case SymbolType.ServoMotor:
            case SymbolType.DcMotor:
                DrawMiniMotor(context, c);
                break;
            default:
                DrawMiniIcBox(context, c);
                break;
        }
    }

    /// <summary>
    /// Leads run from 14 out to 9 units on each side of centre. Between them, five line segments
    /// form an open zigzag from x-9 to x+9 that peaks 5 units above and below. With centre (18,
    /// 18), the zigzag runs from (9, 18) to (27, 18). BeginFigure with false leaves the figure
    /// unfilled, and DrawGeometry gets no brush.
    /// </summary>
    private static void DrawMiniResistor(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 14, c.Y), new Point(c.X - 9, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 9, c.Y), new Point(c.X + 14, c.Y));

        var zigzag = new StreamGeometry();
        using (var g = zigzag.Open())
        {
            g.BeginFigure(new Point(c.X - 9, c.Y), false);
            g.LineTo(new Point(c.X - 6, c.Y - 5));
            g.LineTo(new Point(c.X - 2, c.Y + 5));
            g.LineTo(new Point(c.X + 2, c.Y - 5));
            g.LineTo(new Point(c.X + 6, c.Y + 5));
            g.LineTo(new Point(c.X + 9, c.Y));
        }
        ctx.DrawGeometry(null, SymbolPen, zigzag);
    }

    /// <summary>
    /// Two vertical plates, each 18 units tall, sit 3 units on either side of centre, with leads
    /// running out to 12 units.
    /// </summary>
    private static void DrawMiniCapacitor(DrawingContext ctx, Point c, bool isPolarized)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 12, c.Y), new Point(c.X - 3, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 3, c.Y), new Point(c.X + 12, c.Y));

        ctx.DrawLine(SymbolPen, new Point(c.X - 3, c.Y - 9), new Point(c.X - 3, c.Y + 9));
        ctx.DrawLine(SymbolPen, new Point(c.X + 3, c.Y - 9), new Point(c.X + 3, c.Y + 9));
    }

    /// <summary>
    /// Three ellipses with radii 3 by 4 are centred at x-6, x and x+6, each raised 2 units. Because
    /// their centres are 6 apart, neighbouring loops touch at their widest points. The leads end 9
    /// units out.
    /// </summary>
    private static void DrawMiniInductor(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 13, c.Y), new Point(c.X - 9, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 9, c.Y), new Point(c.X + 13, c.Y));
        for (int i = 0; i < 3; i++)
        {
            ctx.DrawEllipse(null, SymbolPen, new Point(c.X - 6 + i * 6, c.Y - 2), 3, 4);
        }
    }

    /// <summary>
    /// Draws a triangle pointing right, 10 wide and 14 tall, closed by EndFigure(true) and filled
    /// with SymbolBrush, plus a bar at its tip. When the flag is true, an extra green diagonal
    /// stroke is drawn above and to the right of the bar, and its pen is created on each call.
    /// </summary>
    private static void DrawMiniDiode(DrawingContext ctx, Point c, bool isLed)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 12, c.Y), new Point(c.X - 5, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 5, c.Y), new Point(c.X + 12, c.Y));

        var tri = new StreamGeometry();
        using (var g = tri.Open())
        {
            g.BeginFigure(new Point(c.X - 5, c.Y - 7), true);
            g.LineTo(new Point(c.X + 5, c.Y));
            g.LineTo(new Point(c.X - 5, c.Y + 7));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(SymbolBrush, SymbolPen, tri);
        ctx.DrawLine(SymbolPen, new Point(c.X + 5, c.Y - 7), new Point(c.X + 5, c.Y + 7));

        if (isLed)
        {
            // small arrow above
            var arrowPen = new Pen(new SolidColorBrush(Color.Parse("#22c55e")), 1);
            ctx.DrawLine(arrowPen, new Point(c.X + 2, c.Y - 5), new Point(c.X + 7, c.Y - 10));
        }
    }

    /// <summary>
    /// All four transistor types share this drawing: a vertical bar at x-4, a lead into its middle
    /// from the left, and two diagonals leaving 4 units above and below centre toward the upper and
    /// lower right.
    /// </summary>
    private static void DrawMiniTransistor(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(SymbolPen, new Point(c.X - 4, c.Y - 8), new Point(c.X - 4, c.Y + 8)); // vertical bar
        ctx.DrawLine(LeadPen, new Point(c.X - 12, c.Y), new Point(c.X - 4, c.Y)); // B
        ctx.DrawLine(SymbolPen, new Point(c.X - 4, c.Y - 4), new Point(c.X + 6, c.Y - 9)); // Collector
        ctx.DrawLine(SymbolPen, new Point(c.X - 4, c.Y + 4), new Point(c.X + 6, c.Y + 9)); // Emitter
    }

    /// <summary>
    /// Traces a D shape. The flat back is at x-7 and the top edge runs to centre. A clockwise arc
    /// of radius 8 then goes from 8 above to 8 below centre, so the rounded front bulges right to
    /// x+8. The bottom edge returns to the start.
    /// </summary>
    private static void DrawMiniGateAnd(DrawingContext ctx, Point c)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(new Point(c.X - 7, c.Y - 8), false);
            g.LineTo(new Point(c.X, c.Y - 8));
            g.ArcTo(new Point(c.X, c.Y + 8), new Size(8, 8), 0, false, SweepDirection.Clockwise);
            g.LineTo(new Point(c.X - 7, c.Y + 8));
            g.LineTo(new Point(c.X - 7, c.Y - 8));
        }
        ctx.DrawGeometry(null, SymbolPen, geo);
    }

    /// <summary>
    /// Starts at the top-left corner and chains three clockwise arcs. A narrow back curve with
    /// radii 4 by 8 goes to the bottom-left, then two radius-12 arcs meet at the tip 8 units right
    /// of centre and return to the start.
    /// </summary>
    private static void DrawMiniGateOr(DrawingContext ctx, Point c)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(new Point(c.X - 7, c.Y - 8), false);
            g.ArcTo(new Point(c.X - 7, c.Y + 8), new Size(4, 8), 0, false, SweepDirection.Clockwise); // back curve
            g.ArcTo(new Point(c.X + 8, c.Y), new Size(12, 12), 0, false, SweepDirection.Clockwise);
            g.ArcTo(new Point(c.X - 7, c.Y - 8), new Size(12, 12), 0, false, SweepDirection.Clockwise);
        }
        ctx.DrawGeometry(null, SymbolPen, geo);
    }

    /// <summary>
    /// Closed triangle with its tip at x+4, plus a radius-2 circle centred at x+7 that sits just
    /// beyond the tip.
    /// </summary>
    private static void DrawMiniGateNot(DrawingContext ctx, Point c)
    {
        var tri = new StreamGeometry();
        using (var g = tri.Open())
        {
            g.BeginFigure(new Point(c.X - 7, c.Y - 8), true);
            g.LineTo(new Point(c.X + 4, c.Y));
            g.LineTo(new Point(c.X - 7, c.Y + 8));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(null, SymbolPen, tri);
        ctx.DrawEllipse(null, SymbolPen, new Point(c.X + 7, c.Y), 2, 2);
    }

    /// <summary>
    /// Outline-only triangle, 17 wide and 18 tall, closed by EndFigure(true). No input or output
    /// leads are drawn.
    /// </summary>
    private static void DrawMiniOpAmp(DrawingContext ctx, Point c)
    {
        var tri = new StreamGeometry();
        using (var g = tri.Open())
        {
            g.BeginFigure(new Point(c.X - 8, c.Y - 9), true);
            g.LineTo(new Point(c.X + 9, c.Y));
            g.LineTo(new Point(c.X - 8, c.Y + 9));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(null, SymbolPen, tri);
    }

    /// <summary>
    /// Ground draws a grey stub from 8 units above centre down to centre, then three bars that
    /// narrow from 16 to 10 to 4 units wide, each 4 units lower than the last. Otherwise a radius-8
    /// circle holds a plus sign with arms 4 units long.
    /// </summary>
    private static void DrawMiniSourceOrGnd(DrawingContext ctx, Point c, bool isGnd)
    {
        if (isGnd)
        {
            ctx.DrawLine(LeadPen, new Point(c.X, c.Y - 8), new Point(c.X, c.Y));
            ctx.DrawLine(SymbolPen, new Point(c.X - 8, c.Y), new Point(c.X + 8, c.Y));
            ctx.DrawLine(SymbolPen, new Point(c.X - 5, c.Y + 4), new Point(c.X + 5, c.Y + 4));
            ctx.DrawLine(SymbolPen, new Point(c.X - 2, c.Y + 8), new Point(c.X + 2, c.Y + 8));
        }
        else
        {
            ctx.DrawEllipse(null, SymbolPen, c, 8, 8);
            ctx.DrawLine(SymbolPen, new Point(c.X - 4, c.Y), new Point(c.X + 4, c.Y));
            ctx.DrawLine(SymbolPen, new Point(c.X, c.Y - 4), new Point(c.X, c.Y + 4));
        }
    }

    /// <summary>
    /// A circle of radius 7 with two short strokes fanning out from its right side, one upward and
    /// one downward.
    /// </summary>
    private static void DrawMiniBuzzer(DrawingContext ctx, Point c)
    {
        ctx.DrawEllipse(null, SymbolPen, c, 7, 7);
        ctx.DrawLine(SymbolPen, new Point(c.X + 7, c.Y - 5), new Point(c.X + 11, c.Y - 8));
        ctx.DrawLine(SymbolPen, new Point(c.X + 7, c.Y + 5), new Point(c.X + 11, c.Y + 8));
    }

    /// <summary>
    /// An outlined 18 by 14 rectangle holds a green panel of 12 by 8, inset 3 units on each side.
    /// The green brush is allocated on each call.
    /// </summary>
    private static void DrawMiniDisplay(DrawingContext ctx, Point c)
    {
        ctx.DrawRectangle(null, SymbolPen, new Rect(c.X - 9, c.Y - 7, 18, 14), 2, 2);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#22c55e")), null, new Rect(c.X - 6, c.Y - 4, 12, 8), 1, 1);
    }

    /// <summary>
    /// A circle of radius 8 crossed by an X whose arms end 4 units out on each axis.
    /// </summary>
    private static void DrawMiniMotor(DrawingContext ctx, Point c)
    {
        ctx.DrawEllipse(null, SymbolPen, c, 8, 8);
        ctx.DrawLine(SymbolPen, new Point(c.X - 4, c.Y - 4), new Point(c.X + 4, c.Y + 4));
        ctx.DrawLine(SymbolPen, new Point(c.X - 4, c.Y + 4), new Point(c.X + 4, c.Y - 4));
    }

    /// <summary>
    /// Fallback chip: an 18 by 18 square centred on the point, with a radius-2 circle centred on
    /// the middle of its top edge.
    /// </summary>
    private static void DrawMiniIcBox(DrawingContext ctx, Point c)
    {
        ctx.DrawRectangle(null, SymbolPen, new Rect(c.X - 9, c.Y - 9, 18, 18), 2, 2);
        ctx.DrawEllipse(null, SymbolPen, new Point(c.X, c.Y - 9), 2, 2); // Pin 1 dot marker
    }
}
