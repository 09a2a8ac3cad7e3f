/*
 * Draws a board held by a PcbEditSession and turns pointer and key input into calls on that
 * session. Board coordinates map to the screen through _scale and _origin, with y flipped so board
 * y grows upward. The view is fitted once on the first Render after Attach. Pour rectangles are
 * cached per board instance. Left-press selects and starts a drag, moves show a snapped ghost, and
 * release commits through Session.Move. Right or middle drag pans, the wheel zooms about the
 * cursor, keys reach undo, redo, rotate, lock and unpin, and Edited tells listeners after handled
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Bastion.Core.Pcb;

namespace Bastion.App.Controls;

/// <summary>
/// Interactive board surface: pan/zoom, pads, both-layer routes with vias,
/// copper pour, and drag placement of parts.
/// </summary>
public class PcbCanvas : Control
{
    private static readonly IBrush BackBrush = new SolidColorBrush(Color.Parse("#09090b"));
    private static readonly IBrush BoardBrush = new SolidColorBrush(Color.Parse("#0d2b1c"));
    private static readonly IBrush TopCopper = new SolidColorBrush(Color.Parse("#ef4444"));
    private static readonly IBrush BottomCopper = new SolidColorBrush(Color.Parse("#3b82f6"));
    private static readonly IBrush TopPour = new SolidColorBrush(Color.Parse("#ef4444"), 0.20);
    private static readonly IBrush BottomPour = new SolidColorBrush(Color.Parse("#3b82f6"), 0.16);
    private static readonly IBrush PadBrush = new SolidColorBrush(Color.Parse("#d4af37"));
    private static readonly IBrush HoleBrush = new SolidColorBrush(Color.Parse("#111111"));
    private static readonly IBrush ViaBrush = new SolidColorBrush(Color.Parse("#9ca3af"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#e4e4e7"));
    private static readonly IBrush LockBrush = new SolidColorBrush(Color.Parse("#f59e0b"));
    private static readonly IBrush SelectFill = new SolidColorBrush(Color.Parse("#4da3e0"), 0.18);
    private static readonly IPen OutlinePen = new Pen(new SolidColorBrush(Color.Parse("#facc15")), 1.5);
    private static readonly IPen CourtyardPen = new Pen(new SolidColorBrush(Color.Parse("#ffffff"), 0.45), 1.0);
    private static readonly IPen SelectPen = new Pen(new SolidColorBrush(Color.Parse("#4da3e0")), 2);
    private static readonly IPen GhostPen = new Pen(new SolidColorBrush(Color.Parse("#22c55e")), 2,
        new DashStyle(new double[] { 4, 3 }, 0));
    private static readonly IPen ProblemPen = new Pen(new SolidColorBrush(Color.Parse("#ef4444")), 2);
    private static readonly Typeface UiTypeface = new("fonts:Inter#Inter");

    /// <summary>
    /// While false, the next Render calls FitView. Attach clears it so a newly attached session
    /// gets fitted.
    /// </summary>
    private bool _viewFitted;
    /// <summary>
    /// Screen pixels per board unit. Wheel zoom keeps it within 1 to 120, and FitView never sets it
    /// below 1.
    /// </summary>
    private double _scale = 8;
    /// <summary>
    /// Screen position of board point (0,0), which is the board's bottom-left corner. A screen y is
    /// _origin.Y minus y times _scale.
    /// </summary>
    private Point _origin = new(40, 400);

    /// <summary>
    /// Board instance the cached pour lists were built for. It is compared by reference, so changes
    /// made inside the same board object do not trigger a recompute.
    /// </summary>
    private PcbBoard? _pourBoard;
    private List<PourRect> _pourTop = new();
    private List<PourRect> _pourBottom = new();

    // drag state
    private string? _dragId;
    /// <summary>
    /// Pointer position at press. It is used for the 3-pixel threshold before a drag shows a
    /// target.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Snapped board position where the dragged part would land. It stays null until the pointer
    /// has really moved, and a null value on release means no move.
    /// </summary>
    private (double X, double Y)? _dragTarget;
    /// <summary>
    /// Offset from the pointer to the part's centre at grab time, so the part keeps its place under
    /// the cursor instead of jumping to it.
    /// </summary>
    private double _grabDx, _grabDy;
    private bool _panning;
    private Point _panStart;
    private Point _panOrigin;

    public PcbEditSession? Session { get; private set; }
    public event Action? Edited;

    public PcbCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    public void Attach(PcbEditSession session)
    {
        Session = session;
        _viewFitted = false;
        InvalidateVisual();
    }

    public void FitView()
    {
        // Before layout has given the control a real width this returns early and _viewFitted
        // stays false, so the next Render tries again.
        if (Session is null || Bounds.Width < 10) return;
        // The floor of 10 units avoids dividing by zero for an empty or tiny board.
        var w = Math.Max(Session.Board.Width, 10);
        var h = Math.Max(Session.Board.Height, 10);
        // Example: bounds 860×560 and board 100×50 give min(800/100, 500/50) = 8, which leaves 30
        // pixels of margin on each side.
        _scale = Math.Max(1, Math.Min((Bounds.Width - 60) / w, (Bounds.Height - 60) / h));
        // With the numbers above, X = (860−800)/2 = 30 and Y = (560+400)/2 = 480. _origin is the
        // board's bottom edge, so the board spans y 80 to 480, centred vertically.
        _origin = new Point((Bounds.Width - w * _scale) / 2,
            (Bounds.Height + h * _scale) / 2);
        _viewFitted = true;
        InvalidateVisual();
    }

    private Point ToScreen(double x, double y) => new(_origin.X + x * _scale, _origin.Y - y * _scale);
    /// <summary>
    /// Exact inverse of ToScreen, used for hit tests and zoom anchoring.
    /// </summary>
    private (double X, double Y) ToBoard(Point p) => ((p.X - _origin.X) / _scale, (_origin.Y - p.Y) / _scale);

    private void RefreshPour()
    {
        // Pour is recomputed only when Session.Board returns a different object. When GroundPour
        // is off, both layers get empty lists.
        if (Session is null || ReferenceEquals(_pourBoard, Session.Board)) return;
        _pourBoard = Session.Board;
        _pourTop = Session.Board.GroundPour ? CopperPour.Compute(Session.Board, PcbLayer.Top) : new();
        _pourBottom = Session.Board.GroundPour ? CopperPour.Compute(Session.Board, PcbLayer.Bottom) : new();
    }

    private void Text(DrawingContext ctx, string text, Point center, double size, IBrush brush)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, UiTypeface, size, brush);
        // Offsets by half the measured size so the text is centred on the given point.
        ctx.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
    }

    /// <summary>
    /// The top-left corner is (cx−w/2, cy+h/2) because board y is flipped on screen.
    /// </summary>
    private Rect RectOf(double cx, double cy, double w, double h)
        => new(ToScreen(cx - w / 2, cy + h / 2), new Size(w * _scale, h * _scale));

    /// <summary>
    /// Painter's order: board, pours, bottom then top traces, courtyards, pads, vias, labels, and
    /// the outline last so it stays visible over everything.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        ctx.FillRectangle(BackBrush, new Rect(Bounds.Size));
        if (Session is null) return;
        if (!_viewFitted) FitView();
        var board = Session.Board;
        RefreshPour();

        var boardRect = new Rect(ToScreen(0, board.Height), new Size(board.Width * _scale, board.Height * _scale));
        ctx.DrawRectangle(BoardBrush, null, boardRect);

        foreach (var r in _pourBottom)
            ctx.FillRectangle(BottomPour, new Rect(ToScreen(r.MinX, r.MaxY),
                new Size((r.MaxX - r.MinX) * _scale, (r.MaxY - r.MinY) * _scale)));
        foreach (var r in _pourTop)
            ctx.FillRectangle(TopPour, new Rect(ToScreen(r.MinX, r.MaxY),
                new Size((r.MaxX - r.MinX) * _scale, (r.MaxY - r.MinY) * _scale)));

        // routes: bottom layer first so top reads on top
        foreach (var (layer, brush) in new[] { (PcbLayer.Bottom, BottomCopper), (PcbLayer.Top, TopCopper) })
        {
            foreach (var s in board.Traces.Where(t => t.Layer == layer))
                ctx.DrawLine(new Pen(brush, Math.Max(1, s.Width * _scale),
                    lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter),
                    ToScreen(s.X1, s.Y1), ToScreen(s.X2, s.Y2));
        }

        foreach (var p in board.Parts)
        {
            bool selected = p.ComponentId == Session.Selected;
            var r = RectOf(p.X, p.Y, p.CourtyardWidth, p.CourtyardHeight);
            bool dragging = p.ComponentId == _dragId;
            ctx.DrawRectangle(selected ? SelectFill : null,
                selected ? SelectPen : CourtyardPen, r);
            // The dashed ghost appears only for the part under drag, and only once a target
            // exists.
            if (dragging && _dragTarget is { } t)
                ctx.DrawRectangle(null, GhostPen, RectOf(t.X, t.Y, p.CourtyardWidth, p.CourtyardHeight));
        }

        foreach (var pad in board.Pads())
        {
            // Circular pads use Width for both radii and get a drill hole drawn over them. Every
            // other shape is a plain rectangle.
            if (pad.Shape == PadShape.Circle)
            {
                var c = ToScreen(pad.X, pad.Y);
                ctx.DrawEllipse(PadBrush, null, c, pad.Width / 2 * _scale, pad.Width / 2 * _scale);
                ctx.DrawEllipse(HoleBrush, null, c, pad.Drill / 2 * _scale, pad.Drill / 2 * _scale);
            }
            else
            {
                ctx.FillRectangle(PadBrush, RectOf(pad.X, pad.Y, pad.Width, pad.Height));
            }
        }
        foreach (var via in board.Vias)
        {
            var c = ToScreen(via.X, via.Y);
            ctx.DrawEllipse(ViaBrush, null, c, via.Diameter / 2 * _scale, via.Diameter / 2 * _scale);
            ctx.DrawEllipse(HoleBrush, null, c, via.Drill / 2 * _scale, via.Drill / 2 * _scale);
        }

        foreach (var p in board.Parts)
        {
            // Labels sit 0.9 board units above the courtyard's top edge.
            var c = ToScreen(p.X, p.Y + p.CourtyardHeight / 2 + 0.9);
            Text(ctx, p.ComponentId + (p.Locked ? " (locked)" : ""), c,
                Math.Clamp(1.1 * _scale, 8, 16), p.Locked ? LockBrush : TextBrush);
        }

        ctx.DrawRectangle(null, OutlinePen, boardRect);
        // A small red square in the top-right corner marks the board as having violations.
        if (board.Violations.Count > 0)
            ctx.DrawRectangle(null, ProblemPen, new Rect(Bounds.Width - 14, 6, 8, 8));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        if (Session is null) return;
        var props = e.GetCurrentPoint(this).Properties;
        var pos = e.GetPosition(this);
        // A right or middle press starts panning and captures the pointer, so the pan keeps
        // working outside the control.
        if (props.IsRightButtonPressed || props.IsMiddleButtonPressed)
        {
            _panning = true;
            _panStart = pos;
            _panOrigin = _origin;
            e.Pointer.Capture(this);
            return;
        }
        if (!props.IsLeftButtonPressed) return;
        var (bx, by) = ToBoard(pos);
        var part = Session.HitTest(bx, by);
        // Clicking empty board clears the selection.
        Session.Selected = part?.ComponentId;
        if (part is not null)
        {
            _dragId = part.ComponentId;
            _dragStart = pos;
            // Example: part at (10,5) grabbed at (9.5,5.2) gives a grab offset of (0.5, −0.2).
            _grabDx = part.X - bx;
            _grabDy = part.Y - by;
            _dragTarget = null;
            e.Pointer.Capture(this);
        }
        // Raised on every left press, including one that only clears the selection.
        Edited?.Invoke();
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pos = e.GetPosition(this);
        if (_panning)
        {
            // Moves the origin by the pointer's total travel since the press, not step by step, so
            // rounding cannot drift.
            _origin = new Point(_panOrigin.X + pos.X - _panStart.X,
                _panOrigin.Y + pos.Y - _panStart.Y);
            InvalidateVisual();
            return;
        }
        if (_dragId is null || Session is null) return;
        // ignore micro-moves so a simple click cannot nudge a part
        if (Math.Abs(pos.X - _dragStart.X) + Math.Abs(pos.Y - _dragStart.Y) < 3 && _dragTarget is null) return;
        var (bx, by) = ToBoard(pos);
        // Adds the grab offset back and snaps each axis with the session's Snap.
        _dragTarget = (PcbEditSession.Snap(bx + _grabDx), PcbEditSession.Snap(by + _grabDy));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_panning) { _panning = false; e.Pointer.Capture(null); return; }
        if (_dragId is not null && Session is not null)
        {
            var id = _dragId;
            var target = _dragTarget;
            _dragId = null;
            _dragTarget = null;
            e.Pointer.Capture(null);
            // Edited fires only when a target exists and Session.Move reports success, so a plain
            // click or a rejected move changes nothing.
            if (target is { } t && Session.Move(id, t.X, t.Y)) Edited?.Invoke();
            InvalidateVisual();
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var pos = e.GetPosition(this);
        // The board point under the cursor is taken before the scale changes. The origin is then
        // solved so that point stays under the cursor.
        var (bx, by) = ToBoard(pos);
        // Each notch multiplies or divides by 1.15, for example 8 → 9.2.
        _scale = Math.Clamp(_scale * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15), 1, 120);
        _origin = new Point(pos.X - bx * _scale, pos.Y + by * _scale);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Session is null) return;
        bool ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0;
        var selected = Session.Selected;
        bool handled = false;
        if (ctrl && e.Key == Key.Z) handled = Session.Undo();
        else if (ctrl && e.Key == Key.Y) handled = Session.Redo();
        else if (e.Key == Key.R && selected is not null)
            handled = Session.Rotate(selected, (e.KeyModifiers & KeyModifiers.Shift) != 0 ? 270 : 90);
        else if (e.Key == Key.L && selected is not null) { Session.ToggleLock(selected); handled = true; }
        else if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            // Delete or Backspace unpins the selected part and counts as handled even without a
            // selection check on the result.
            if (selected is not null) { Session.Unpin(selected); handled = true; }
        }
        else if (e.Key == Key.F) { FitView(); e.Handled = true; return; }
        else if (e.Key == Key.Escape) { Session.Selected = null; handled = true; }
        // Undo, Redo and Rotate report through their return value, so a refused undo leaves the
        // event unhandled and raises no Edited.
        if (handled)
        {
            Edited?.Invoke();
            InvalidateVisual();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Lets owners repaint after changing the session from outside the canvas.
    /// </summary>
    public void Refresh() => InvalidateVisual();
}
