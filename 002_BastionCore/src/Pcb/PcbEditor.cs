using System.Text.Json;
using System.Text.Json.Serialization;
using Bastion.Core.Models;

namespace Bastion.Core.Pcb;

/// <summary>
/// An in-progress manual-layout session with undo/redo: the user drags parts on the 0.5 mm
/// grid, rotates, locks, and frees parts; after each change the board is re-routed around the
/// fixed placements. Nothing touches the stored document until <see cref="Commit"/>.
/// </summary>
public sealed class PcbEditSession
{
    public const double Grid = 0.5;

    public SchematicDocument Doc { get; }
    public PcbLayout Layout { get; private set; }
    public PcbBoard Board { get; private set; }
    public string? Selected { get; set; }
    public bool Dirty { get; private set; }

    private static readonly JsonSerializerOptions Json = new();
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public PcbEditSession(SchematicDocument doc)
    {
        Doc = doc;
        // Work on a deep copy so edits never reach doc.PcbLayout before Commit; a document without
        // a layout starts from an empty one.
        Layout = Clone(doc.PcbLayout) ?? new PcbLayout();
        Board = PcbBuilder.Build(doc, 0.25, 0.2, 0.4, Layout);
    }

    private static PcbLayout? Clone(PcbLayout? l) =>
        l == null ? null : JsonSerializer.Deserialize<PcbLayout>(JsonSerializer.Serialize(l, Json), Json);

    /// <summary>Record the current layout for undo before a change.</summary>
    private void Snapshot()
    {
        // Undo entries are serialized JSON, not references, so later in-place edits to Layout
        // cannot alter a saved state.
        _undo.Push(JsonSerializer.Serialize(Layout, Json));
        // Any new edit discards the redo branch.
        _redo.Clear();
    }

    private void Rebuild()
    {
        // The previous board is passed in, unlike RerouteAll, which builds from scratch.
        Board = PcbBuilder.Build(Doc, 0.25, 0.2, 0.4, Layout, Board);
        Dirty = true;
    }

    /// <summary>Pin every placed part to its spot — the baseline for editing.</summary>
    private void Freeze()
    {
        // Existing entries keep their values, including Locked; only parts without a placement are
        // pinned at their current spot.
        foreach (var p in Board.Parts)
            if (!Layout.Parts.ContainsKey(p.ComponentId))
                Layout.Parts[p.ComponentId] = new PartPlacement { X = p.X, Y = p.Y, Rotation = p.Rotation };
    }

    public PlacedPart? Part(string id) => Board.Parts.FirstOrDefault(p => p.ComponentId == id);

    /// <summary>The smallest part whose courtyard holds the point (small parts sit on top).</summary>
    public PlacedPart? HitTest(double x, double y) => Board.Parts
        .Where(p => Math.Abs(x - p.X) <= p.CourtyardWidth / 2 && Math.Abs(y - p.Y) <= p.CourtyardHeight / 2)
        .OrderBy(p => p.CourtyardWidth * p.CourtyardHeight)
        .FirstOrDefault();

    public static double Snap(double v) => Math.Round(v / Grid) * Grid;

    public bool Move(string id, double x, double y)
    {
        var p = Part(id);
        if (p == null) return false;
        x = Snap(x); y = Snap(y);
        // A drop that snaps back to the current spot records no undo step and triggers no
        // re-route.
        if (Math.Abs(p.X - x) < 1e-9 && Math.Abs(p.Y - y) < 1e-9) return false;
        Snapshot();
        // Freeze runs after Snapshot, so undo also drops the pins it adds, not just the edit.
        Freeze();
        // Safe to index: Part(id) found the part on the board, so Freeze gave it an entry.
        var pl = Layout.Parts[id];
        pl.X = x; pl.Y = y;
        Rebuild();
        return true;
    }

    public bool Rotate(string id, int degrees = 90)
    {
        if (Part(id) == null) return false;
        Snapshot();
        Freeze();
        var pl = Layout.Parts[id];
        // Normalizes to 0..359 for negative steps too: 0 rotated by -90 gives (-90 % 360 + 360) %
        // 360 = 270.
        pl.Rotation = ((pl.Rotation + degrees) % 360 + 360) % 360;
        Rebuild();
        return true;
    }

    /// <summary>Toggle a placement lock; returns the new state.</summary>
    public bool ToggleLock(string id)
    {
        if (Part(id) == null) return false;
        Snapshot();
        Freeze();
        var pl = Layout.Parts[id];
        pl.Locked = !pl.Locked;
        Rebuild();
        // A missing part returns false, the same as "now unlocked".
        return pl.Locked;
    }

    /// <summary>Release a part back to automatic placement.</summary>
    public void Unpin(string id)
    {
        // A part with no placement is already automatic, so no undo step is recorded.
        if (!Layout.Parts.ContainsKey(id)) return;
        Snapshot();
        Layout.Parts.Remove(id);
        Rebuild();
    }

    /// <summary>Re-pack everything; locked parts keep their placements.</summary>
    public void AutoPlace()
    {
        Snapshot();
        // Keys are copied with ToList before removing, since a dictionary cannot be changed while
        // it is enumerated.
        foreach (var key in Layout.Parts.Where(kv => !kv.Value.Locked).Select(kv => kv.Key).ToList())
            Layout.Parts.Remove(key);
        Rebuild();
    }

    /// <summary>Pin the board outline to an exact size (can only hold what fits).</summary>
    public void SetOutline(double? width, double? height)
    {
        Snapshot();
        // Null for either dimension leaves that side automatic.
        Layout.Width = width;
        Layout.Height = height;
        Rebuild();
    }

    /// <summary>Pin the outline to just fit the parts (within a mechanical margin), keeping
    /// placements.</summary>
    public void FitOutline(double margin = 3)
    {
        Snapshot();
        Freeze();
        // Max throws on an empty board. The bottom-right courtyard edge plus the margin is rounded
        // up to whole mm: an edge at 41.2 with margin 3 gives 45.
        var right = Board.Parts.Max(p => p.X + p.CourtyardWidth / 2);
        var bottom = Board.Parts.Max(p => p.Y + p.CourtyardHeight / 2);
        Layout.Width = Math.Ceiling(right + margin);
        Layout.Height = Math.Ceiling(bottom + margin);
        Rebuild();
    }

    /// <summary>Re-route every trace around the current placements from scratch.</summary>
    public void RerouteAll()
    {
        Board = PcbBuilder.Build(Doc, 0.25, 0.2, 0.4, Layout);
        Dirty = true;
    }

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        _redo.Push(JsonSerializer.Serialize(Layout, Json));
        // The current layout goes to redo first, so undo and redo can alternate without losing a
        // state.
        Layout = JsonSerializer.Deserialize<PcbLayout>(_undo.Pop(), Json)!;
        Rebuild();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _undo.Push(JsonSerializer.Serialize(Layout, Json));
        Layout = JsonSerializer.Deserialize<PcbLayout>(_redo.Pop(), Json)!;
        Rebuild();
        return true;
    }

    /// <summary>Write the edited layout onto the document (the project's PCB save step).</summary>
    public void Commit(SchematicDocument target)
    {
        // Pins every part still on automatic placement, so the saved layout reproduces this board
        // exactly.
        Freeze();   // keep exactly what's on the board
        // A copy is stored so later edits in this session do not change the saved document.
        target.PcbLayout = Clone(Layout);
        Dirty = false;
    }

    public string Summary => $"{Board.Parts.Count} parts, {Board.Width:0.#} x {Board.Height:0.#} mm" +
        $"{(Board.FixedOutline ? " (fixed outline)" : "")}, {Board.Traces.Count} traces, {Board.Vias.Count} vias, " +
        $"{(Board.Violations.Count == 0 ? "design rules clean" : $"{Board.Violations.Count} design-rule violation(s)")}; " +
        $"last routing: {Board.ReroutedNets} net(s) routed, {Board.KeptNets} kept";
}

/// <summary>Per-part manual placement information (board-space millimetres).</summary>
public sealed class PartPlacement
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("rotation")] public int Rotation { get; set; }
    [JsonPropertyName("locked")] public bool Locked { get; set; }
}

/// <summary>The stable PCB layout: per-part manual placements and an optional fixed outline,
/// kept as small JSON on the document so automatic placement anchors to the last manual layout.</summary>
public sealed class PcbLayout
{
    [JsonPropertyName("parts")] public Dictionary<string, PartPlacement> Parts { get; set; } = new();
    /// <summary>Fixed outline size in mm; null = the automatic margin around the placed parts.</summary>
    [JsonPropertyName("width")] public double? Width { get; set; }
    [JsonPropertyName("height")] public double? Height { get; set; }
    /// <summary>Manual track width in mm (the autorouter's value when absent).</summary>
    [JsonPropertyName("traceWidth")] public double? TraceWidth { get; set; }
    /// <summary>Manual trace clearance in mm (the autorouter's value when absent).</summary>
    [JsonPropertyName("clearance")] public double? Clearance { get; set; }

    /// <summary>Anchor every placement of a built board, optionally pinning its outline.</summary>
    public static PcbLayout FromBoard(PcbBoard board, bool fixOutline)
    {
        var l = new PcbLayout();
        foreach (var p in board.Parts)
            l.Parts[p.ComponentId] = new PartPlacement { X = p.X, Y = p.Y, Rotation = p.Rotation, Locked = p.Locked };
        if (fixOutline) { l.Width = board.Width; l.Height = board.Height; }
        return l;
    }
}
