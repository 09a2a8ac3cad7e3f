/*
 * Draws schematic components onto an Avalonia DrawingContext and computes hit boxes for their text
 * labels. RenderComponent is the entry point. It stores an outline pen taken from the component's
 * parameters in a thread-static field, resolves the symbol kind and size from the definition, and
 * rotates the context about the component position. It then dispatches on SymbolType to one
 * private helper and finishes with the pin dots and the id and value labels. Helpers that stroke
 * with ComponentPen pick up that per-call outline through the field, and they are only reached
 * from RenderComponent. Display-style symbols look up a model by component Id in DisplayRegistry
 * and paint its framebuffer when one is found; otherwise they draw placeholder artwork.
 * GetLabelBounds and GetValueBounds rebuild the label text and positions without drawing anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Behavioral;

namespace Bastion.App.Controls;

/// <summary>
/// Apart from s_activePen, every draw is a pure function of its arguments. RenderComponent
/// reassigns s_activePen at the start of each call, so no state is carried from one component to
/// the next.
/// </summary>
public static class SymbolRenderer
{
    // Per-component outline override, read from the `outlineColor` parameter during a draw call.
    // Render is single-threaded (Avalonia UI), so a thread static is a safe transport for the pen.
    [ThreadStatic] private static IPen? s_activePen;
    /// <summary>
    /// Falls back to DefaultComponentPen whenever no usable outlineColor was found. Helpers that
    /// build their own body pens, such as the board and module drawings, do not read this property,
    /// so the override only recolours parts stroked through ComponentPen.
    /// </summary>
    private static IPen ComponentPen => s_activePen ?? DefaultComponentPen;

    /// <summary>
    /// With a null def, the component is drawn as a 50 x 50 GenericIc box. isSelected only adds the
    /// dashed highlight behind the symbol. Everything drawn after PushTransform, including pins and
    /// labels, is rotated with the body.
    /// </summary>
    public static void RenderComponent(DrawingContext context, ComponentInstance comp, ComponentDefinition? def, bool isSelected)
    {
        // Apply a custom outline color if the component has the `outlineColor` parameter.
        if (comp.Parameters.TryGetValue("outlineColor", out var ocObj) && ocObj is string colorStr && !string.IsNullOrWhiteSpace(colorStr))
        {
            // Color.Parse throws on text it cannot read, for example "not-a-color". The catch
            // turns that into the default pen rather than aborting the whole render pass.
            try
            {
                s_activePen = new Pen(new SolidColorBrush(Color.Parse(colorStr)), 1.8);
            }
            catch
            {
                s_activePen = null; // invalid color → default pen
            }
        }
        else
        {
            // Both branches assign s_activePen on every call. Without this reset, a custom outline
            // from the previously drawn component would leak onto this one.
            s_activePen = null;
        }

        // A missing definition selects GenericIc, which the switch below sends to DrawIcBox using
        // the 50 x 50 fallback size.
        var type = def?.Symbol ?? SymbolType.GenericIc;
        double w = def?.Width ?? 50;
        double h = def?.Height ?? 50;

        // Override the height from the `boxHeight` parameter when it is larger than 20.
        if (comp.Parameters.TryGetValue("boxHeight", out var bhObj)
            && double.TryParse(Convert.ToString(bhObj, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var bh)
            && bh > 20)
        {
            // The raw value is converted through invariant-culture text, so both a boxed number 80
            // and the string "80" give h = 80. Values such as "15" or "abc" keep the definition
            // height. Width has no such override. The new height moves the highlight, the
            // box-style bodies and both labels.
            h = bh;
        }

        // pt is the component centre. Each helper draws around it, and pin RelativePosition values
        // are added to it.
        var pt = new Point(comp.Position.X, comp.Position.Y);
        
        // Rotation is held in degrees; a value of 90 becomes about 1.5708 radians.
        double angle = comp.Rotation * Math.PI / 180;
        // The matrices are applied left to right: move pt to the origin, rotate, then move back.
        // Without the outer translations, a component at (300, 200) would swing about the canvas
        // origin instead of turning in place.
        var rotMat = Matrix.CreateTranslation(-pt.X, -pt.Y) * Matrix.CreateRotation(angle) * Matrix.CreateTranslation(pt.X, pt.Y);
        // The using declaration keeps the rotation active until the method returns. For that
        // reason the pin dots and both labels rotate too; with Rotation 180, the id label ends up
        // below the body.
        using var transformState = context.PushTransform(rotMat);
        if (isSelected)
        {
            // The highlight extends the body by 8 px on every side. For w = h = 50 at (100, 100),
            // this gives Rect(67, 67, 66, 66). It is drawn before the symbol, so the body's fill
            // paints over its translucent interior.
            var highlightRect = new Rect(pt.X - w / 2 - 8, pt.Y - h / 2 - 8, w + 16, h + 16);
            var highlightPen = new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 1.5, DashStyle.Dash);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 56, 189, 248)), highlightPen, highlightRect, 4);
        }

        // Fixed-size symbols draw at constant dimensions and ignore w and h. Only the box-style
        // cases receive w and h. The highlight and label positions still use w and h, so both
        // sizes should be kept in agreement in the definitions.
        switch (type)
        {
            case SymbolType.Resistor: DrawResistor(context, pt); break;
            case SymbolType.Capacitor: DrawCapacitor(context, pt, false); break;
            case SymbolType.CapacitorPolarized: DrawCapacitor(context, pt, true); break;
            case SymbolType.Inductor: DrawInductor(context, pt); break;
            case SymbolType.Diode: DrawDiode(context, pt, false); break;
            case SymbolType.ZenerDiode: DrawDiode(context, pt, true); break;
            // The check is a case-sensitive substring match on Value: "GREEN" anywhere selects the
            // first colour, while "green" or anything else selects the second.
            case SymbolType.Led: DrawLed(context, pt, comp.Value.Contains("GREEN") ? "#22c55e" : "#ef4444"); break;
            case SymbolType.BjtNpn: DrawBjt(context, pt, true); break;
            case SymbolType.BjtPnp: DrawBjt(context, pt, false); break;
            case SymbolType.Nmos: DrawMosfet(context, pt, true); break;
            case SymbolType.Ground: DrawGround(context, pt); break;
            case SymbolType.DcSource: DrawDcSource(context, pt); break;
            case SymbolType.AcSource: DrawAcSource(context, pt); break;
            // The open or closed state is read on every draw from MnaSolver.IsSwitchOpen, so the
            // arm follows whatever that call reports at the moment of painting.
            case SymbolType.SwitchSpst: DrawSwitch(context, pt, Bastion.Simulation.Mna.MnaSolver.IsSwitchOpen(comp)); break;
            case SymbolType.GateAnd: DrawGateAnd(context, pt); break;
            case SymbolType.GateOr: DrawGateOr(context, pt); break;
            case SymbolType.GateNot: DrawGateNot(context, pt); break;
            case SymbolType.GateNand: DrawGateNand(context, pt); break;
            case SymbolType.OpAmp: DrawOpAmp(context, pt); break;
            case SymbolType.Buzzer: DrawBuzzer(context, pt, comp); break;
            case SymbolType.Ws2812: DrawWs2812(context, pt, comp); break;
            case SymbolType.ServoMotor: DrawServoMotor(context, pt, comp); break;
            case SymbolType.DcMotor: DrawDcMotor(context, pt, comp); break;
            case SymbolType.Display7Segment: Draw7Segment(context, pt, comp); break;
            case SymbolType.DisplayLcd16x2: DrawLcd16x2(context, pt, comp); break;
            case SymbolType.DisplayOled128x64: DrawOled128x64(context, pt, comp); break;
            case SymbolType.SensorGpsNeo6m: DrawGpsNeo6m(context, pt, comp); break;
            case SymbolType.TransceiverLoraSx1276: DrawLoraSx1276(context, pt, comp); break;
            case SymbolType.IrTransceiver: DrawIrTransceiver(context, pt, comp); break;
            case SymbolType.McuArduinoUno: DrawArduinoUno(context, pt, w, h, comp); break;
            case SymbolType.McuEsp32: DrawEsp32(context, pt, w, h, comp); break;
            case SymbolType.SensorMpu6050: DrawMpu6050(context, pt, w, h, comp); break;
            case SymbolType.MosfetPch: DrawMosfet(context, pt, false); break;
            case SymbolType.DisplayMatrix: DrawMatrix8x8(context, pt, w, h, comp); break;
            case SymbolType.DisplayTft: DrawTft(context, pt, w, h, comp); break;
            case SymbolType.Optocoupler: DrawOptocoupler(context, pt, w, h, comp); break;
            case SymbolType.RotaryEncoder: DrawRotaryEncoder(context, pt, w, h, comp); break;
            case SymbolType.MotorDriver: DrawMotorDriver(context, pt, w, h, comp); break;
            // GenericIc, Relay and every SymbolType not listed above share the labelled box. Its
            // look is driven by the pins and by ShowInternalLabel.
            case SymbolType.GenericIc:
            case SymbolType.Relay:
                DrawIcBox(context, pt, w, h, comp.Name, comp.Pins, comp.ShowInternalLabel);
                break;
            default:
                DrawIcBox(context, pt, w, h, comp.Name, comp.Pins, comp.ShowInternalLabel);
                break;
        }

        // Render interactive pins
        foreach (var pin in comp.Pins)
        {
            // Pin dots are drawn after the symbol, so they sit on top of lead ends. Their radius
            // of 3 px gives a visible target at each connection point.
            var pinPos = new Point(pt.X + pin.RelativePosition.X, pt.Y + pin.RelativePosition.Y);
            context.DrawEllipse(PinBrush, null, pinPos, 3, 3);
        }

        // Render the component identifier label.
        string primaryLabel = string.IsNullOrWhiteSpace(comp.CustomLabel)
            ? (string.IsNullOrEmpty(comp.Name) || comp.Name == def?.Name ? comp.Id : $"{comp.Id} ({comp.Name})")
            : $"{comp.Id}: {comp.CustomLabel}";
            
        // The label text is "Id: CustomLabel" when CustomLabel is set. Otherwise it is the bare Id
        // when Name is empty or equals the definition name, and "Id (Name)" in any other case; for
        // example, Id R1 with Name "Pullup" gives "R1 (Pullup)". Its centre sits 14 px above the
        // body top, shifted by LabelOffset; with h = 50 at Y = 200, that is y = 161.
        var labelCenter = new Point(pt.X + comp.LabelOffset.X, pt.Y - h / 2 - 14 + comp.LabelOffset.Y);
        // The value text is centred 14 px below the body bottom, shifted by ValueOffset. With h =
        // 50 at Y = 200, that is y = 239.
        var valueCenter = new Point(pt.X + comp.ValueOffset.X, pt.Y + h / 2 + 14 + comp.ValueOffset.Y);
        
        DrawText(context, primaryLabel, labelCenter, TextBrush, 11, true);
        // DrawText returns early on an empty string, so a component with no Value draws no second
        // label.
        DrawText(context, comp.Value, valueCenter, SubTextBrush, 10);
    }

    /// <summary>
    /// These brushes and pens are built once when the type is initialised and shared by every draw.
    /// The per-symbol colours further down are instead allocated on each call.
    /// </summary>
    private static readonly IBrush ComponentFill = new SolidColorBrush(Color.Parse("#1f1f23"));
    private static readonly IBrush ComponentBorder = new SolidColorBrush(Color.Parse("#4da3e0"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#e4e4e7"));
    private static readonly IBrush SubTextBrush = new SolidColorBrush(Color.Parse("#a1a1aa"));
    private static readonly IBrush PinBrush = new SolidColorBrush(Color.Parse("#4da3e0"));
    private static readonly IBrush LeadBrush = new SolidColorBrush(Color.Parse("#94a3b8"));

    /// <summary>
    /// The default width of 1.8 matches the pen built from outlineColor, so a custom outline
    /// changes only the colour and not the stroke weight.
    /// </summary>
    private static readonly IPen DefaultComponentPen = new Pen(ComponentBorder, 1.8);
    private static readonly IPen LeadPen = new Pen(LeadBrush, 1.5);

    /// <summary>
    /// All text goes through DrawText with this typeface and CultureInfo.InvariantCulture.
    /// </summary>
    private static readonly Typeface SansTypeface = new("fonts:Inter#Inter", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    /// <summary>
    /// The leads run horizontally from ±20 to ±12 around the centre. The body is a 24 x 12 rounded
    /// rectangle between them.
    /// </summary>
    private static void DrawResistor(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y), new Point(c.X - 12, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 12, c.Y), new Point(c.X + 20, c.Y));
        var body = new Rect(c.X - 12, c.Y - 6, 24, 12);
        ctx.DrawRectangle(ComponentFill, ComponentPen, body, 2, 2);
    }

    /// <summary>
    /// The two plates stand 8 px apart and are each 24 px tall. The polarised variant adds a "+"
    /// above and to the left of the left plate.
    /// </summary>
    private static void DrawCapacitor(DrawingContext ctx, Point c, bool polarized)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 15, c.Y), new Point(c.X - 4, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 4, c.Y), new Point(c.X + 15, c.Y));
        ctx.DrawLine(ComponentPen, new Point(c.X - 4, c.Y - 12), new Point(c.X - 4, c.Y + 12));
        ctx.DrawLine(ComponentPen, new Point(c.X + 4, c.Y - 12), new Point(c.X + 4, c.Y + 12));
        if (polarized)
        {
            DrawText(ctx, "+", new Point(c.X - 10, c.Y - 10), TextBrush, 10, true);
        }
    }

    private static void DrawInductor(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y), new Point(c.X - 15, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 15, c.Y), new Point(c.X + 20, c.Y));
        // Bumps
        for (int i = 0; i < 3; i++)
        {
            // The three ellipses are centred at c.X-10, c.X and c.X+10, each 10 wide and 12 tall,
            // and raised 4 px above the axis. Adjacent bumps therefore touch, and the outer ones
            // end at ±15, exactly where the leads begin.
            double cx = c.X - 10 + i * 10;
            ctx.DrawEllipse(null, ComponentPen, new Point(cx, c.Y - 4), 5, 6);
        }
    }

    /// <summary>
    /// The triangle spans x-6 to x+6 with its point at the right, and the bar sits at x+6. The
    /// zener variant adds two 4 px flags on the bar: the top one pointing left and the bottom one
    /// pointing right.
    /// </summary>
    private static void DrawDiode(DrawingContext ctx, Point c, bool zener)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 15, c.Y), new Point(c.X - 6, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 6, c.Y), new Point(c.X + 15, c.Y));
        var tri = new StreamGeometry();
        using (var gc = tri.Open())
        {
            gc.BeginFigure(new Point(c.X - 6, c.Y - 10), true);
            gc.LineTo(new Point(c.X + 6, c.Y), true);
            gc.LineTo(new Point(c.X - 6, c.Y + 10), true);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(ComponentFill, ComponentPen, tri);
        ctx.DrawLine(ComponentPen, new Point(c.X + 6, c.Y - 10), new Point(c.X + 6, c.Y + 10));
        if (zener)
        {
            ctx.DrawLine(ComponentPen, new Point(c.X + 6, c.Y - 10), new Point(c.X + 2, c.Y - 10));
            ctx.DrawLine(ComponentPen, new Point(c.X + 6, c.Y + 10), new Point(c.X + 10, c.Y + 10));
        }
    }

    private static void DrawLed(DrawingContext ctx, Point c, string ledColor)
    {
        // The LED reuses the plain diode body and adds two parallel strokes above it. A new pen is
        // built on every call from the colour chosen in RenderComponent.
        DrawDiode(ctx, c, false);
        var emission = new Pen(new SolidColorBrush(Color.Parse(ledColor)), 1.2);
        ctx.DrawLine(emission, new Point(c.X, c.Y - 12), new Point(c.X + 6, c.Y - 18));
        ctx.DrawLine(emission, new Point(c.X + 4, c.Y - 10), new Point(c.X + 10, c.Y - 16));
    }

    /// <summary>
    /// The base lead meets a vertical bar at x-4. Diagonal leads run from that bar to (x+15, y±15).
    /// Only the arrow triangle changes between the NPN and PNP variants.
    /// </summary>
    private static void DrawBjt(DrawingContext ctx, Point c, bool isNpn)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 15, c.Y), new Point(c.X - 4, c.Y));
        ctx.DrawLine(ComponentPen, new Point(c.X - 4, c.Y - 14), new Point(c.X - 4, c.Y + 14));
        ctx.DrawLine(LeadPen, new Point(c.X - 4, c.Y - 6), new Point(c.X + 15, c.Y - 15));
        ctx.DrawLine(LeadPen, new Point(c.X - 4, c.Y + 6), new Point(c.X + 15, c.Y + 15));
        var arrow = new StreamGeometry();
        using (var gc = arrow.Open())
        {
            if (isNpn)
            {
                gc.BeginFigure(new Point(c.X + 12, c.Y + 13), true);
                gc.LineTo(new Point(c.X + 5, c.Y + 7), true);
                gc.LineTo(new Point(c.X + 8, c.Y + 15), true);
            }
            else
            {
                gc.BeginFigure(new Point(c.X + 2, c.Y + 8), true);
                gc.LineTo(new Point(c.X + 8, c.Y + 6), true);
                gc.LineTo(new Point(c.X + 4, c.Y + 14), true);
            }
            gc.EndFigure(true);
        }
        // The arrow is filled with the static ComponentBorder brush rather than ComponentPen, so
        // an outlineColor override does not recolour it.
        ctx.DrawGeometry(ComponentBorder, null, arrow);
    }

    /// <summary>
    /// The gate bar stands at x-6. The channel is three separate segments at x-1, with gaps between
    /// them. Diagonal leads go from y±9 on the channel to the corners at (x+15, y±15).
    /// </summary>
    private static void DrawMosfet(DrawingContext ctx, Point c, bool isNch)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 15, c.Y), new Point(c.X - 6, c.Y));
        ctx.DrawLine(ComponentPen, new Point(c.X - 6, c.Y - 14), new Point(c.X - 6, c.Y + 14));
        ctx.DrawLine(ComponentPen, new Point(c.X - 1, c.Y - 12), new Point(c.X - 1, c.Y - 6));
        ctx.DrawLine(ComponentPen, new Point(c.X - 1, c.Y - 3), new Point(c.X - 1, c.Y + 3));
        ctx.DrawLine(ComponentPen, new Point(c.X - 1, c.Y + 6), new Point(c.X - 1, c.Y + 12));
        ctx.DrawLine(LeadPen, new Point(c.X - 1, c.Y - 9), new Point(c.X + 15, c.Y - 15));
        ctx.DrawLine(LeadPen, new Point(c.X - 1, c.Y + 9), new Point(c.X + 15, c.Y + 15));
    }

    private static void DrawGround(DrawingContext ctx, Point c)
    {
        // A vertical stem comes down from 10 px above the centre. Below it, three bars narrow from
        // 24 to 14 to 6 px wide, placed at 4 px steps.
        ctx.DrawLine(LeadPen, new Point(c.X, c.Y - 10), new Point(c.X, c.Y));
        ctx.DrawLine(ComponentPen, new Point(c.X - 12, c.Y), new Point(c.X + 12, c.Y));
        ctx.DrawLine(ComponentPen, new Point(c.X - 7, c.Y + 4), new Point(c.X + 7, c.Y + 4));
        ctx.DrawLine(ComponentPen, new Point(c.X - 3, c.Y + 8), new Point(c.X + 3, c.Y + 8));
    }

    /// <summary>
    /// The circle has radius 15, and vertical leads run from 15 to 20 px above and below it. The
    /// polarity marks are centred 7 px above and below the middle.
    /// </summary>
    private static void DrawDcSource(DrawingContext ctx, Point c)
    {
        ctx.DrawEllipse(ComponentFill, ComponentPen, c, 15, 15);
        ctx.DrawLine(LeadPen, new Point(c.X, c.Y - 20), new Point(c.X, c.Y - 15));
        ctx.DrawLine(LeadPen, new Point(c.X, c.Y + 15), new Point(c.X, c.Y + 20));
        DrawText(ctx, "+", new Point(c.X, c.Y - 7), TextBrush, 12, true);
        DrawText(ctx, "-", new Point(c.X, c.Y + 7), TextBrush, 12, true);
    }

    private static void DrawAcSource(DrawingContext ctx, Point c)
    {
        ctx.DrawEllipse(ComponentFill, ComponentPen, c, 15, 15);
        ctx.DrawLine(LeadPen, new Point(c.X, c.Y - 20), new Point(c.X, c.Y - 15));
        ctx.DrawLine(LeadPen, new Point(c.X, c.Y + 15), new Point(c.X, c.Y + 20));
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            // Two cubic Bezier halves join at the centre, running from x-8 to x+8. The first bows
            // upward and the second downward. The figure is left open and drawn with a null brush,
            // so it is stroked but never filled.
            gc.BeginFigure(new Point(c.X - 8, c.Y), false);
            gc.CubicBezierTo(new Point(c.X - 4, c.Y - 6), new Point(c.X, c.Y - 6), new Point(c.X, c.Y), true);
            gc.CubicBezierTo(new Point(c.X, c.Y + 6), new Point(c.X + 4, c.Y + 6), new Point(c.X + 8, c.Y), true);
            gc.EndFigure(false);
        }
        ctx.DrawGeometry(null, ComponentPen, geo);
    }

    private static void DrawSwitch(DrawingContext ctx, Point c, bool isOpen)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 15, c.Y), new Point(c.X - 6, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 6, c.Y), new Point(c.X + 15, c.Y));
        ctx.DrawEllipse(ComponentBorder, null, new Point(c.X - 6, c.Y), 2.5, 2.5);
        ctx.DrawEllipse(ComponentBorder, null, new Point(c.X + 6, c.Y), 2.5, 2.5);
        // Both contacts are filled dots at ±6. When open, the arm lifts from the left contact to
        // (x+4, y-8); when closed, it lands on the right contact.
        var armEnd = isOpen ? new Point(c.X + 4, c.Y - 8) : new Point(c.X + 6, c.Y);
        ctx.DrawLine(ComponentPen, new Point(c.X - 6, c.Y), armEnd);
    }

    private static void DrawGateAnd(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y - 10), new Point(c.X - 10, c.Y - 10));
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y + 10), new Point(c.X - 10, c.Y + 10));
        ctx.DrawLine(LeadPen, new Point(c.X + 14, c.Y), new Point(c.X + 20, c.Y));
        var path = new StreamGeometry();
        using (var gc = path.Open())
        {
            gc.BeginFigure(new Point(c.X - 10, c.Y - 16), true);
            gc.LineTo(new Point(c.X, c.Y - 16), true);
            // The arc runs from (x, y-16) to (x, y+16) with radius 16, so its chord equals the
            // diameter. Because the sweep is clockwise in y-down screen space, the resulting half
            // circle bulges to the right, out to x+16.
            gc.ArcTo(new Point(c.X, c.Y + 16), new Size(16, 16), 0, false, SweepDirection.Clockwise);
            gc.LineTo(new Point(c.X - 10, c.Y + 16), true);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(ComponentFill, ComponentPen, path);
    }

    private static void DrawGateOr(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y - 10), new Point(c.X - 10, c.Y - 10));
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y + 10), new Point(c.X - 10, c.Y + 10));
        ctx.DrawLine(LeadPen, new Point(c.X + 14, c.Y), new Point(c.X + 20, c.Y));
        var path = new StreamGeometry();
        using (var gc = path.Open())
        {
            gc.BeginFigure(new Point(c.X - 12, c.Y - 16), true);
            gc.QuadraticBezierTo(new Point(c.X, c.Y - 12), new Point(c.X + 14, c.Y), true);
            gc.QuadraticBezierTo(new Point(c.X, c.Y + 12), new Point(c.X - 12, c.Y + 16), true);
            // Two quadratic curves meet at the tip (x+14, y). The third curve closes the back edge
            // through a control point at x-6, which makes the back edge concave.
            gc.QuadraticBezierTo(new Point(c.X - 6, c.Y), new Point(c.X - 12, c.Y - 16), true);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(ComponentFill, ComponentPen, path);
    }

    private static void DrawGateNot(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 18, c.Y), new Point(c.X - 10, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 10, c.Y), new Point(c.X + 18, c.Y));
        var path = new StreamGeometry();
        using (var gc = path.Open())
        {
            gc.BeginFigure(new Point(c.X - 10, c.Y - 12), true);
            gc.LineTo(new Point(c.X + 4, c.Y), true);
            gc.LineTo(new Point(c.X - 10, c.Y + 12), true);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(ComponentFill, ComponentPen, path);
        // The bubble of radius 3, centred at x+7, spans x+4 to x+10. It therefore touches the
        // triangle tip on one side and the output lead on the other.
        ctx.DrawEllipse(ComponentFill, ComponentPen, new Point(c.X + 7, c.Y), 3, 3);
    }

    private static void DrawGateNand(DrawingContext ctx, Point c)
    {
        DrawGateAnd(ctx, c);
        // The AND outline is reused unchanged. A radius-3 bubble is then drawn at x+14 on top of
        // the output side.
        ctx.DrawEllipse(ComponentFill, ComponentPen, new Point(c.X + 14, c.Y), 3, 3);
    }

    /// <summary>
    /// The triangle runs from x-14 to its tip at x+16 and is 36 px tall. "+" marks the upper input
    /// at y-10 and "-" the lower input at y+10.
    /// </summary>
    private static void DrawOpAmp(DrawingContext ctx, Point c)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y - 10), new Point(c.X - 14, c.Y - 10));
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y + 10), new Point(c.X - 14, c.Y + 10));
        ctx.DrawLine(LeadPen, new Point(c.X + 16, c.Y), new Point(c.X + 20, c.Y));
        var path = new StreamGeometry();
        using (var gc = path.Open())
        {
            gc.BeginFigure(new Point(c.X - 14, c.Y - 18), true);
            gc.LineTo(new Point(c.X + 16, c.Y), true);
            gc.LineTo(new Point(c.X - 14, c.Y + 18), true);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(ComponentFill, ComponentPen, path);
        DrawText(ctx, "+", new Point(c.X - 9, c.Y - 10), TextBrush, 10, true);
        DrawText(ctx, "-", new Point(c.X - 9, c.Y + 10), TextBrush, 10, true);
    }

    private static void DrawIcBox(DrawingContext ctx, Point c, double w, double h, string label, List<PinInstance> pins, bool showInternalLabel = false)
    {
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(ComponentFill, ComponentPen, body, 4, 4);
        // The small circle at the top centre is half inside the body and half outside, and is
        // stroked with the current outline pen.
        ctx.DrawEllipse(null, ComponentPen, new Point(c.X, c.Y - h / 2), 4, 4);
        foreach (var pin in pins)
        {
            // Each pin is clamped onto the body rectangle, and a lead runs from that edge point
            // out to the pin. A pin lying inside the body therefore gets a zero-length lead.
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            // Pin names are inset 12 px from the edge toward the centre. Example with w = 60 and
            // c.X = 100: a pin at relative X -40 sits at 60, clamps to 70, and its name is centred
            // at 82. A pin exactly at c.X keeps its name on the edge.
            double lx = pos.X < c.X ? clamped.X + 12 : pos.X > c.X ? clamped.X - 12 : clamped.X;
            double ly = clamped.Y;
            DrawText(ctx, pin.Name, new Point(lx, ly), SubTextBrush, 9);
        }
        if (showInternalLabel && !string.IsNullOrWhiteSpace(label))
        {
            // If any pin lies within 30 px of the centre vertically, the internal label moves to
            // 14 px below the top edge to avoid those pin names. Otherwise it sits at the centre.
            var labelPos = pins.Any(p => Math.Abs(p.RelativePosition.Y) < 30) ? new Point(c.X, c.Y - h / 2 + 14) : c;
            DrawText(ctx, label, labelPos, SubTextBrush, 9, bold: true);
        }
    }

    /// <summary>
    /// Bounding box of the reference-designator (e.g. "R1") label for hit testing. The label is
    /// drawn above the body, shifted by the component's LabelOffset; the width is estimated
    /// from the same text that RenderComponent draws.
    /// </summary>
    public static Rect GetLabelBounds(ComponentInstance comp, ComponentDefinition? def, Point center)
    {
        double h = def?.Height ?? 60;
        double cx = center.X + comp.LabelOffset.X;
        // This repeats the draw-time offset of 14 px above the body top plus LabelOffset, and
        // builds the label text with the same three-way rule as RenderComponent.
        double cy = center.Y - h / 2 - 14 + comp.LabelOffset.Y;
        string text = string.IsNullOrWhiteSpace(comp.CustomLabel)
            ? (string.IsNullOrEmpty(comp.Name) || comp.Name == def?.Name ? comp.Id : $"{comp.Id} ({comp.Name})")
            : $"{comp.Id}: {comp.CustomLabel}";
        // The width estimate is 7.5 px per character with a 30 px minimum, then padded by 4 px on
        // each side, in an 18 px tall box centred on cy. Examples: "R1" gives 15, raised to 30,
        // for a 38 px box; "U3: Timer" gives 67.5, for a 75.5 px box.
        double width = Math.Max(30, text.Length * 7.5);
        return new Rect(cx - width / 2 - 4, cy - 9, width + 8, 18);
    }

    /// <summary>
    /// Bounding box of the component-value label (e.g. "1k") for hit testing. Drawn below
    /// the body, shifted by the component's ValueOffset, with a width estimated from the
    /// value text.
    /// </summary>
    public static Rect GetValueBounds(ComponentInstance comp, ComponentDefinition? def, Point center)
    {
        double h = def?.Height ?? 60;
        double cx = center.X + comp.ValueOffset.X;
        double cy = center.Y + h / 2 + 14 + comp.ValueOffset.Y;
        string text = comp.Value ?? string.Empty;
        // A null Value is treated as empty, which takes the 24 px minimum. At 7 px per character,
        // "10k" gives 21, raised to 24, for a 32 px box; "100uF" gives 35, for a 43 px box.
        double width = Math.Max(24, text.Length * 7.0);
        return new Rect(cx - width / 2 - 4, cy - 9, width + 8, 18);
    }

    private static void DrawText(DrawingContext ctx, string text, Point center, IBrush brush, double size, bool bold = false)
    {
        // Null or empty text draws nothing, so callers can pass optional labels straight through.
        if (string.IsNullOrEmpty(text)) return;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, size, brush);
        
        // The measured width and height of the formatted text are used to centre it on the given
        // point, rather than anchoring it by its top-left corner.
        ctx.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
    }

    private static void DrawBuzzer(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 20, c.Y), new Point(c.X - 14, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 14, c.Y), new Point(c.X + 20, c.Y));
        ctx.DrawEllipse(ComponentFill, ComponentPen, c, 14, 14);
        ctx.DrawEllipse(null, LeadPen, c, 8, 8);
        
        // Only a boxed bool true counts as active. A string "true" or any other value leaves the
        // buzzer drawn as idle with the note glyph.
        bool isActive = comp.Parameters.TryGetValue("isActive", out var actObj) && actObj is bool b && b;
        if (isActive)
        {
            var activePen = new Pen(new SolidColorBrush(Color.Parse("#22c55e")), 1.6);
            // Angles are measured clockwise from the +X axis in screen space, so both arcs sit on
            // the right side of the body. The radius-19 arc spans -45° to +45°, starting near
            // (c.X+13.4, c.Y-13.4); the radius-24 arc spans -40° to +40°.
            DrawArc(ctx, activePen, c, 19, -45, 90);
            DrawArc(ctx, activePen, c, 24, -40, 80);
        }
        else
        {
            DrawText(ctx, "♪", c, SubTextBrush, 11, true);
        }
    }

    private static void DrawWs2812(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 14, c.Y - 14, 28, 28);
        var bodyFill = new SolidColorBrush(Color.Parse("#1c1c21"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#71717a")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        
        // A missing or null hexColor falls back to black. Any other value goes through ToString,
        // so non-string values are accepted if their text form parses as a colour.
        string hex = comp.Parameters.TryGetValue("hexColor", out var hObj) && hObj != null ? hObj.ToString()! : "#000000";
        // Text that does not start with '#', such as a named colour, is replaced by black and so
        // shows the LED as off.
        if (string.IsNullOrEmpty(hex) || !hex.StartsWith("#")) hex = "#000000";
        // The LED counts as lit only when a channel exceeds 5. "#FF0000" lights with a glow at
        // alpha 70 behind the dot, while "#040404" or an unparsable string draws the off state.
        if (Color.TryParse(hex, out var color) && (color.R > 5 || color.G > 5 || color.B > 5))
        {
            var glow = new SolidColorBrush(Color.FromArgb(70, color.R, color.G, color.B));
            ctx.DrawEllipse(glow, null, c, 20, 20);
            var active = new SolidColorBrush(color);
            ctx.DrawEllipse(active, null, c, 8, 8);
        }
        else
        {
            var off = new SolidColorBrush(Color.Parse("#18181b"));
            ctx.DrawEllipse(off, LeadPen, c, 8, 8);
        }
        // The short corner stroke uses a fixed white pen and does not depend on the LED state.
        ctx.DrawLine(new Pen(Brushes.White, 1.2), new Point(c.X - 14, c.Y - 9), new Point(c.X - 9, c.Y - 14));
    }

    private static void DrawServoMotor(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 18, c.Y - 14, 36, 28);
        var bodyFill = new SolidColorBrush(Color.Parse("#1e3a8a"));
        ctx.DrawRectangle(bodyFill, ComponentPen, body, 2, 2);
        var hubCenter = new Point(c.X + 6, c.Y);
        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#172554")), LeadPen, hubCenter, 6, 6);
        // ServoAngle is in degrees. An angle of 0 points the horn right from the hub at c.X+6, and
        // positive angles turn it clockwise on screen; for example, 90 places the tip 16 px below
        // the hub.
        double rad = comp.ServoAngle * Math.PI / 180;
        double r = 16;
        double tx = hubCenter.X + r * Math.Cos(rad);
        double ty = hubCenter.Y + r * Math.Sin(rad);
        var hornPen = new Pen(new SolidColorBrush(Color.Parse("#f8fafc")), 3.0);
        ctx.DrawLine(hornPen, hubCenter, new Point(tx, ty));
        ctx.DrawEllipse(Brushes.Black, null, new Point(tx, ty), 1.5, 1.5);
    }

    private static void DrawDcMotor(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        ctx.DrawLine(LeadPen, new Point(c.X - 22, c.Y), new Point(c.X - 15, c.Y));
        ctx.DrawLine(LeadPen, new Point(c.X + 15, c.Y), new Point(c.X + 22, c.Y));
        ctx.DrawEllipse(ComponentFill, ComponentPen, c, 15, 15);
        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#94a3b8")), null, c, 3, 3);
        // DateTime ticks are 100 ns each, so dividing by 20000 advances one degree every 2 ms and
        // completes a turn in about 720 ms. The bars only appear to spin when the canvas is
        // redrawn repeatedly.
        double phase = (DateTime.Now.Ticks / 20000.0) % 360;
        double rad1 = phase * Math.PI / 180;
        // The second bar is offset by 90°, so the two 20 px bars always form a cross through the
        // centre.
        double rad2 = (phase + 90) * Math.PI / 180;
        var spinPen = new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 1.5);
        ctx.DrawLine(spinPen, new Point(c.X - 10 * Math.Cos(rad1), c.Y - 10 * Math.Sin(rad1)), new Point(c.X + 10 * Math.Cos(rad1), c.Y + 10 * Math.Sin(rad1)));
        ctx.DrawLine(spinPen, new Point(c.X - 10 * Math.Cos(rad2), c.Y - 10 * Math.Sin(rad2)), new Point(c.X + 10 * Math.Cos(rad2), c.Y + 10 * Math.Sin(rad2)));
    }

    private static void Draw7Segment(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 22, c.Y - 32, 44, 64);
        var bodyFill = new SolidColorBrush(Color.Parse("#0c0a09"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#44403c")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        // Precedence is: a non-null segments parameter, then the first character of Value, then
        // any registered display model, which overrides both. The mask stays 0, with every segment
        // dark, when none of these applies.
        byte mask = 0;
        if (comp.Parameters.TryGetValue("segments", out var sObj) && sObj != null)
        {
            if (sObj is byte b) mask = b;
            else if (sObj is int i) mask = (byte)i;
            else if (byte.TryParse(sObj.ToString(), out var pb)) mask = pb;
        }
        else if (!string.IsNullOrEmpty(comp.Value))
        {
            // After trimming and upper-casing, only the first character is used, so "7F" shows 7.
            // An all-blank Value yields '\0' from FirstOrDefault.
            char ch = comp.Value.Trim().ToUpperInvariant().FirstOrDefault();
            // A character missing from this table, including '\0', maps to 0 and leaves the
            // display dark.
            mask = ch switch {
                '0' => 0b00111111, '1' => 0b00000110, '2' => 0b01011011, '3' => 0b01001111,
                '4' => 0b01100110, '5' => 0b01101101, '6' => 0b01111101, '7' => 0b00000111,
                '8' => 0b01111111, '9' => 0b01101111, 'A' => 0b01110111, 'B' => 0b01111100,
                'C' => 0b00111001, 'D' => 0b01011110, 'E' => 0b01111001, 'F' => 0b01110001,
                '-' => 0b01000000, _ => 0,
            };
        }
        var display = DisplayRegistry.Find(comp.Id);
        if (display != null)
        {
            // Re-derive the 8-bit segment mask from the shared framebuffer: a segment is on
            // when its sample pixel is lit.
            mask = 0;
            (int x, int y)[] spans = { (3, 0), (6, 2), (6, 7), (3, 10), (0, 7), (0, 2), (3, 5), (8, 10) };
            for (int seg = 0; seg < spans.Length; seg++)
            {
                // A sample brightness of 0.25 or more sets the bit, so a sample of 0.3 lights its
                // segment and one of 0.2 does not.
                if (display.Surface.Pixel(spans[seg].x, spans[seg].y) >= 0.25)
                    mask |= (byte)(1 << seg);
            }
        }
        var activePen = new Pen(new SolidColorBrush(Color.Parse("#ef4444")), 3.0);
        var offPen = new Pen(new SolidColorBrush(Color.Parse("#261212")), 2.0);
        // The bit-to-segment mapping is: 0x01 top bar, 0x02 upper right, 0x04 lower right, 0x08
        // bottom, 0x10 lower left, 0x20 upper left, 0x40 middle bar and 0x80 the dot. Unlit
        // segments are still drawn, using a thinner dim pen.
        ctx.DrawLine((mask & 0x01) != 0 ? activePen : offPen, new Point(c.X - 10, c.Y - 22), new Point(c.X + 10, c.Y - 22));
        ctx.DrawLine((mask & 0x02) != 0 ? activePen : offPen, new Point(c.X + 11, c.Y - 20), new Point(c.X + 11, c.Y - 3));
        ctx.DrawLine((mask & 0x04) != 0 ? activePen : offPen, new Point(c.X + 11, c.Y + 3), new Point(c.X + 11, c.Y + 20));
        ctx.DrawLine((mask & 0x08) != 0 ? activePen : offPen, new Point(c.X - 10, c.Y + 22), new Point(c.X + 10, c.Y + 22));
        ctx.DrawLine((mask & 0x10) != 0 ? activePen : offPen, new Point(c.X - 11, c.Y + 3), new Point(c.X - 11, c.Y + 20));
        ctx.DrawLine((mask & 0x20) != 0 ? activePen : offPen, new Point(c.X - 11, c.Y - 20), new Point(c.X - 11, c.Y - 3));
        ctx.DrawLine((mask & 0x40) != 0 ? activePen : offPen, new Point(c.X - 10, c.Y), new Point(c.X + 10, c.Y));
        var dotBrush = (mask & 0x80) != 0 ? new SolidColorBrush(Color.Parse("#ef4444")) : new SolidColorBrush(Color.Parse("#261212"));
        ctx.DrawEllipse(dotBrush, null, new Point(c.X + 16, c.Y + 22), 2, 2);
    }

    private static void DrawLcd16x2(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 55, c.Y - 26, 110, 52);
        var bodyFill = new SolidColorBrush(Color.Parse("#064e3b"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#047857")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 4, 4);
        var frame = new Rect(c.X - 48, c.Y - 20, 96, 40);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#1e293b")), null, frame, 2, 2);
        var screen = new Rect(c.X - 44, c.Y - 17, 88, 34);
        var screenFill = new SolidColorBrush(Color.Parse("#022c22"));
        ctx.DrawRectangle(screenFill, null, screen, 1, 1);
        // A registered display model renders its live framebuffer.
        var display = DisplayRegistry.Find(comp.Id);
        // When a model is registered, its framebuffer replaces the text fallback and the method
        // returns before drawing any lines.
        if (display != null)
        {
            Bastion.App.Controls.DisplayPainter.Paint(ctx, screen, display.Surface, display.IsPowered());
            return;
        }
        // line0 defaults to a fixed string when the parameter is missing or null. line1 falls back
        // to Value, and then to "SYS READY" if that is empty.
        string line0 = comp.Parameters.TryGetValue("line0", out var l0) && l0 != null ? l0.ToString()! : "BASTION EDA";
        string line1 = comp.Parameters.TryGetValue("line1", out var l1) && l1 != null ? l1.ToString()! : comp.Value;
        if (string.IsNullOrEmpty(line1)) line1 = "SYS READY";
        // Each line is cut to its first 16 characters, so a 20-character line shows only
        // characters 0–15.
        if (line0.Length > 16) line0 = line0.Substring(0, 16);
        if (line1.Length > 16) line1 = line1.Substring(0, 16);
        var backlight = new SolidColorBrush(Color.Parse("#4ade80"));
        DrawText(ctx, line0, new Point(c.X, c.Y - 8), backlight, 8.5, true);
        DrawText(ctx, line1, new Point(c.X, c.Y + 8), backlight, 8.5, true);
    }

    private static void DrawOled128x64(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 38, c.Y - 26, 76, 52);
        var bodyFill = new SolidColorBrush(Color.Parse("#09090b"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#1c1c21")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        var screen = new Rect(c.X - 33, c.Y - 21, 66, 42);
        ctx.DrawRectangle(Brushes.Black, new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 0.8), screen, 1, 1);
        var display = DisplayRegistry.Find(comp.Id);
        if (display != null)
        {
            // Deflating the screen by 0.5 px keeps the painted framebuffer inside the 0.8 px
            // border stroke drawn just above.
            Bastion.App.Controls.DisplayPainter.Paint(ctx, screen.Deflate(0.5), display.Surface, display.IsPowered());
            return;
        }
        var textBrush = new SolidColorBrush(Color.Parse("#4da3e0"));
        // With no model registered, the text comes from line0, then Value, then a fixed fallback.
        // It is cut to 10 characters to fit the narrower screen.
        string line0 = comp.Parameters.TryGetValue("line0", out var l0) && l0 != null ? l0.ToString()! : comp.Value;
        if (string.IsNullOrEmpty(line0)) line0 = "SSD1306";
        if (line0.Length > 10) line0 = line0.Substring(0, 10);
        DrawText(ctx, line0, new Point(c.X, c.Y - 8), textBrush, 8.5, true);
        var iconPen = new Pen(textBrush, 1.2);
        // Six strokes of 8 px each zigzag between 5 px above and 5 px below c.Y+8, covering c.X-25
        // to c.X+23.
        for (int d = 0; d < 6; d++)
        {
            double dx = c.X - 25 + d * 8;
            double dy1 = c.Y + 8 + (d % 2 == 0 ? -5 : 5);
            double dx2 = dx + 8;
            double dy2 = c.Y + 8 + (d % 2 == 0 ? 5 : -5);
            ctx.DrawLine(iconPen, new Point(dx, dy1), new Point(dx2, dy2));
        }
    }

    /// <summary>
    /// The artwork is fixed and centred on c: a 64 px board, an inner 40 px patch, a centre dot, a
    /// corner indicator and a "GPS" caption.
    /// </summary>
    private static void DrawGpsNeo6m(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 32, c.Y - 32, 64, 64);
        var bodyFill = new SolidColorBrush(Color.Parse("#1e3a8a"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#3b82f6")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 4, 4);
        var patch = new Rect(c.X - 20, c.Y - 20, 40, 40);
        var patchFill = new SolidColorBrush(Color.Parse("#d97706"));
        var patchPen = new Pen(new SolidColorBrush(Color.Parse("#b45309")), 1.2);
        ctx.DrawRectangle(patchFill, patchPen, patch, 3, 3);
        var antenna = new SolidColorBrush(Color.Parse("#cbd5e1"));
        ctx.DrawEllipse(antenna, null, c, 3, 3);
        var led = new SolidColorBrush(Color.Parse("#22c55e"));
        ctx.DrawEllipse(led, null, new Point(c.X + 24, c.Y - 24), 2.5, 2.5);
        DrawText(ctx, "GPS", new Point(c.X, c.Y - 24), TextBrush, 8, true);
    }

    /// <summary>
    /// The artwork is fixed: a 64 x 72 board, an inner 44 x 40 core, a short mast ending in a dot
    /// above the core, and two text captions.
    /// </summary>
    private static void DrawLoraSx1276(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 32, c.Y - 36, 64, 72);
        var bodyFill = new SolidColorBrush(Color.Parse("#172554"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#1d4ed8")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 4, 4);
        var core = new Rect(c.X - 22, c.Y - 14, 44, 40);
        var coreFill = new SolidColorBrush(Color.Parse("#52525b"));
        var corePen = new Pen(new SolidColorBrush(Color.Parse("#71717a")), 1.2);
        ctx.DrawRectangle(coreFill, corePen, core, 2, 2);
        var archPen = new Pen(new SolidColorBrush(Color.Parse("#f59e0b")), 1.8);
        ctx.DrawLine(archPen, new Point(c.X, c.Y - 32), new Point(c.X, c.Y - 20));
        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#f59e0b")), null, new Point(c.X, c.Y - 32), 2.5, 2.5);
        DrawText(ctx, "LoRa", new Point(c.X, c.Y), TextBrush, 9, true);
        DrawText(ctx, "SX1276", new Point(c.X, c.Y + 12), SubTextBrush, 8);
    }

    /// <summary>
    /// The artwork is fixed: a 32 px body, a round lens stroked with ComponentPen so it follows
    /// outlineColor, a cross inside the lens, and two short diagonal strokes near the top corners.
    /// </summary>
    private static void DrawIrTransceiver(DrawingContext ctx, Point c, ComponentInstance comp)
    {
        var body = new Rect(c.X - 16, c.Y - 16, 32, 32);
        var bodyFill = new SolidColorBrush(Color.Parse("#18181b"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#52525b")), 1.5);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        var lensFill = new SolidColorBrush(Color.Parse("#2e1065"));
        ctx.DrawEllipse(lensFill, ComponentPen, c, 10, 10);
        var crossPen = new Pen(new SolidColorBrush(Color.Parse("#4c1d95")), 1.0);
        ctx.DrawLine(crossPen, new Point(c.X - 8, c.Y), new Point(c.X + 8, c.Y));
        ctx.DrawLine(crossPen, new Point(c.X, c.Y - 8), new Point(c.X, c.Y + 8));
        var bitPen = new Pen(new SolidColorBrush(Color.Parse("#c084fc")), 1.4);
        ctx.DrawLine(bitPen, new Point(c.X - 14, c.Y - 14), new Point(c.X - 9, c.Y - 9));
        ctx.DrawLine(bitPen, new Point(c.X + 14, c.Y - 14), new Point(c.X + 9, c.Y - 9));
    }

    private static void DrawArduinoUno(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#14532d"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#22c55e")), 1.8);
        // The body follows the resolved w and h, while the inner chip rectangle keeps a fixed 32 x
        // 24 size around the centre.
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 4, 4);
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse("#22c55e")), 1.2), new Point(c.X, c.Y - h / 2), 4, 4);
        var chip = new Rect(c.X - 16, c.Y - 12, 32, 24);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#1c1917")), new Pen(new SolidColorBrush(Color.Parse("#a3e635")), 1.0), chip, 2, 2);
        DrawText(ctx, "ATmega", new Point(c.X, c.Y - 4), new SolidColorBrush(Color.Parse("#a3e635")), 7.5, true);
        DrawText(ctx, "328P", new Point(c.X, c.Y + 5), new SolidColorBrush(Color.Parse("#a3e635")), 7.5, false);
        // This 16 x 10 rectangle sits inside the body, against the bottom edge, and moves with h.
        var usb = new Rect(c.X - 8, c.Y + h / 2 - 10, 16, 10);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#44403c")), new Pen(new SolidColorBrush(Color.Parse("#78716c")), 1.0), usb, 1, 1);
        // The pin leads follow the same clamp-and-inset scheme as DrawIcBox, with a 12 px name
        // inset at text size 8.5.
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            double lx = pos.X < c.X ? clamped.X + 12 : pos.X > c.X ? clamped.X - 12 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 8.5);
        }
    }

    private static void DrawEsp32(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#1c1917"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 1.8);
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        // The inner block scales with the body. For w = 80 and h = 120, it is 44 x 54 and starts 8
        // px below the top; the "ESP32" caption lands at top + 37.
        double antennaW = w * 0.55;
        double antennaH = h * 0.45;
        var antenna = new Rect(c.X - antennaW / 2, c.Y - h / 2 + 8, antennaW, antennaH);
        var antennaFill = new SolidColorBrush(Color.Parse("#3f3f46"));
        var antennaPen = new Pen(new SolidColorBrush(Color.Parse("#71717a")), 1.2);
        ctx.DrawRectangle(antennaFill, antennaPen, antenna, 2, 2);
        DrawText(ctx, "ESP32", new Point(c.X, c.Y - h / 2 + antennaH / 2 + 10), new SolidColorBrush(Color.Parse("#4da3e0")), 8.5, true);
        DrawText(ctx, "WROOM-32", new Point(c.X, c.Y - h / 2 + antennaH / 2 + 20), SubTextBrush, 7.5);
        var notch = new Pen(new SolidColorBrush(Color.Parse("#fbbf24")), 1.5);
        // A short vertical mark, 4 px in from the top-right corner, runs 12 px down the right
        // edge.
        ctx.DrawLine(notch, new Point(c.X + w / 2 - 4, c.Y - h / 2), new Point(c.X + w / 2 - 4, c.Y - h / 2 + 12));
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            // The name inset is 14 px here, wider than the 12 px used by the other boards.
            double lx = pos.X < c.X ? clamped.X + 14 : pos.X > c.X ? clamped.X - 14 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 8.5);
        }
    }

    private static void DrawMpu6050(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#18181b"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#a855f7")), 1.8);
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            // This fills a small triangle in the top-left corner, with 10 px legs along the top
            // and left edges.
            gc.BeginFigure(new Point(c.X - w / 2, c.Y - h / 2 + 10), true);
            gc.LineTo(new Point(c.X - w / 2 + 10, c.Y - h / 2), true);
            gc.LineTo(new Point(c.X - w / 2, c.Y - h / 2), true);
            gc.EndFigure(true);
        }
        ctx.DrawGeometry(new SolidColorBrush(Color.Parse("#a855f7")), null, geo);
        var chip = new Rect(c.X - 14, c.Y - 14, 28, 28);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#09090b")), new Pen(new SolidColorBrush(Color.Parse("#7c3aed")), 1.0), chip, 2, 2);
        DrawText(ctx, "MPU", new Point(c.X, c.Y - 5), new SolidColorBrush(Color.Parse("#c084fc")), 8.5, true);
        DrawText(ctx, "6050", new Point(c.X, c.Y + 5), new SolidColorBrush(Color.Parse("#c084fc")), 8.5);
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            double lx = pos.X < c.X ? clamped.X + 12 : pos.X > c.X ? clamped.X - 12 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 8.5);
        }
    }

    /// <summary>
    /// The helper computes both endpoints on the circle from the start angle and the summed end
    /// angle, then joins them with one elliptical arc segment. The figure is left open and only
    /// stroked.
    /// </summary>
    private static void DrawArc(this DrawingContext ctx, IPen pen, Point center, double radius, double startAngle, double sweepAngle)
    {
        double startRad = startAngle * Math.PI / 180;
        double endRad = (startAngle + sweepAngle) * Math.PI / 180;
        var p1 = new Point(center.X + radius * Math.Cos(startRad), center.Y + radius * Math.Sin(startRad));
        var p2 = new Point(center.X + radius * Math.Cos(endRad), center.Y + radius * Math.Sin(endRad));
        var geo = new StreamGeometry();
        using (var gc = geo.Open())
        {
            gc.BeginFigure(p1, false);
            // The small-arc flag with a clockwise sweep means only sweeps of up to 180° come out
            // as requested. The buzzer's 90° and 80° sweeps are within that limit.
            gc.ArcTo(p2, new Size(radius, radius), 0, false, SweepDirection.Clockwise);
        }
        ctx.DrawGeometry(null, pen, geo);
    }
    private static void DrawTft(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        // The panel starts 8 px to the right of the body's left edge and spans the full height.
        // The gap on the left is where the pin leads run.
        var panel = new Rect(c.X - w / 2 + 8, c.Y - h / 2, w - 8, h);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#14213d")), new Pen(new SolidColorBrush(Color.Parse("#3b82f6")), 1.4), panel, 3, 3);
        // The active display area is the panel inset by 5 px on every side. The framebuffer or the
        // placeholder stripes are confined to it.
        var display = panel.Deflate(5);
        ctx.DrawRectangle(Brushes.Black, null, display, 1, 1);
        var displayModel = DisplayRegistry.Find(comp.Id);
        if (displayModel != null)
        {
            DisplayPainter.Paint(ctx, display, displayModel.Surface, displayModel.IsPowered());
        }
        else
        {
            var glass = new SolidColorBrush(Color.Parse("#4da3e0"), 0.35);
            for (int i = 0; i < 4; i++)
            {
                // Four translucent stripes are spaced evenly down the display. For a display 60 px
                // tall, they sit at offsets 4, 17, 30 and 43 from its top.
                ctx.FillRectangle(
                    glass,
                    new Rect(display.X + 2, display.Y + 4 + i * (display.Height - 8) / 4, display.Width - 4, 2));
            }
        }
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            // Each pin's Y is clamped to 4 px inside the panel's top and bottom, and the lead is
            // anchored on the panel's left edge. Names are placed 14 px to the right of that
            // anchor.
            var line = new Point(panel.X, Math.Clamp(pos.Y, panel.Y + 4, panel.Bottom - 4));
            ctx.DrawLine(LeadPen, line, pos);
            DrawText(ctx, pin.Name, new Point(line.X + 14, line.Y), SubTextBrush, 7, false);
        }
    }

    private static void DrawMatrix8x8(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#09090b"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#ef4444")), 1.8);
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);

        double startX = c.X - 18;
        double startY = c.Y - 18;
        // An 8 x 8 grid with a 5.2 px pitch puts LED centres from c-18 to c+18.4 on both axes,
        // regardless of w and h.
        double cellSize = 5.2;
        var unlit = new SolidColorBrush(Color.Parse("#1c1c21"));
        var redBrush = new SolidColorBrush(Color.Parse("#ef4444"));
        byte[] smile = { 0x00, 0x66, 0xFF, 0xFF, 0xFF, 0x7E, 0x3C, 0x18 };
        var displayModel = DisplayRegistry.Find(comp.Id);
        if (displayModel != null)
        {
            for (int r = 0; r < 8; r++)
            {
                for (int col = 0; col < 8; col++)
                {
                    // Intensity comes from the shared framebuffer, so controller firmware lights LEDs.
                    double intensity = displayModel.IsPowered() ? displayModel.Surface.Pixel(col, r) : 0;
                    var pos = new Point(startX + col * cellSize, startY + r * cellSize);
                    // Alpha is 0.35 + 0.65 × min(1, intensity), so 0.5 gives 0.675, while 1 and
                    // anything above it give full opacity. Zero or negative intensity uses the
                    // unlit brush.
                    var ledBrush = intensity > 0
                        ? (IBrush)new SolidColorBrush(Color.Parse("#ef4444"), 0.35 + 0.65 * Math.Min(1.0, intensity))
                        : unlit;
                    ctx.DrawEllipse(ledBrush, null, pos, 1.8, 1.8);
                }
            }
        }
        // The loop condition stops the fallback pattern from drawing whenever a model exists, so
        // the LEDs are never painted twice.
        for (int r = 0; displayModel == null && r < 8; r++)
        {
            for (int col = 0; col < 8; col++)
            {
                // Bit 7 - col of each row byte drives that column, so column 0 reads the most
                // significant bit.
                bool lit = ((smile[r] >> (7 - col)) & 1) == 1;
                var pos = new Point(startX + col * cellSize, startY + r * cellSize);
                var ledBrush = lit ? redBrush : unlit;
                ctx.DrawEllipse(ledBrush, null, pos, 1.8, 1.8);
            }
        }

        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            double lx = pos.X < c.X ? clamped.X + 10 : pos.X > c.X ? clamped.X - 10 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 7.5);
        }
    }

    private static void DrawOptocoupler(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#1e1b4b"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#818cf8")), 1.8);
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 2, 2);
        var dashPen = new Pen(new SolidColorBrush(Color.Parse("#4338ca")), 1.2, DashStyle.Dash);
        // A dashed divider runs down the middle, 4 px short of the top and bottom edges. The left
        // half holds one shape, short strokes cross the gap, and the right half holds the other
        // shape.
        ctx.DrawLine(dashPen, new Point(c.X, c.Y - h / 2 + 4), new Point(c.X, c.Y + h / 2 - 4));
        var symbolPen = new Pen(new SolidColorBrush(Color.Parse("#a5b4fc")), 1.5);
        ctx.DrawLine(symbolPen, new Point(c.X - 14, c.Y - 8), new Point(c.X - 4, c.Y));
        ctx.DrawLine(symbolPen, new Point(c.X - 14, c.Y + 8), new Point(c.X - 4, c.Y));
        ctx.DrawLine(symbolPen, new Point(c.X - 14, c.Y - 8), new Point(c.X - 14, c.Y + 8));
        ctx.DrawLine(symbolPen, new Point(c.X - 4, c.Y - 8), new Point(c.X - 4, c.Y + 8));
        var rayPen = new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 1.0);
        ctx.DrawLine(rayPen, new Point(c.X - 2, c.Y - 4), new Point(c.X + 4, c.Y - 2));
        ctx.DrawLine(rayPen, new Point(c.X - 2, c.Y + 2), new Point(c.X + 4, c.Y + 4));
        ctx.DrawLine(symbolPen, new Point(c.X + 6, c.Y - 8), new Point(c.X + 6, c.Y + 8));
        ctx.DrawLine(symbolPen, new Point(c.X + 6, c.Y - 4), new Point(c.X + 14, c.Y - 8));
        ctx.DrawLine(symbolPen, new Point(c.X + 6, c.Y + 4), new Point(c.X + 14, c.Y + 8));
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            double lx = pos.X < c.X ? clamped.X + 10 : pos.X > c.X ? clamped.X - 10 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 7.0);
        }
    }

    private static void DrawRotaryEncoder(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#0f172a"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 1.8);
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        var knobFill = new SolidColorBrush(Color.Parse("#1e293b"));
        var knobPen = new Pen(new SolidColorBrush(Color.Parse("#64748b")), 1.5);
        // The knob is centred 6 px right of the component centre with radius 16, whatever the body
        // size.
        ctx.DrawEllipse(knobFill, knobPen, new Point(c.X + 6, c.Y), 16, 16);
        var toothPen = new Pen(new SolidColorBrush(Color.Parse("#94a3b8")), 1.2);
        // Eight tick marks are spaced 45° apart, each running from radius 11 out to the knob's rim
        // at 16.
        for (int i = 0; i < 8; i++)
        {
            double angle = i * Math.PI / 4;
            var p1 = new Point(c.X + 6 + 11 * Math.Cos(angle), c.Y + 11 * Math.Sin(angle));
            var p2 = new Point(c.X + 6 + 16 * Math.Cos(angle), c.Y + 16 * Math.Sin(angle));
            ctx.DrawLine(toothPen, p1, p2);
        }
        var gripBrush = new SolidColorBrush(Color.Parse("#fbbf24"));
        ctx.DrawEllipse(gripBrush, null, new Point(c.X + 6, c.Y), 5, 5);
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            double lx = pos.X < c.X ? clamped.X + 10 : pos.X > c.X ? clamped.X - 10 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 7.5);
        }
    }

    private static void DrawMotorDriver(DrawingContext ctx, Point c, double w, double h, ComponentInstance comp)
    {
        var bodyFill = new SolidColorBrush(Color.Parse("#450a0a"));
        var bodyPen = new Pen(new SolidColorBrush(Color.Parse("#f87171")), 1.8);
        var body = new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        ctx.DrawRectangle(bodyFill, bodyPen, body, 3, 3);
        // The fixed 28 x 28 chip is offset downward to start at c.Y-10, leaving room above it for
        // the round part at c.Y-26.
        var chip = new Rect(c.X - 14, c.Y - 10, 28, 28);
        ctx.DrawRectangle(new SolidColorBrush(Color.Parse("#18181b")), new Pen(new SolidColorBrush(Color.Parse("#71717a")), 1.0), chip, 2, 2);
        DrawText(ctx, "A4988", new Point(c.X, c.Y + 4), new SolidColorBrush(Color.Parse("#fca5a5")), 7.5, true);
        var heatsink = new Point(c.X, c.Y - 26);
        ctx.DrawEllipse(new SolidColorBrush(Color.Parse("#cbd5e1")), new Pen(new SolidColorBrush(Color.Parse("#64748b")), 1.0), heatsink, 6, 6);
        var finPen = new Pen(new SolidColorBrush(Color.Parse("#334155")), 1.2);
        ctx.DrawLine(finPen, new Point(heatsink.X - 4, heatsink.Y), new Point(heatsink.X + 4, heatsink.Y));
        foreach (var pin in comp.Pins)
        {
            var pos = new Point(c.X + pin.RelativePosition.X, c.Y + pin.RelativePosition.Y);
            var clamped = new Point(
                Math.Clamp(pos.X, c.X - w / 2, c.X + w / 2),
                Math.Clamp(pos.Y, c.Y - h / 2, c.Y + h / 2));
            ctx.DrawLine(LeadPen, clamped, pos);
            // The name inset is 11 px, at text size 7.5, using the same clamp-to-body lead scheme
            // as the other boxed symbols.
            double lx = pos.X < c.X ? clamped.X + 11 : pos.X > c.X ? clamped.X - 11 : clamped.X;
            DrawText(ctx, pin.Name, new Point(lx, clamped.Y), SubTextBrush, 7.5);
        }
    }
}
