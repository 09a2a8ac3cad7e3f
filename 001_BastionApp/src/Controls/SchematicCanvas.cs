/*
 * Draws an editable circuit schematic and turns mouse input into edits of it. Render pushes a
 * scale-then-translate transform, so wires, components, probes and the placement ghost are drawn
 * in canvas units, while the oscilloscope panel and the tooltip are drawn afterwards in screen
 * pixels. Pointer press picks one interaction by a fixed priority (placement, pan, wiring,
 * waypoint drag, label drag, switch toggle or component drag, wire select), move advances it and
 * release ends it. Edits change nets, segments, junctions and pin ConnectedNetId values in place,
 * and after most geometry edits the schematic is loaded into the simulation engine again.
 * Voltages, particles, temperatures, power problems and waveforms from that engine are only read,
 * to color and annotate the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Interactivity;
using Bastion.Core.Models;
using Bastion.Core.Library;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Mna;

namespace Bastion.App.Controls;

public partial class SchematicCanvas : Control
{
    /// <summary>
    /// Every property from here to ShowPhysicsTooltips is listed in the static constructor's
    /// AffectsRender call, so changing any of them through its property schedules a redraw.
    /// </summary>
    public static readonly StyledProperty<SchematicDocument> SchematicProperty =
        AvaloniaProperty.Register<SchematicCanvas, SchematicDocument>(nameof(Schematic));

    public static readonly StyledProperty<ComponentInstance?> SelectedComponentProperty =
        AvaloniaProperty.Register<SchematicCanvas, ComponentInstance?>(nameof(SelectedComponent));

    public static readonly StyledProperty<SimulationEngine?> SimulationEngineProperty =
        AvaloniaProperty.Register<SchematicCanvas, SimulationEngine?>(nameof(SimulationEngine));

    public static readonly StyledProperty<Net?> SelectedNetProperty =
        AvaloniaProperty.Register<SchematicCanvas, Net?>(nameof(SelectedNet));

    /// <summary>
    /// The default of 1.0 draws one canvas unit per screen pixel. The 0.2 to 5.0 limit is applied
    /// only by the Scale wrapper setter below, not by the registration.
    /// </summary>
    public static readonly StyledProperty<double> ScaleProperty =
        AvaloniaProperty.Register<SchematicCanvas, double>(nameof(Scale), defaultValue: 1.0);

    /// <summary>
    /// Screen-pixel position of the canvas origin. With the defaults and Scale 1, canvas point
    /// (0,0) appears 200 px right of and 150 px below the control's top-left corner.
    /// </summary>
    public static readonly StyledProperty<double> OffsetXProperty =
        AvaloniaProperty.Register<SchematicCanvas, double>(nameof(OffsetX), defaultValue: 200.0);

    public static readonly StyledProperty<double> OffsetYProperty =
        AvaloniaProperty.Register<SchematicCanvas, double>(nameof(OffsetY), defaultValue: 150.0);

    public static readonly StyledProperty<bool> ShowOscilloscopeProperty =
        AvaloniaProperty.Register<SchematicCanvas, bool>(nameof(ShowOscilloscope), defaultValue: false);

    public static readonly StyledProperty<bool> ShowPhysicsTooltipsProperty =
        AvaloniaProperty.Register<SchematicCanvas, bool>(nameof(ShowPhysicsTooltips), defaultValue: true);

    /// <summary>
    /// ComponentSelected and NetSelected are raised with the hit item, or with null when a
    /// selection is cleared. CursorPositionChanged receives canvas coordinates rounded to whole
    /// units on every pointer move.
    /// </summary>
    public event Action<ComponentInstance?>? ComponentSelected;
    public event Action<Net?>? NetSelected;
    public event Action<double, double>? CursorPositionChanged;

    public SchematicDocument? Schematic
    {
        get => GetValue(SchematicProperty);
        set => SetValue(SchematicProperty, value);
    }

    public ComponentInstance? SelectedComponent
    {
        get => GetValue(SelectedComponentProperty);
        set => SetValue(SelectedComponentProperty, value);
    }

    public SimulationEngine? SimulationEngine
    {
        get => GetValue(SimulationEngineProperty);
        set => SetValue(SimulationEngineProperty, value);
    }

    public Net? SelectedNet
    {
        get => GetValue(SelectedNetProperty);
        set => SetValue(SelectedNetProperty, value);
    }

    public double Scale
    {
        get => GetValue(ScaleProperty);
        // The value is clamped before it is stored, so setting 10 stores 5.0 and setting 0 stores
        // 0.2; this also keeps ScreenToCanvas from dividing by zero.
        set => SetValue(ScaleProperty, Math.Clamp(value, 0.2, 5.0));
    }

    public double OffsetX
    {
        get => GetValue(OffsetXProperty);
        set => SetValue(OffsetXProperty, value);
    }

    public double OffsetY
    {
        get => GetValue(OffsetYProperty);
        set => SetValue(OffsetYProperty, value);
    }

    public bool ShowOscilloscope
    {
        get => GetValue(ShowOscilloscopeProperty);
        set => SetValue(ShowOscilloscopeProperty, value);
    }

    public bool ShowPhysicsTooltips
    {
        get => GetValue(ShowPhysicsTooltipsProperty);
        set => SetValue(ShowPhysicsTooltipsProperty, value);
    }

    /// <summary>
    /// Registering these properties with AffectsRender means setters like SelectedNet = x need no
    /// separate InvalidateVisual to repaint.
    /// </summary>
    static SchematicCanvas()
    {
        AffectsRender<SchematicCanvas>(
            SchematicProperty,
            SelectedComponentProperty,
            SelectedNetProperty,
            SimulationEngineProperty,
            ScaleProperty,
            OffsetXProperty,
            OffsetYProperty,
            ShowOscilloscopeProperty,
            ShowPhysicsTooltipsProperty);
    }

    // Pan / Drag states
    private bool _isPanning;
    /// <summary>
    /// _panStart is a screen point, not a canvas point. Moving sets the offset to the initial
    /// offset plus the screen delta, so panning follows the pointer pixel for pixel at any Scale.
    /// </summary>
    private Point _panStart;
    private double _initialOffsetX;
    private double _initialOffsetY;

    private bool _isDraggingComponent;
    /// <summary>
    /// Shared by component, label and waypoint drags: each press handler stores the canvas point
    /// here and the move handler measures its delta from it.
    /// </summary>
    private Point _dragStartCanvas;
    /// <summary>
    /// Position of the dragged component at press time. Every move computes a fresh target from it,
    /// so rounding on one step never accumulates into the next.
    /// </summary>
    private Point2D _componentInitialPos = new(0, 0);

    private bool _isWiring;
    /// <summary>
    /// Pin and owner where a wire drag began; DrawWiringPreview and the release handler both need
    /// both to be non-null.
    /// </summary>
    private ComponentInstance? _wireSourceComp;
    private PinInstance? _wireSourcePin;
    /// <summary>
    /// Current end of the preview wire in canvas units. It is the raw point on press and a
    /// grid-snapped point on each move.
    /// </summary>
    private Point _wireCurrentCanvas;

    /// <summary>
    /// Pin under the pointer and its component, refreshed on moves that reach the hover step;
    /// DrawHoveredPin rings it.
    /// </summary>
    private PinInstance? _hoveredPin;
    private ComponentInstance? _hoveredPinComp;

    // Colors
    private static IBrush BgBrush = new SolidColorBrush(Color.Parse("#0b0b0d"));
    private static IBrush GridDotBrush = new SolidColorBrush(Color.Parse("#1c1c21"));
    private static readonly IBrush WireDefaultBrush = new SolidColorBrush(Color.Parse("#4da3e0"));
    private static readonly IBrush GndWireBrush = new SolidColorBrush(Color.Parse("#71717a"));
    private static readonly IBrush HighVccBrush = new SolidColorBrush(Color.Parse("#22c55e"));
    private static readonly IBrush MedVccBrush = new SolidColorBrush(Color.Parse("#16a34a"));
    private static readonly IBrush LowVccBrush = new SolidColorBrush(Color.Parse("#15803d"));
    private static readonly IBrush NegVoltBrush = new SolidColorBrush(Color.Parse("#ef4444"));
    /// <summary>
    /// Default net pen, used when a net has no solved voltage, is not a power net and has no usable
    /// Color string.
    /// </summary>
    private static readonly IPen ActiveWirePen = new Pen(WireDefaultBrush, 2.0);
    /// <summary>
    /// Dashed amber pen for the elbow preview shown while dragging from a pin.
    /// </summary>
    private static readonly IPen WiringTempPen = new Pen(new SolidColorBrush(Color.Parse("#f59e0b")), 2.0, DashStyle.Dash);
    private static readonly IBrush JunctionBrush = new SolidColorBrush(Color.Parse("#4da3e0"));
    private static readonly IBrush HoverPinBrush = new SolidColorBrush(Color.Parse("#f59e0b"));
    private static readonly IBrush ParticleCoreBrush = new SolidColorBrush(Color.Parse("#ffffff"));
    /// <summary>
    /// Translucent halo painted under the white particle core so current particles stay visible
    /// over any wire color.
    /// </summary>
    private static readonly IBrush ParticleGlowBrush = new SolidColorBrush(Color.FromArgb(120, 248, 250, 252));

    /// <summary>
    /// Screen-space styling for the oscilloscope panel: near-opaque background, border, and dotted
    /// graticule lines.
    /// </summary>
    private static readonly IBrush ScopeBg = new SolidColorBrush(Color.FromArgb(235, 15, 23, 42));
    private static readonly IPen ScopeBorder = new Pen(new SolidColorBrush(Color.Parse("#334155")), 1.5);
    private static readonly IPen ScopeGridPen = new Pen(new SolidColorBrush(Color.FromArgb(60, 148, 163, 184)), 0.8, DashStyle.Dot);
    /// <summary>
    /// Used for net name pills, probe readouts and the oscilloscope captions.
    /// </summary>
    private static readonly Typeface SansTypeface = new Typeface("fonts:Inter#Inter");

    /// <summary>
    /// ClipToBounds keeps panned or zoomed drawing inside the control; Focusable lets the control
    /// take keyboard focus. The handler is attached to the shared theme service instance.
    /// </summary>
    public SchematicCanvas()
    {
        ClipToBounds = true;
        Focusable = true;

        Bastion.App.Services.ThemeService.Instance.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Ghost component drawn under the pointer during placement; the position is always stored
    /// already snapped to the 20-unit grid.
    /// </summary>
    private ComponentDefinition? _dragGhostDef;
    private Point _dragGhostCanvasPos;

    /// <summary>
    /// Snapping happens here, so callers may pass raw canvas points; for example (37, 51) is stored
    /// as (40, 60).
    /// </summary>
    public void SetGhostComponent(ComponentDefinition def, Point canvasPt)
    {
        _dragGhostDef = def;
        _dragGhostCanvasPos = new Point(Snap(canvasPt.X), Snap(canvasPt.Y));
        InvalidateVisual();
    }

    /// <summary>
    /// Repaints only when a ghost was showing, so repeated calls are cheap.
    /// </summary>
    public void ClearGhostComponent()
    {
        if (_dragGhostDef != null)
        {
            _dragGhostDef = null;
            InvalidateVisual();
        }
    }

    // Click-to-place mode state
    private ComponentDefinition? _placementDef = null;
    /// <summary>
    /// Non-null while click-to-place mode is active; the pointer handlers check it first, before
    /// panning or any hit test.
    /// </summary>
    public ComponentDefinition? ActivePlacementDefinition => _placementDef;
    /// <summary>
    /// Raised with the definition and a snapped canvas point. The canvas does not add the component
    /// to the schematic itself; a subscriber is expected to do so.
    /// </summary>
    public event Action<ComponentDefinition, double, double>? ComponentPlaced;

    /// <summary>
    /// The ghost starts 200 canvas units right of and below the canvas point at the screen's
    /// top-left corner. With Scale 1 and offsets (200,150) that is Snap(0) = 0 and Snap(250) = 240.
    /// Math.Max guards the division even though Scale is already kept at 0.2 or more.
    /// </summary>
    public void EnterPlacementMode(ComponentDefinition def)
    {
        _placementDef = def;
        SetGhostComponent(def, new Point(Snap(-OffsetX / Math.Max(Scale, 0.1) + 200), Snap(-OffsetY / Math.Max(Scale, 0.1) + 200)));
    }

    /// <summary>
    /// Right click and a left click without Ctrl both end placement through here.
    /// </summary>
    public void CancelPlacementMode()
    {
        _placementDef = null;
        ClearGhostComponent();
    }

    // Label Dragging
    private bool _isDraggingLabel;
    /// <summary>
    /// Label offset captured at press; each move adds the rounded drag delta to it, whichever label
    /// is being dragged.
    /// </summary>
    private Point2D _labelInitialOffset = new(0,0);
    private ComponentInstance? _draggedLabelComp;
    /// <summary>
    /// True when the value label is dragged, which writes ValueOffset instead of LabelOffset.
    /// </summary>
    private bool _isDraggingValueLabel;

    // Orthogonal Waypoint Dragging
    private bool _isDraggingWaypoint;
    private Net? _draggedWaypointNet = null;
    private List<WireSegment> _draggedWaypointSegs = new();
    private Point _draggedWaypointStart;

    // Interactive Physics Tooltip State
    private ComponentInstance? _hoveredComponent = null;
    private Net? _hoveredNet = null;
    private Point _hoveredScreenPos = new(0, 0);

    /// <summary>
    /// Only CleanLight and HighContrastDark get their own colors; any other theme value falls back
    /// to the same dark colors the fields start with.
    /// </summary>
    private void OnThemeChanged(Bastion.App.Services.AppTheme theme)
    {
        if (theme == Bastion.App.Services.AppTheme.CleanLight)
        {
            BgBrush = new SolidColorBrush(Color.Parse("#f8fafc"));
            GridDotBrush = new SolidColorBrush(Color.Parse("#cbd5e1"));
        }
        else if (theme == Bastion.App.Services.AppTheme.HighContrastDark)
        {
            BgBrush = new SolidColorBrush(Color.Parse("#000000"));
            GridDotBrush = new SolidColorBrush(Color.Parse("#3f3f46"));
        }
        else
        {
            BgBrush = new SolidColorBrush(Color.Parse("#0b0b0d"));
            GridDotBrush = new SolidColorBrush(Color.Parse("#1c1c21"));
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Inverse of CanvasToScreen. With Scale 2 and offsets (200,150), screen (400,350) maps to
    /// canvas (100,100).
    /// </summary>
    public Point ScreenToCanvas(Point screenPt)
    {
        return new Point((screenPt.X - OffsetX) / Scale, (screenPt.Y - OffsetY) / Scale);
    }

    public Point CanvasToScreen(Point canvasPt)
    {
        return new Point(canvasPt.X * Scale + OffsetX, canvasPt.Y * Scale + OffsetY);
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding, so halfway values go to the even multiple:
    /// Snap(30) is 40, Snap(10) is 0 and Snap(-10) is 0. Every call in this class uses the default
    /// 20, whatever GridSize the schematic settings hold.
    /// </summary>
    public double Snap(double value, double grid = 20)
    {
        return Math.Round(value / grid) * grid;
    }

    /// <summary>
    /// Paints the background in screen space first, then draws everything inside the transform in
    /// layer order: grid, wires, particles, components, wiring preview, pin ring, probes, and the
    /// ghost on top. The oscilloscope and the tooltip come last, in screen pixels, so they overlay
    /// everything and do not move with pan or zoom.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var bounds = Bounds;
        context.DrawRectangle(BgBrush, null, bounds);

        // Scale first, then translate, so a canvas point p lands at p*Scale + Offset, exactly what
        // CanvasToScreen computes, which keeps hit tests in step with drawing.
        var matrix = Matrix.CreateScale(Scale, Scale) * Matrix.CreateTranslation(OffsetX, OffsetY);
        using (context.PushTransform(matrix))
        {
            DrawGrid(context, bounds);
            DrawNets(context);
            DrawCurrentParticles(context);
            DrawComponents(context);
            DrawWiringPreview(context);
            DrawHoveredPin(context);
            DrawProbes(context);

            // Draw Real-Time Component Ghost Floating under Cursor
            if (_dragGhostDef != null)
            {
                DrawGhostComponent(context, _dragGhostDef, _dragGhostCanvasPos);
            }
        }

        // DrawOscilloscopeOverlay dereferences SimulationEngine with '!', which relies on the null
        // check made here.
        if (ShowOscilloscope && SimulationEngine != null && SimulationEngine.ProbeWaveforms.Count > 0)
        {
            DrawOscilloscopeOverlay(context, bounds);
        }

        if (ShowPhysicsTooltips && (_hoveredComponent != null || _hoveredNet != null))
        {
            DrawPhysicsTooltip(context, bounds);
        }
    }

    /// <summary>
    /// Finds the visible canvas rectangle from the two screen corners, widens it outward to grid
    /// multiples and draws one dot per grid point. With Scale 1, offsets (200,150) and an 800x600
    /// control, x runs from -200 to 600: 41 columns. The step is truncated to whole units by the
    /// int casts.
    /// </summary>
    private void DrawGrid(DrawingContext context, Rect screenBounds)
    {
        double gridSize = Schematic?.Settings.GridSize ?? 20;
        var topLeft = ScreenToCanvas(new Point(0, 0));
        var bottomRight = ScreenToCanvas(new Point(screenBounds.Width, screenBounds.Height));

        int startX = ((int)Math.Floor(topLeft.X / gridSize)) * (int)gridSize;
        int endX = ((int)Math.Ceiling(bottomRight.X / gridSize)) * (int)gridSize;
        int startY = ((int)Math.Floor(topLeft.Y / gridSize)) * (int)gridSize;
        int endY = ((int)Math.Ceiling(bottomRight.Y / gridSize)) * (int)gridSize;

        // Dot size is in canvas units and is never below 1. At Scale 0.5 it is 2.4 units, which is
        // 1.2 px on screen; at Scale 2 it is 1 unit, which is 2 px.
        double dotScreenSize = Math.Max(1.0, 1.2 / Scale);

        for (int x = startX; x <= endX; x += (int)gridSize)
        {
            for (int y = startY; y <= endY; y += (int)gridSize)
            {
                context.DrawRectangle(GridDotBrush, null, new Rect(x - dotScreenSize / 2, y - dotScreenSize / 2, dotScreenSize, dotScreenSize));
            }
        }
    }

    /// <summary>
    /// Picks one pen per net, in priority order: solved voltage, then the power flag, then the
    /// net's own Color, then the default blue. Voltage bands: |v| &lt;= 0.05 is gray, positive is
    /// bright green at 3 V or more, mid green from 1 V, dark green below that (2.5 V gives the mid
    /// shade), and negative is red.
    /// </summary>
    private void DrawNets(DrawingContext context)
    {
        if (Schematic == null) return;

        var sol = SimulationEngine?.LastSolution;

        foreach (var net in Schematic.Nets)
        {
            IPen pen = ActiveWirePen;

            // Dynamic net color (VCC=Green, GND=Gray, Negative=Red)
            if (sol != null && sol.NetVoltages.TryGetValue(net.Id, out double voltage))
            {
                if (Math.Abs(voltage) <= 0.05)
                {
                    pen = new Pen(GndWireBrush, 2.0); // Ground
                }
                else if (voltage > 0.05)
                {
                    var vccBrush = voltage >= 3.0 ? HighVccBrush : (voltage >= 1.0 ? MedVccBrush : LowVccBrush);
                    pen = new Pen(vccBrush, 2.2);
                }
                else
                {
                    pen = new Pen(NegVoltBrush, 2.2); // Negative voltage
                }
            }
            else if (net.IsPower)
            {
                // Without a solution, a power net counts as ground when its name contains "GND" or
                // its nominal voltage is zero.
                pen = new Pen((net.Name.Contains("GND") || net.NominalVoltage == 0) ? GndWireBrush : HighVccBrush, 2.0);
            }
            else if (!string.IsNullOrEmpty(net.Color))
            {
                // Color.Parse throws on a string it cannot read; the catch leaves the default pen
                // in place.
                try { pen = new Pen(new SolidColorBrush(Color.Parse(net.Color)), 2.0); }
                catch { /* keep default */ }
            }

            // For the selected net, the glow is drawn before the wire so it sits underneath, and
            // the handles are drawn after it so they sit on top.
            foreach (var seg in net.Segments)
            {
                // Selection highlight glow
                if (SelectedNet == net)
                {
                    var glowPen = new Pen(new SolidColorBrush(Color.FromArgb(120, 56, 189, 248)), 6.0);
                    context.DrawLine(glowPen, new Point(seg.X1, seg.Y1), new Point(seg.X2, seg.Y2));
                }

                context.DrawLine(
                    pen,
                    new Point(seg.X1, seg.Y1),
                    new Point(seg.X2, seg.Y2));

                if (SelectedNet == net)
                {
                    // Endpoint handles
                    context.DrawEllipse(Brushes.White, new Pen(WireDefaultBrush, 1.5), new Point(seg.X1, seg.Y1), 3.0, 3.0);
                    context.DrawEllipse(Brushes.White, new Pen(WireDefaultBrush, 1.5), new Point(seg.X2, seg.Y2), 3.0, 3.0);
                    
                    // Waypoint midpoint handle
                    double mx = (seg.X1 + seg.X2) / 2.0;
                    double my = (seg.Y1 + seg.Y2) / 2.0;
                    context.DrawRectangle(Brushes.White, new Pen(WireDefaultBrush, 1.2), new Rect(mx - 3, my - 3, 6, 6));
                }
            }

            // Draw junction dots
            foreach (var junction in net.Junctions)
            {
                // Junction dots reuse the wire pen's brush, so they change color with the net
                // voltage.
                context.DrawEllipse(pen.Brush!, null, new Point(junction.X, junction.Y), 3.5, 3.5);
            }

            // Wire name label
            if (!string.IsNullOrEmpty(net.Name) && !net.Name.StartsWith("NET_") && net.Segments.Count > 0)
            {
                var seg = net.Segments[0];
                double labelX = (seg.X1 + seg.X2) / 2.0;
                double labelY = (seg.Y1 + seg.Y2) / 2.0 - 12;

                var formattedName = new FormattedText(
                    net.Name,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    SansTypeface,
                    9.0,
                    pen.Brush ?? WireDefaultBrush);

                var pillRect = new Rect(labelX - formattedName.Width / 2 - 4, labelY - 2, formattedName.Width + 8, formattedName.Height + 4);
                context.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(210, 24, 24, 27)),
                    new Pen(pen.Brush ?? WireDefaultBrush, 1.0),
                    pillRect, 3.0);
                context.DrawText(formattedName, new Point(labelX - formattedName.Width / 2, labelY));
            }
        }
    }

    /// <summary>
    /// Particle positions come from the engine in canvas units and are drawn inside the transform,
    /// so they pan and zoom with the wires.
    /// </summary>
    private void DrawCurrentParticles(DrawingContext context)
    {
        if (SimulationEngine == null) return;

        foreach (var kvp in SimulationEngine.SegmentStates)
        {
            var state = kvp.Value;
            if (state.ParticlePoints.Count == 0) continue;

            foreach (var pt in state.ParticlePoints)
            {
                var particlePt = new Point(pt.X, pt.Y);
                context.DrawEllipse(ParticleGlowBrush, null, particlePt, 3.5, 3.5); // Glow halo
                context.DrawEllipse(ParticleCoreBrush, null, particlePt, 1.8, 1.8); // White core
            }
        }
    }

    /// <summary>
    /// Blends junction temperature into a glow between a cool point 15 °C above ambient and the
    /// part's limit, or 150 °C when no positive limit is known. With ambient 25, limit 150 and a
    /// junction at 95: intensity = 55/110 = 0.5, giving color (242, 113, 39) at alpha 115. Below an
    /// intensity of 0.02 nothing is drawn.
    /// </summary>
    private void DrawThermalGlow(DrawingContext context, ComponentInstance comp, ComponentDefinition? def)
    {
        var engine = SimulationEngine;
        if (engine == null || !engine.JunctionTemperatures.TryGetValue(comp.Id, out var junctionC))
            return;
        double limitC = engine.JunctionLimits.TryGetValue(comp.Id, out var tjMax) && tjMax > 0 ? tjMax : 150.0;
        double coolC = engine.AmbientTemperatureC + 15.0; // a touch above ambient
        // Math.Max keeps the divisor at least 1 even when the limit is at or below the cool point.
        double intensity = Math.Clamp((junctionC - coolC) / Math.Max(limitC - coolC, 1.0), 0.0, 1.0);
        if (intensity <= 0.02) return;

        // Cool near-invisible blush at low load → warm amber → hot red near Tj,max.
        byte r = (byte)(245 - 6.0 * intensity);
        byte g = (byte)(158 - 90.0 * intensity);
        byte b = (byte)(11 + 57.0 * intensity);
        byte alpha = (byte)(40 + 150 * intensity);

        // The ellipse reaches 14 units past the symbol's half size, with 40x30 assumed when the
        // definition is unknown. The gradient stays solid to 45% of the radius, then fades to
        // transparent at the edge.
        double halfW = (def?.Width ?? 40) / 2.0 + 14.0;
        double halfH = (def?.Height ?? 30) / 2.0 + 14.0;
        var glow = new RadialGradientBrush
        {
            Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative)
        };
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, r, g, b), 0.0));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, r, g, b), 0.45));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, r, g, b), 1.0));
        context.DrawEllipse(glow, null, new Point(comp.Position.X, comp.Position.Y), halfW, halfH);
    }

    /// <summary>
    /// Looks up the first power report for this component. Overstressed gets a solid, thicker red
    /// outline with fill alpha 40; any other level gets a dashed amber outline with fill alpha 22.
    /// The rounded box extends 8 units past the symbol.
    /// </summary>
    private void DrawPowerRatingHalo(DrawingContext context, ComponentInstance comp, ComponentDefinition? def)
    {
        var problems = SimulationEngine?.LatestPowerProblems;
        if (problems == null || problems.Count == 0) return;
        var report = problems.FirstOrDefault(p => p.ComponentId == comp.Id);
        if (report == null) return;

        bool over = report.Level == RatingLevel.Overstressed;
        var color = over ? Color.Parse("#e5534b") : Color.Parse("#d9a23a");
        var pen = new Pen(new SolidColorBrush(color), over ? 1.8 : 1.2)
        {
            DashStyle = over ? null : DashStyle.Dash
        };
        double halfW = (def?.Width ?? 40) / 2.0 + 8.0;
        double halfH = (def?.Height ?? 30) / 2.0 + 8.0;
        var marquee = new Rect(comp.Position.X - halfW, comp.Position.Y - halfH, halfW * 2, halfH * 2);
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(over ? (byte)40 : (byte)22, color.R, color.G, color.B)), pen, marquee, 6.0);
    }

    /// <summary>
    /// Components are drawn in list order, so later ones paint over earlier ones; HitTestComponent
    /// scans in reverse to match. The glow and the halo are drawn after the symbol and therefore
    /// over it.
    /// </summary>
    private void DrawComponents(DrawingContext context)
    {
        if (Schematic == null) return;

        foreach (var comp in Schematic.Components)
        {
            var def = StandardLibraryCatalog.FindById(comp.DefinitionId);
            bool isSelected = SelectedComponent?.Id == comp.Id;

            SymbolRenderer.RenderComponent(context, comp, def, isSelected);
            DrawThermalGlow(context, comp, def);
            DrawPowerRatingHalo(context, comp, def);

            // Draw selection bounds for labels if selected
            if (isSelected)
            {
                // Dashed boxes around the reference and value labels of the selected part show
                // where HitTestComponentLabel will start a label drag.
                var locP = new Point(comp.Position.X, comp.Position.Y);
                var refBounds = SymbolRenderer.GetLabelBounds(comp, def, locP);
                var valBounds = SymbolRenderer.GetValueBounds(comp, def, locP);
                
                var boundsPen = new Pen(new SolidColorBrush(Color.FromArgb(120, 56, 189, 248)), 1.0, DashStyle.Dash);
                context.DrawRectangle(null, boundsPen, refBounds, 2.0);
                context.DrawRectangle(null, boundsPen, valBounds, 2.0);
            }
        }
    }

    /// <summary>
    /// Builds a temporary instance at the ghost point with the definition's prefix plus "?" as its
    /// name. It is only rendered, drawn as selected at 65% opacity, and never added to the
    /// schematic.
    /// </summary>
    private void DrawGhostComponent(DrawingContext context, ComponentDefinition def, Point ghostPos)
    {
        var ghostComp = def.CreateInstance(def.Prefix + "?", new Bastion.Core.Models.Point2D(ghostPos.X, ghostPos.Y), 0);
        using (context.PushOpacity(0.65))
        {
            SymbolRenderer.RenderComponent(context, ghostComp, def, isSelected: true);
        }
    }

    /// <summary>
    /// The preview runs horizontally from the source pin to the cursor's x, then vertically to the
    /// cursor. ConnectPins routes through the same corner, so a wire dropped on a pin matches what
    /// was shown.
    /// </summary>
    private void DrawWiringPreview(DrawingContext context)
    {
        if (!_isWiring || _wireSourceComp == null || _wireSourcePin == null) return;

        var sourcePos = _wireSourceComp.GetAbsolutePinPosition(_wireSourcePin);
        var p1 = new Point(sourcePos.X, sourcePos.Y);
        var p2 = _wireCurrentCanvas;

        // Elbow routing
        var elbow = new Point(p2.X, p1.Y);
        context.DrawLine(WiringTempPen, p1, elbow);
        context.DrawLine(WiringTempPen, elbow, p2);
    }

    /// <summary>
    /// A 6-unit ring marks the pin that a press would start a wire from, or that a release would
    /// connect to.
    /// </summary>
    private void DrawHoveredPin(DrawingContext context)
    {
        if (_hoveredPin == null || _hoveredPinComp == null) return;

        var absPos = _hoveredPinComp.GetAbsolutePinPosition(_hoveredPin);
        context.DrawEllipse(null, new Pen(HoverPinBrush, 2.0), new Point(absPos.X, absPos.Y), 6.0, 6.0);
    }

    /// <summary>
    /// Shows 0 V when there is no solution or the target net has no voltage. The label goes at the
    /// probe's own position if set, else 15 units above the midpoint of the target net's first
    /// segment, else at (200,200). The colors are blue unless the probe names its own.
    /// </summary>
    private void DrawProbes(DrawingContext context)
    {
        if (Schematic == null) return;

        var sol = SimulationEngine?.LastSolution;
        foreach (var probe in Schematic.Probes)
        {
            double voltage = 0.0;
            if (sol != null && sol.NetVoltages.TryGetValue(probe.TargetNetId, out double v))
            {
                voltage = v;
            }

            var netRef = Schematic.Nets.FirstOrDefault(n => n.Id == probe.TargetNetId);
            var seg = netRef?.Segments.FirstOrDefault();
            Point pos = probe.Position != null 
                ? new Point(probe.Position.X, probe.Position.Y) 
                : (seg != null ? new Point((seg.X1 + seg.X2) / 2, (seg.Y1 + seg.Y2) / 2 - 15) : new Point(200, 200));

            var probeBrush = new SolidColorBrush(Color.Parse(probe.Color ?? "#4da3e0"));
            var textFormatted = new FormattedText(
                $"{probe.Label}: {voltage:F2} V",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                SansTypeface,
                10.0,
                Brushes.White);

            var bounds = new Rect(pos.X - textFormatted.Width / 2 - 6, pos.Y - textFormatted.Height / 2 - 4, textFormatted.Width + 12, textFormatted.Height + 8);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(230, 24, 24, 27)), new Pen(probeBrush, 1.2), bounds, 4.0);
            context.DrawText(textFormatted, new Point(pos.X - textFormatted.Width / 2, pos.Y - textFormatted.Height / 2));
        }
    }

    /// <summary>
    /// Drawn in screen pixels at the bottom-left, at most 340 wide and always 140 high. The
    /// graticule has 4 rows and 5 columns; the captions are fixed text. Each waveform spreads its
    /// samples evenly across the width, whatever their timing.
    /// </summary>
    private void DrawOscilloscopeOverlay(DrawingContext context, Rect screenBounds)
    {
        double w = Math.Min(340, screenBounds.Width - 40);
        double h = 140;
        double x = 16;
        double y = screenBounds.Height - h - 16;

        var rect = new Rect(x, y, w, h);
        context.DrawRectangle(ScopeBg, ScopeBorder, rect, 6);

        var titleTxt = new FormattedText("OSCILLOSCOPE (4-CH REALTIME)", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, 9, new SolidColorBrush(Color.Parse("#4da3e0")));
        context.DrawText(titleTxt, new Point(x + 10, y + 6));

        var subTxt = new FormattedText("TB: 10µs/div | Ch1: 1V/div", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, 9, new SolidColorBrush(Color.Parse("#94a3b8")));
        context.DrawText(subTxt, new Point(x + w - subTxt.Width - 10, y + 6));

        // Graticule inner rectangle
        var innerRect = new Rect(x + 10, y + 22, w - 20, h - 32);
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(180, 2, 6, 23)), new Pen(new SolidColorBrush(Color.Parse("#1e293b")), 1), innerRect, 3);

        // Grid axes
        for (int i = 1; i <= 3; i++)
        {
            double gy = innerRect.Y + (innerRect.Height / 4) * i;
            context.DrawLine(ScopeGridPen, new Point(innerRect.X, gy), new Point(innerRect.X + innerRect.Width, gy));
        }
        for (int i = 1; i <= 4; i++)
        {
            double gx = innerRect.X + (innerRect.Width / 5) * i;
            context.DrawLine(ScopeGridPen, new Point(gx, innerRect.Y), new Point(gx, innerRect.Y + innerRect.Height));
        }

        // Draw waveforms
        double zeroY = innerRect.Y + innerRect.Height * 0.8; // 0V baseline
        string[] colors = ["#4da3e0", "#f59e0b", "#22c55e", "#ec4899"];
        int colorIdx = 0;

        // Only waveforms with at least two samples are drawn, and they take the four colors in
        // turn, so a fifth drawn waveform reuses the first color.
        foreach (var kvp in SimulationEngine!.ProbeWaveforms)
        {
            var points = kvp.Value;
            if (points.Count < 2) continue;

            var chPen = new Pen(new SolidColorBrush(Color.Parse(colors[colorIdx % colors.Length])), 1.6);
            colorIdx++;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                bool first = true;
                double pointSpacing = innerRect.Width / Math.Max(points.Count - 1, 1);

                for (int i = 0; i < points.Count; i++)
                {
                    double px = innerRect.X + i * pointSpacing;
                    double py = zeroY - (points[i].Voltage * 16.0); // Scale 1V = 16px
                    py = Math.Clamp(py, innerRect.Y + 2, innerRect.Y + innerRect.Height - 2);

                    if (first)
                    {
                        ctx.BeginFigure(new Point(px, py), false);
                        first = false;
                    }
                    else
                    {
                        ctx.LineTo(new Point(px, py));
                    }
                }
                ctx.EndFigure(false);
            }

            context.DrawGeometry(null, chPen, geometry);
        }
    }

    /// <summary>
    /// Zooms around the pointer: after the scale changes, the offsets shift by the canvas drift
    /// times the new scale, so the same canvas point stays under the cursor. With Scale 1, OffsetX
    /// 0 and the mouse at x 100, zooming in gives Scale 1.15 and OffsetX -15, and 100*1.15 - 15 is
    /// 100 again.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var mousePos = e.GetPosition(this);
        var canvasPosBefore = ScreenToCanvas(mousePos);

        // Each notch multiplies the scale by 1.15 or 0.87, so zooming in then out does not return
        // exactly to the old scale. At a limit the clamp leaves the scale unchanged and the
        // offsets do not move.
        double zoomFactor = e.Delta.Y > 0 ? 1.15 : 0.87;
        Scale = Math.Clamp(Scale * zoomFactor, 0.2, 5.0);

        var canvasPosAfter = ScreenToCanvas(mousePos);
        OffsetX += (canvasPosAfter.X - canvasPosBefore.X) * Scale;
        OffsetY += (canvasPosAfter.Y - canvasPosBefore.Y) * Scale;

        InvalidateVisual();
    }

    /// <summary>
    /// Tries each interaction in priority order and returns after the first one that takes the
    /// press, so a press starts at most one mode. A left press that hits nothing clears both
    /// selections but is left unhandled.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var mousePos = e.GetPosition(this);
        var canvasPos = ScreenToCanvas(mousePos);
        var pointProperties = e.GetCurrentPoint(this).Properties;

        // 1. Click-to-place component
        if (_placementDef != null)
        {
            if (pointProperties.IsLeftButtonPressed)
            {
                double snappedX = Snap(canvasPos.X);
                double snappedY = Snap(canvasPos.Y);
                ComponentPlaced?.Invoke(_placementDef, snappedX, snappedY);
                
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) // Hold Ctrl to place multiples
                {
                    CancelPlacementMode();
                }
                e.Handled = true;
                return;
            }
            else if (pointProperties.IsRightButtonPressed)
            {
                CancelPlacementMode();
                e.Handled = true;
                return;
            }
        }

        // 2. Panning
        if (pointProperties.IsMiddleButtonPressed || (pointProperties.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            _isPanning = true;
            _panStart = mousePos;
            _initialOffsetX = OffsetX;
            _initialOffsetY = OffsetY;
            e.Handled = true;
            return;
        }

        // Left mouse button logic
        if (pointProperties.IsLeftButtonPressed)
        {
            // 2. Check Pin hit for wiring
            var (pinComp, pinHit) = HitTestPin(canvasPos);
            if (pinHit != null && pinComp != null)
            {
                _isWiring = true;
                _wireSourceComp = pinComp;
                _wireSourcePin = pinHit;
                _wireCurrentCanvas = canvasPos;
                e.Handled = true;
                InvalidateVisual();
                return;
            }

            // 3. label drag & waypoint hit test
            if (SelectedNet != null)
            {
                var (wpNet, segs, wpPt) = HitTestWaypoint(canvasPos);
                if (wpNet != null && wpPt != null)
                {
                    _isDraggingWaypoint = true;
                    _draggedWaypointNet = wpNet;
                    _draggedWaypointSegs = segs;
                    _draggedWaypointStart = wpPt.Value;
                    _dragStartCanvas = canvasPos;
                    e.Handled = true;
                    InvalidateVisual();
                    return;
                }
            }

            // Labels are tested before bodies, so a label inside a part's box is dragged rather
            // than moving the part. The stored starting offset is whichever offset the drag will
            // write.
            var (labelComp, isValLabel) = HitTestComponentLabel(canvasPos);
            if (labelComp != null)
            {
                SelectedComponent = labelComp;
                SelectedNet = null;
                ComponentSelected?.Invoke(labelComp);
                NetSelected?.Invoke(null);

                _isDraggingLabel = true;
                _draggedLabelComp = labelComp;
                _isDraggingValueLabel = isValLabel;
                _labelInitialOffset = isValLabel ? labelComp.ValueOffset : labelComp.LabelOffset;
                _dragStartCanvas = canvasPos;
                e.Handled = true;
                InvalidateVisual();
                return;
            }

            // 4. Check Component body
            var compHit = HitTestComponent(canvasPos);
            if (compHit != null)
            {
                // A double click on a part whose definition id contains "switch" toggles it,
                // selects it and starts no drag. NetSelected is not raised on this path.
                if (e.ClickCount >= 2 && compHit.DefinitionId.Contains("switch", StringComparison.OrdinalIgnoreCase))
                {
                    // The new state is the inverse of what the solver reads, written to the "state"
                    // that Properties and MCP also set, so the last change from any of them holds.
                    compHit.Parameters["state"] = MnaSolver.IsSwitchOpen(compHit) ? "Closed" : "Open";
                    SelectedComponent = compHit;
                    ComponentSelected?.Invoke(compHit);
                    _isDraggingComponent = false;
                    e.Handled = true;
                    InvalidateVisual();
                    return;
                }

                // Any other body hit selects the part, clears the net selection and starts a drag
                // from its current position.
                SelectedComponent = compHit;
                SelectedNet = null;
                ComponentSelected?.Invoke(compHit);
                NetSelected?.Invoke(null);

                _isDraggingComponent = true;
                _dragStartCanvas = canvasPos;
                _componentInitialPos = compHit.Position;
                e.Handled = true;
                InvalidateVisual();
                return;
            }

            // 5. Check Wire body hit
            var (netHit, segHit, projPt) = HitTestWire(canvasPos);
            if (netHit != null)
            {
                // If already selected and clicking directly on the wire (not an endpoint), insert waypoint
                if (SelectedNet == netHit && segHit != null && projPt != null)
                {
                    InsertWaypointIntoSegment(netHit, segHit, projPt.Value);
                }

                SelectedNet = netHit;
                SelectedComponent = null;
                ComponentSelected?.Invoke(null);
                NetSelected?.Invoke(netHit);
                e.Handled = true;
                InvalidateVisual();
                return;
            }

            // Clicked empty space
            SelectedComponent = null;
            SelectedNet = null;
            ComponentSelected?.Invoke(null);
            NetSelected?.Invoke(null);
            InvalidateVisual();
        }
        else if (pointProperties.IsRightButtonPressed)
        {
            // Abort wire
            if (_isWiring)
            {
                _isWiring = false;
                _wireSourceComp = null;
                _wireSourcePin = null;
                InvalidateVisual();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Every move reports the cursor and moves the ghost. Panning and the three drags each return
    /// early after updating, so hover state is not refreshed during them. Wiring does not return,
    /// so pins under the cursor still get the ring while a wire is being dragged.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var mousePos = e.GetPosition(this);
        var canvasPos = ScreenToCanvas(mousePos);

        // Update status bar coordinates
        CursorPositionChanged?.Invoke(Math.Round(canvasPos.X), Math.Round(canvasPos.Y));

        // Real-time Component Ghost cursor tracking
        if (_placementDef != null)
        {
            SetGhostComponent(_placementDef, canvasPos);
        }

        if (_isPanning)
        {
            var delta = mousePos - _panStart;
            OffsetX = _initialOffsetX + delta.X;
            OffsetY = _initialOffsetY + delta.Y;
            InvalidateVisual();
            return;
        }

        // Each step moves every listed segment end that lies within 1.5 units of the endpoint's
        // last spot, then records the new spot so the next step matches there. The engine is not
        // reloaded until release.
        if (_isDraggingWaypoint && _draggedWaypointNet != null)
        {
            double snappedX = Snap(canvasPos.X);
            double snappedY = Snap(canvasPos.Y);

            if (snappedX != _draggedWaypointStart.X || snappedY != _draggedWaypointStart.Y)
            {
                foreach (var s in _draggedWaypointSegs)
                {
                    if (Math.Abs(s.X1 - _draggedWaypointStart.X) < 1.5 && Math.Abs(s.Y1 - _draggedWaypointStart.Y) < 1.5)
                    {
                        s.X1 = snappedX; s.Y1 = snappedY;
                    }
                    if (Math.Abs(s.X2 - _draggedWaypointStart.X) < 1.5 && Math.Abs(s.Y2 - _draggedWaypointStart.Y) < 1.5)
                    {
                        s.X2 = snappedX; s.Y2 = snappedY;
                    }
                }
                _draggedWaypointStart = new Point(snappedX, snappedY);
                InvalidateVisual();
            }
            return;
        }

        // The delta is rounded to 2-unit steps with banker's rounding: a 5-unit drag gives 2.5,
        // which rounds to 2, a 4-unit shift; a 7-unit drag gives 3.5, which rounds to 4, an 8-unit
        // shift.
        if (_isDraggingLabel && _draggedLabelComp != null)
        {
            var delta = canvasPos - _dragStartCanvas;
            double snappedDeltaX = Math.Round(delta.X / 2.0) * 2.0;
            double snappedDeltaY = Math.Round(delta.Y / 2.0) * 2.0;

            if (_isDraggingValueLabel)
            {
                _draggedLabelComp.ValueOffset = new Point2D(
                    _labelInitialOffset.X + snappedDeltaX,
                    _labelInitialOffset.Y + snappedDeltaY);
            }
            else
            {
                _draggedLabelComp.LabelOffset = new Point2D(
                    _labelInitialOffset.X + snappedDeltaX,
                    _labelInitialOffset.Y + snappedDeltaY);
            }
            InvalidateVisual();
            return;
        }

        // The target is the snapped start position plus the drag delta, applied only when it
        // changes the position. Pin positions are taken before and after the move so wire ends can
        // follow; ToDictionary throws if a component has two pins with the same PinId.
        if (_isDraggingComponent && SelectedComponent != null)
        {
            var delta = canvasPos - _dragStartCanvas;
            double snappedX = Snap(_componentInitialPos.X + delta.X);
            double snappedY = Snap(_componentInitialPos.Y + delta.Y);

            if (snappedX != SelectedComponent.Position.X || snappedY != SelectedComponent.Position.Y)
            {
                var oldPinsPos = SelectedComponent.Pins.ToDictionary(p => p.PinId, p => SelectedComponent.GetAbsolutePinPosition(p));
                SelectedComponent.Position = new Point2D(snappedX, snappedY);
                var newPinsPos = SelectedComponent.Pins.ToDictionary(p => p.PinId, p => SelectedComponent.GetAbsolutePinPosition(p));

                RubberBandConnectedWires(SelectedComponent, oldPinsPos, newPinsPos);
                InvalidateVisual();
            }
            return;
        }

        // The preview end is snapped, so the drawn elbow always lands on grid points.
        if (_isWiring)
        {
            _wireCurrentCanvas = new Point(Snap(canvasPos.X), Snap(canvasPos.Y));
            InvalidateVisual();
        }

        // Hover highlight
        var (comp, pinHit) = HitTestPin(canvasPos);
        if (comp != _hoveredPinComp || pinHit != _hoveredPin)
        {
            _hoveredPinComp = comp;
            _hoveredPin = pinHit;
            InvalidateVisual();
        }

        // Physics hover lookup (only when NOT busy with drags/pan/wire)
        if (!_isPanning && !_isDraggingComponent && !_isWiring && !_isDraggingLabel && !_isDraggingWaypoint && _placementDef == null)
        {
            var compHit = HitTestComponent(canvasPos);
            var netHit = compHit == null ? HitTestWire(canvasPos, maxDist: 6.0).net : null;

            if (compHit != _hoveredComponent || netHit != _hoveredNet)
            {
                _hoveredComponent = compHit;
                _hoveredNet = netHit;
                _hoveredScreenPos = mousePos;
                InvalidateVisual();
            }
            else if (compHit != null || netHit != null)
            {
                _hoveredScreenPos = mousePos;
            }
        }
        else if (_hoveredComponent != null || _hoveredNet != null)
        {
            _hoveredComponent = null;
            _hoveredNet = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Leaving the control drops the tooltip target so no tooltip remains once the pointer is gone.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hoveredComponent != null || _hoveredNet != null)
        {
            _hoveredComponent = null;
            _hoveredNet = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Each mode is ended separately and panning always ends. A label drag ends without a reload.
    /// Waypoint and component drags reload the engine even when nothing moved, so the solver sees
    /// the new wire geometry.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _isPanning = false;

        if (_isDraggingLabel)
        {
            _isDraggingLabel = false;
            _draggedLabelComp = null;
            InvalidateVisual();
        }

        if (_isDraggingWaypoint)
        {
            _isDraggingWaypoint = false;
            _draggedWaypointNet = null;
            _draggedWaypointSegs.Clear();
            if (Schematic != null)
            {
                SimulationEngine?.LoadSchematic(Schematic);
            }
            InvalidateVisual();
        }

        if (_isDraggingComponent)
        {
            _isDraggingComponent = false;
            if (Schematic != null)
            {
                SimulationEngine?.LoadSchematic(Schematic);
            }
        }

        // The release point is used unsnapped. A different pin within 10 units gets a direct
        // two-pin wire; releasing on the starting pin does nothing. Otherwise a wire within 12
        // units gets a tap. Otherwise the wire is dropped. The wiring state is cleared in every
        // case.
        if (_isWiring)
        {
            var canvasPos = ScreenToCanvas(e.GetPosition(this));
            var (comp, pinHit) = HitTestPin(canvasPos);
            if (pinHit != null && comp != null && _wireSourceComp != null && _wireSourcePin != null)
            {
                // Must connect to a different pin
                if (comp.Id != _wireSourceComp.Id || pinHit.PinId != _wireSourcePin.PinId)
                {
                    ConnectPins(_wireSourceComp, _wireSourcePin, comp, pinHit);
                }
            }
            else if (_wireSourceComp != null && _wireSourcePin != null)
            {
                var (netHitAtEnd, segHitAtEnd, projPtAtEnd) = HitTestWire(canvasPos, maxDist: 12.0);
                if (netHitAtEnd != null && segHitAtEnd != null && projPtAtEnd != null)
                {
                    ConnectPinToWire(_wireSourceComp, _wireSourcePin, netHitAtEnd, segHitAtEnd, projPtAtEnd.Value);
                }
            }

            _isWiring = false;
            _wireSourceComp = null;
            _wireSourcePin = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// For each pin with both an old and a new position, visits the nets tied to it by the pin's
    /// ConnectedNetId or by a node naming this component and pin. Any segment end within 3 units of
    /// the old pin position jumps to the new one. Only the touching end moves; the far end of that
    /// segment stays put.
    /// </summary>
    private void RubberBandConnectedWires(ComponentInstance comp, Dictionary<string, Point2D> oldPins, Dictionary<string, Point2D> newPins)
    {
        if (Schematic == null) return;

        foreach (var pin in comp.Pins)
        {
            if (!oldPins.TryGetValue(pin.PinId, out var oldPos)) continue;
            if (!newPins.TryGetValue(pin.PinId, out var newPos)) continue;

            // Find what net this pin is connected to
            var netId = pin.ConnectedNetId;
            foreach (var net in Schematic.Nets.Where(n => n.Id == netId || n.Nodes.Any(node => node.ComponentId == comp.Id && node.PinId == pin.PinId)))
            {
                // Loop wire segments to update connected coordinates
                foreach (var seg in net.Segments)
                {
                    if (Math.Abs(seg.X1 - oldPos.X) <= 3.0 && Math.Abs(seg.Y1 - oldPos.Y) <= 3.0)
                    {
                        seg.X1 = newPos.X;
                        seg.Y1 = newPos.Y;
                    }
                    if (Math.Abs(seg.X2 - oldPos.X) <= 3.0 && Math.Abs(seg.Y2 - oldPos.Y) <= 3.0)
                    {
                        seg.X2 = newPos.X;
                        seg.Y2 = newPos.Y;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scans the selected net's segment ends in list order and takes the first within maxDist
    /// (Euclidean). It then gathers every segment of that net with an end within 1.5 units of it,
    /// so dragging a shared corner moves all wires meeting there together.
    /// </summary>
    private (Net? net, List<WireSegment> segs, Point? clickedPt) HitTestWaypoint(Point canvasPt, double maxDist = 8.0)
    {
        if (Schematic == null || SelectedNet == null) return (null, new List<WireSegment>(), null);

        var endpoints = new List<Point>();
        foreach (var s in SelectedNet.Segments)
        {
            endpoints.Add(new Point(s.X1, s.Y1));
            endpoints.Add(new Point(s.X2, s.Y2));
        }

        foreach (var ep in endpoints)
        {
            double dx = canvasPt.X - ep.X;
            double dy = canvasPt.Y - ep.Y;
            if (Math.Sqrt(dx * dx + dy * dy) <= maxDist)
            {
                var connectedSegs = SelectedNet.Segments.Where(s => 
                    (Math.Abs(s.X1 - ep.X) < 1.5 && Math.Abs(s.Y1 - ep.Y) < 1.5) || 
                    (Math.Abs(s.X2 - ep.X) < 1.5 && Math.Abs(s.Y2 - ep.Y) < 1.5)).ToList();
                return (SelectedNet, connectedSegs, ep);
            }
        }

        return (null, new List<WireSegment>(), null);
    }

    /// <summary>
    /// The point is snapped first; if it falls within 5 units of either end, nothing is done, which
    /// on the 20-unit grid means it landed on that end. Otherwise the segment is cut in place and
    /// the second half is appended to the end of the net's list.
    /// </summary>
    private void InsertWaypointIntoSegment(Net net, WireSegment seg, Point projPt)
    {
        double snappedX = Snap(projPt.X);
        double snappedY = Snap(projPt.Y);

        // Verify we aren't clicking exactly on an existing endpoint
        if ((Math.Abs(snappedX - seg.X1) < 5.0 && Math.Abs(snappedY - seg.Y1) < 5.0) ||
            (Math.Abs(snappedX - seg.X2) < 5.0 && Math.Abs(snappedY - seg.Y2) < 5.0))
        {
            return;
        }

        // Split segment into two : (X1, Y1) -> (snappedX, snappedY) -> (X2, Y2)
        double origX2 = seg.X2;
        double origY2 = seg.Y2;

        seg.X2 = snappedX;
        seg.Y2 = snappedY;

        var newSeg = new WireSegment { X1 = snappedX, Y1 = snappedY, X2 = origX2, Y2 = origY2 };
        net.Segments.Add(newSeg);

        Bastion.App.Services.AppLogService.Instance.Info("Routing", $"Inserted wire waypoint at ({snappedX}, {snappedY}) on net {net.Name}");
        if (Schematic != null)
        {
            SimulationEngine?.LoadSchematic(Schematic);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Returns the first segment within maxDist in net order, then segment order, not the nearest
    /// one, together with the closest point on it.
    /// </summary>
    private (Net? net, WireSegment? seg, Point? projPt) HitTestWire(Point canvasPt, double maxDist = 8.0)
    {
        if (Schematic == null) return (null, null, null);

        foreach (var net in Schematic.Nets)
        {
            foreach (var seg in net.Segments)
            {
                var p1 = new Point(seg.X1, seg.Y1);
                var p2 = new Point(seg.X2, seg.Y2);
                double d = DistanceToSegment(canvasPt, p1, p2, out Point proj);
                if (d <= maxDist)
                {
                    return (net, seg, proj);
                }
            }
        }
        return (null, null, null);
    }

    /// <summary>
    /// Projects p onto segment ab with the parameter t clamped to [0,1], so points past an end
    /// measure to that end. For a = (0,0), b = (100,0) and p = (30,8): t is 0.3, the projection is
    /// (30,0) and the distance 8 still passes the default 8-unit test. A segment whose squared
    /// length is under 0.0001 counts as a single point.
    /// </summary>
    private static double DistanceToSegment(Point p, Point a, Point b, out Point projection)
    {
        double abDx = b.X - a.X;
        double abDy = b.Y - a.Y;
        double len2 = abDx * abDx + abDy * abDy;

        if (len2 < 0.0001)
        {
            projection = a;
            return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        }

        double t = ((p.X - a.X) * abDx + (p.Y - a.Y) * abDy) / len2;
        t = Math.Clamp(t, 0.0, 1.0);

        projection = new Point(a.X + t * abDx, a.Y + t * abDy);
        double dx = p.X - projection.X;
        double dy = p.Y - projection.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Taps a pin into an existing wire: merges the pin's old net into the target, adds the pin as
    /// a node, marks a junction at the snapped projection, splits the hit segment there, and routes
    /// from the pin horizontally to the junction's x, then vertically to the junction. Junctions
    /// are added without checking for an existing one at that point.
    /// </summary>
    private void ConnectPinToWire(ComponentInstance sourceComp, PinInstance sourcePin, Net targetNet, WireSegment hitSeg, Point projPt)
    {
        if (Schematic == null) return;

        var absSourcePos = sourceComp.GetAbsolutePinPosition(sourcePin);
        double snapX = Snap(projPt.X);
        double snapY = Snap(projPt.Y);

        // 1. Assign source pin to targetNet, joining the net the pin is already on
        targetNet = JoinNets(targetNet, Schematic.Nets.FirstOrDefault(n => n.Id == sourcePin.ConnectedNetId));
        sourcePin.ConnectedNetId = targetNet.Id;
        if (!targetNet.Nodes.Any(n => n.ComponentId == sourceComp.Id && n.PinId == sourcePin.PinId))
        {
            targetNet.Nodes.Add(new NetNode(sourceComp.Id, sourcePin.PinId));
        }

        // 2. Register junction dot at projection
        targetNet.Junctions.Add(new Point2D(snapX, snapY));

        // 3. Split existing segment
        double origX2 = hitSeg.X2;
        double origY2 = hitSeg.Y2;

        hitSeg.X2 = snapX;
        hitSeg.Y2 = snapY;

        // Second half
        targetNet.Segments.Add(new WireSegment { X1 = snapX, Y1 = snapY, X2 = origX2, Y2 = origY2 });

        // 4. Create short wire segment from source pin to junction
        double elbowX = snapX;
        double elbowY = absSourcePos.Y;
        targetNet.Segments.Add(new WireSegment { X1 = absSourcePos.X, Y1 = absSourcePos.Y, X2 = elbowX, Y2 = elbowY });
        targetNet.Segments.Add(new WireSegment { X1 = elbowX, Y1 = elbowY, X2 = snapX, Y2 = snapY });

        SimulationEngine?.LoadSchematic(Schematic);
        Bastion.App.Services.AppLogService.Instance.Info("Wiring", $"Connected pin {sourceComp.Id}.{sourcePin.PinId} into net {targetNet.Name} at junction ({snapX}, {snapY})");
    }

    /// <summary>
    /// Reuses p1's net, else p2's, else creates a net with "NET_" plus six uppercase hex characters
    /// as its id and a "NET_" name, which DrawNets does not label. p2's net is then merged in, both
    /// pins point at the survivor, and an elbow wire is added through (pos2.X, pos1.Y).
    /// </summary>
    private void ConnectPins(ComponentInstance c1, PinInstance p1, ComponentInstance c2, PinInstance p2)
    {
        if (Schematic == null) return;

        var pos1 = c1.GetAbsolutePinPosition(p1);
        var pos2 = c2.GetAbsolutePinPosition(p2);

        // Find existing net or create a new one
        string? netId = p1.ConnectedNetId ?? p2.ConnectedNetId;
        Net? net = null;
        if (!string.IsNullOrEmpty(netId))
        {
            // A stored id that names no net in the schematic leaves net null, so a new net is
            // created below.
            net = Schematic.Nets.FirstOrDefault(n => n.Id == netId);
        }

        if (net == null)
        {
            string netName = $"NET_{c1.Id}_{p1.PinId}";
            net = new Net
            {
                Id = "NET_" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(),
                Name = netName,
                Color = "#4da3e0"
            };
            Schematic.Nets.Add(net);
        }

        // Merge the second pin's net into this one when they differ
        net = JoinNets(net, Schematic.Nets.FirstOrDefault(n => n.Id == p2.ConnectedNetId));

        // Assign pins
        p1.ConnectedNetId = net.Id;
        p2.ConnectedNetId = net.Id;

        if (!net.Nodes.Any(n => n.ComponentId == c1.Id && n.PinId == p1.PinId))
        {
            net.Nodes.Add(new NetNode(c1.Id, p1.PinId));
        }
        if (!net.Nodes.Any(n => n.ComponentId == c2.Id && n.PinId == p2.PinId))
        {
            net.Nodes.Add(new NetNode(c2.Id, p2.PinId));
        }

        // Auto-route with elbow segments
        double elbowX = pos2.X;
        double elbowY = pos1.Y;

        net.Segments.Add(new WireSegment { X1 = pos1.X, Y1 = pos1.Y, X2 = elbowX, Y2 = elbowY });
        net.Segments.Add(new WireSegment { X1 = elbowX, Y1 = elbowY, X2 = pos2.X, Y2 = pos2.Y });

        SimulationEngine?.LoadSchematic(Schematic);
    }

    /// <summary>
    /// Joins <paramref name="other"/> into <paramref name="net"/> when they differ, as a patch's
    /// CONNECT_NET does, so a pin never stands in two nets: its pins, wires and junctions move over
    /// and it is removed. A power net is the one kept. Returns the net that is left.
    /// </summary>
    private Net JoinNets(Net net, Net? other)
    {
        if (Schematic == null || other == null || other == net) return net;
        // When only the other net is a power net the two are swapped, so the power net survives;
        // if both or neither are power nets, the first argument is kept.
        if (other.IsPower && !net.IsPower) (net, other) = (other, net);
        // Nodes are de-duplicated by component and pin, while segments and junctions are appended
        // as they are.
        foreach (var node in other.Nodes)
        {
            if (!net.Nodes.Any(n => n.ComponentId == node.ComponentId && n.PinId == node.PinId))
            {
                net.Nodes.Add(node);
            }
        }
        foreach (var seg in other.Segments) net.Segments.Add(seg);
        foreach (var junction in other.Junctions) net.Junctions.Add(junction);
        // Every pin in the schematic still pointing at the removed net is re-pointed, including
        // pins the removed net did not list as nodes.
        foreach (var comp in Schematic.Components)
        {
            foreach (var pin in comp.Pins)
            {
                if (pin.ConnectedNetId == other.Id) pin.ConnectedNetId = net.Id;
            }
        }
        Schematic.Nets.Remove(other);
        return net;
    }

    /// <summary>
    /// Returns the first pin within 10 units in component list order, comparing squared distances
    /// so no square root is needed.
    /// </summary>
    private (ComponentInstance? comp, PinInstance? pin) HitTestPin(Point canvasPt)
    {
        if (Schematic == null) return (null, null);

        foreach (var comp in Schematic.Components)
        {
            foreach (var pin in comp.Pins)
            {
                var absPos = comp.GetAbsolutePinPosition(pin);
                double dx = canvasPt.X - absPos.X;
                double dy = canvasPt.Y - absPos.Y;
                if (dx * dx + dy * dy <= 10 * 10)
                {
                    return (comp, pin);
                }
            }
        }
        return (null, null);
    }

    /// <summary>
    /// The box is the definition's size plus 6 units of margin on each side, with 50x50 assumed for
    /// unknown definitions. The reverse scan returns the part drawn last, which is the one on top.
    /// </summary>
    private ComponentInstance? HitTestComponent(Point canvasPt)
    {
        if (Schematic == null) return null;

        // Search in reverse to select top components first
        for (int i = Schematic.Components.Count - 1; i >= 0; i--)
        {
            var comp = Schematic.Components[i];
            var def = StandardLibraryCatalog.FindById(comp.DefinitionId);

            double halfW = (def?.Width ?? 50.0) / 2.0 + 6.0;
            double halfH = (def?.Height ?? 50.0) / 2.0 + 6.0;

            if (canvasPt.X >= comp.Position.X - halfW && canvasPt.X <= comp.Position.X + halfW &&
                canvasPt.Y >= comp.Position.Y - halfH && canvasPt.Y <= comp.Position.Y + halfH)
            {
                return comp;
            }
        }
        return null;
    }

    /// <summary>
    /// The selected component's labels are tried first so they win where labels overlap; then all
    /// components are scanned in reverse draw order, each testing the reference label before the
    /// value label.
    /// </summary>
    private (ComponentInstance? comp, bool isValLabel) HitTestComponentLabel(Point canvasPt)
    {
        if (Schematic == null) return (null, false);

        if (SelectedComponent != null)
        {
            var selectedDef = StandardLibraryCatalog.FindById(SelectedComponent.DefinitionId);
            var locP = new Point(SelectedComponent.Position.X, SelectedComponent.Position.Y);
            var refBounds = SymbolRenderer.GetLabelBounds(SelectedComponent, selectedDef, locP);
            var valBounds = SymbolRenderer.GetValueBounds(SelectedComponent, selectedDef, locP);

            if (refBounds.Contains(canvasPt)) return (SelectedComponent, false);
            if (valBounds.Contains(canvasPt)) return (SelectedComponent, true);
        }

        for (int i = Schematic.Components.Count - 1; i >= 0; i--)
        {
            var comp = Schematic.Components[i];
            var def = StandardLibraryCatalog.FindById(comp.DefinitionId);
            var locP = new Point(comp.Position.X, comp.Position.Y);

            var refBounds = SymbolRenderer.GetLabelBounds(comp, def, locP);
            if (refBounds.Contains(canvasPt)) return (comp, false);

            var valBounds = SymbolRenderer.GetValueBounds(comp, def, locP);
            if (valBounds.Contains(canvasPt)) return (comp, true);
        }

        return (null, false);
    }
}
