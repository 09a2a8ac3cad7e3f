using System.Text.Json;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Serialization;

namespace Bastion.Core.Patch;

/// <summary>
/// Applies a patch to a schematic as one unit: when any operation fails, the document is put
/// back as it was and the result reports the failure. A successful result carries an inverse
/// patch that restores the parts, pins' nets, nets, probes and notes this patch changed, added or
/// removed, and nothing else, so edits made since outside patches stay; the editor keeps it for
/// undo, and applying that inverse yields the redo patch in turn.
/// </summary>
public static class PatchApplier
{
    public static PatchResult Apply(SchematicDocument doc, SchematicPatchDocument patch)
    {
        var result = new PatchResult();
        string before = SchematicSerializer.Serialize(doc);
        try
        {
            foreach (var op in patch.Operations)
            {
                ApplyOperation(doc, op, result);
            }
        }
        catch (InvalidOperationException ex)
        {
            Restore(doc, before);
            result.AffectedComponentIds.Clear();
            result.Success = false;
            result.Message = $"Patch not applied: {ex.Message}";
            return result;
        }

        result.Success = true;
        result.Message = string.IsNullOrWhiteSpace(patch.Description)
            ? $"Applied {patch.Operations.Count} operation(s)."
            : patch.Description;
        result.InversePatch = new SchematicPatchDocument
        {
            Description = patch.Description,
            Operations = [new PatchOperation { Op = "RESTORE", Snapshot = before, Touched = Touched(SchematicSerializer.Deserialize(before), doc) }],
        };
        return result;
    }

    private static void ApplyOperation(SchematicDocument doc, PatchOperation op, PatchResult result)
    {
        switch (op.Op.ToUpperInvariant())
        {
            case "ADD_COMPONENT": AddComponent(doc, op, result); break;
            case "UPDATE_COMPONENT": UpdateComponent(doc, op, result); break;
            case "REMOVE_COMPONENT": RemoveComponent(doc, op, result); break;
            case "CONNECT_NET": ConnectNet(doc, op, result); break;
            case "ADD_PROBE": AddProbe(doc, op); break;
            case "RESTORE":
                Restore(doc, op.Snapshot ?? throw new InvalidOperationException("RESTORE without a snapshot."), op.Touched);
                break;
            default: throw new InvalidOperationException($"Unknown operation '{op.Op}'.");
        }
    }

    private static void AddComponent(SchematicDocument doc, PatchOperation op, PatchResult result)
    {
        if (string.IsNullOrWhiteSpace(op.Id)) throw new InvalidOperationException("ADD_COMPONENT needs an id.");
        if (doc.Components.Any(c => c.Id == op.Id)) throw new InvalidOperationException($"Component '{op.Id}' already exists.");
        var def = StandardLibraryCatalog.FindById(op.DefinitionId ?? string.Empty)
            ?? throw new InvalidOperationException($"Unknown component definition '{op.DefinitionId}'.");

        var instance = def.CreateInstance(op.Id, op.Position ?? PlaceRelative(doc, op.RelativePlacement), op.Rotation ?? 0);
        if (op.Value != null) instance.Value = op.Value;
        MergeParameters(instance, op.Parameters);
        doc.Components.Add(instance);
        result.AffectedComponentIds.Add(instance.Id);
    }

    /// <summary>
    /// A part without coordinates goes GridOffset grid steps from its target in the given
    /// direction; without a target it goes to the right of everything already on the sheet.
    /// </summary>
    private static Point2D PlaceRelative(SchematicDocument doc, RelativePlacement? placement)
    {
        double grid = doc.Settings.GridSize > 0 ? doc.Settings.GridSize : 20.0;
        var target = placement is null ? null : doc.Components.FirstOrDefault(c => c.Id == placement.TargetComponentId);
        if (target is null)
        {
            return doc.Components.Count == 0
                ? new Point2D(grid * 5, grid * 5)
                : new Point2D(doc.Components.Max(c => c.Position.X) + grid * 4, doc.Components[^1].Position.Y);
        }

        double step = placement!.GridOffset * grid;
        return placement.Direction.ToLowerInvariant() switch
        {
            "left" => new Point2D(target.Position.X - step, target.Position.Y),
            "up" => new Point2D(target.Position.X, target.Position.Y - step),
            "down" => new Point2D(target.Position.X, target.Position.Y + step),
            _ => new Point2D(target.Position.X + step, target.Position.Y),
        };
    }

    private static void UpdateComponent(SchematicDocument doc, PatchOperation op, PatchResult result)
    {
        var comp = FindComponent(doc, op.Id);
        if (op.Value != null) comp.Value = op.Value;
        KeepWiresOnPins(doc, comp, () =>
        {
            if (op.Rotation is int rotation) comp.Rotation = rotation;
            if (op.Position != null) comp.Position = op.Position;
        });
        MergeParameters(comp, op.Parameters);
        result.AffectedComponentIds.Add(comp.Id);
    }

    /// <summary>
    /// Moves or turns a part by <paramref name="change"/> and takes its wires along: each wire end
    /// that sat on one of its pins (within 3 units, as the canvas drag takes them) goes to where
    /// that pin is now. The ends are all found before any moves, so pins that swap places keep
    /// their own wires.
    /// </summary>
    public static void KeepWiresOnPins(SchematicDocument doc, ComponentInstance comp, Action change)
    {
        var was = comp.Pins.Select(comp.GetAbsolutePinPosition).ToList();
        change();
        var moves = new List<(WireSegment Seg, bool Start, Point2D To)>();
        for (int i = 0; i < comp.Pins.Count; i++)
        {
            var (pin, from, to) = (comp.Pins[i], was[i], comp.GetAbsolutePinPosition(comp.Pins[i]));
            foreach (var seg in doc.Nets.Where(n => n.Id == pin.ConnectedNetId || n.Nodes.Any(x => x.ComponentId == comp.Id && x.PinId == pin.PinId)).SelectMany(n => n.Segments))
            {
                if (Math.Abs(seg.X1 - from.X) <= 3.0 && Math.Abs(seg.Y1 - from.Y) <= 3.0) moves.Add((seg, true, to));
                if (Math.Abs(seg.X2 - from.X) <= 3.0 && Math.Abs(seg.Y2 - from.Y) <= 3.0) moves.Add((seg, false, to));
            }
        }
        foreach (var (seg, start, to) in moves)
            if (start) (seg.X1, seg.Y1) = (to.X, to.Y);
            else (seg.X2, seg.Y2) = (to.X, to.Y);
    }

    /// <summary>
    /// Takes the part's pins out of every net. With RemoveOrphanNets, a net left with fewer than
    /// two pins is dropped as well, and its last pin becomes unconnected.
    /// </summary>
    private static void RemoveComponent(SchematicDocument doc, PatchOperation op, PatchResult result)
    {
        var comp = FindComponent(doc, op.Id);
        doc.Components.Remove(comp);
        foreach (var net in doc.Nets.Where(n => n.Nodes.Any(node => node.ComponentId == comp.Id)).ToList())
        {
            net.Nodes.RemoveAll(node => node.ComponentId == comp.Id);
            if (op.RemoveOrphanNets && net.Nodes.Count < 2)
            {
                foreach (var node in net.Nodes) SetPinNet(doc, node, null);
                doc.Nets.Remove(net);
            }
        }
        result.AffectedComponentIds.Add(comp.Id);
    }

    /// <summary>
    /// Puts each named pin on the net found by NetId (or else NetName), creating the net when
    /// neither exists. A pin that already sits on another net brings that whole net along, since
    /// joining one pin of a net joins all of it. Each connection is drawn as a straight wire from pin
    /// to pin, as route_net draws one: from the first pin already on the net, then from each named
    /// pin to the next, so the new wires join the net's own.
    /// </summary>
    private static void ConnectNet(SchematicDocument doc, PatchOperation op, PatchResult result)
    {
        var endpoints = new List<PinEndpoint>();
        if (op.From != null) endpoints.Add(op.From);
        if (op.To != null) endpoints.Add(op.To);
        if (!string.IsNullOrEmpty(op.ComponentId) && !string.IsNullOrEmpty(op.PinId)) endpoints.Add(new PinEndpoint(op.ComponentId, op.PinId));
        if (endpoints.Count == 0) throw new InvalidOperationException("CONNECT_NET names no pins.");

        var net = (op.NetId != null ? doc.Nets.FirstOrDefault(n => n.Id == op.NetId) : null)
            ?? (op.NetName != null ? doc.Nets.FirstOrDefault(n => n.Name == op.NetName) : null);
        if (net is null)
        {
            string id = op.NetId ?? op.NetName ?? $"NET_{Guid.NewGuid():N}"[..10].ToUpperInvariant();
            net = new Net { Id = id, Name = op.NetName ?? id };
            doc.Nets.Add(net);
        }

        var firstNode = net.Nodes.FirstOrDefault();
        var firstComp = doc.Components.FirstOrDefault(c => c.Id == firstNode?.ComponentId);
        var firstPin = firstComp?.Pins.FirstOrDefault(p => p.PinId == firstNode!.PinId);
        Point2D? last = firstPin is null ? null : firstComp!.GetAbsolutePinPosition(firstPin);
        foreach (var endpoint in endpoints)
        {
            var comp = FindComponent(doc, endpoint.ComponentId);
            var pin = comp.Pins.FirstOrDefault(p => p.PinId == endpoint.PinId)
                ?? comp.Pins.FirstOrDefault(p => string.Equals(p.Name, endpoint.PinId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Component '{comp.Id}' has no pin '{endpoint.PinId}'.");
            var node = new NetNode(comp.Id, pin.PinId);
            var other = doc.Nets.FirstOrDefault(n => n != net && n.Nodes.Contains(node));
            if (other != null)
            {
                foreach (var moved in other.Nodes)
                {
                    if (!net.Nodes.Contains(moved)) net.Nodes.Add(moved);
                    SetPinNet(doc, moved, net.Id);
                }
                net.Segments.AddRange(other.Segments);
                net.Junctions.AddRange(other.Junctions);
                doc.Nets.Remove(other);
            }
            if (!net.Nodes.Contains(node)) net.Nodes.Add(node);
            pin.ConnectedNetId = net.Id;
            var at = comp.GetAbsolutePinPosition(pin);
            if (last != null && last != at) net.Segments.Add(new WireSegment { Id = $"seg_{Guid.NewGuid():N}"[..8], X1 = last.X, Y1 = last.Y, X2 = at.X, Y2 = at.Y });
            last = at;
            if (!result.AffectedComponentIds.Contains(comp.Id)) result.AffectedComponentIds.Add(comp.Id);
        }
    }

    private static void AddProbe(SchematicDocument doc, PatchOperation op)
    {
        string target = op.TargetNetId ?? op.NetId ?? throw new InvalidOperationException("ADD_PROBE needs a targetNetId.");
        string id = string.IsNullOrWhiteSpace(op.Id) ? $"PROBE_{doc.Probes.Count + 1}" : op.Id;
        if (doc.Probes.Any(p => p.Id == id)) throw new InvalidOperationException($"Probe '{id}' already exists.");
        doc.Probes.Add(new Probe
        {
            Id = id,
            Type = op.Type ?? "voltage",
            Label = op.Label ?? target,
            Color = op.Color,
            TargetNetId = target,
            Position = op.Position,
        });
    }

    /// <summary>
    /// Puts back the snapshot's parts, nets, probes and notes; with <paramref name="touched"/>,
    /// only the ones it names (an object the snapshot lacks is removed), each at its old place, and
    /// the nets of the pins it names. A net put back keeps its wires on the pins of parts that are
    /// not put back: a wire end on such a pin moves with the pin, as a drag moves it.
    /// </summary>
    private static void Restore(SchematicDocument doc, string snapshot, List<string>? touched = null)
    {
        var old = SchematicSerializer.Deserialize(snapshot);
        if (touched is null)
        {
            doc.Components = old.Components;
            doc.Nets = old.Nets;
            doc.Probes = old.Probes;
            doc.Annotations = old.Annotations;
            return;
        }
        var keys = touched.ToHashSet();
        Put(doc.Components, old.Components, c => "component:" + c.Id, keys);
        Put(doc.Nets, old.Nets, n => "net:" + n.Id, keys);
        foreach (var net in old.Nets.Where(n => keys.Contains("net:" + n.Id)))
            foreach (var node in net.Nodes.Where(n => !keys.Contains("component:" + n.ComponentId)))
            {
                var was = old.Components.FirstOrDefault(c => c.Id == node.ComponentId);
                var now = doc.Components.FirstOrDefault(c => c.Id == node.ComponentId);
                var wasPin = was?.Pins.FirstOrDefault(p => p.PinId == node.PinId);
                var nowPin = now?.Pins.FirstOrDefault(p => p.PinId == node.PinId);
                if (wasPin is null || nowPin is null) continue;
                var (from, to) = (was!.GetAbsolutePinPosition(wasPin), now!.GetAbsolutePinPosition(nowPin));
                foreach (var seg in net.Segments)
                {
                    if (Math.Abs(seg.X1 - from.X) <= 3.0 && Math.Abs(seg.Y1 - from.Y) <= 3.0) (seg.X1, seg.Y1) = (to.X, to.Y);
                    if (Math.Abs(seg.X2 - from.X) <= 3.0 && Math.Abs(seg.Y2 - from.Y) <= 3.0) (seg.X2, seg.Y2) = (to.X, to.Y);
                }
            }
        Put(doc.Probes, old.Probes, p => "probe:" + p.Id, keys);
        Put(doc.Annotations, old.Annotations, a => "note:" + a.Id, keys);
        foreach (var comp in doc.Components)
            foreach (var pin in comp.Pins.Where(p => keys.Contains($"pin:{comp.Id}.{p.PinId}")))
                pin.ConnectedNetId = old.Components.FirstOrDefault(c => c.Id == comp.Id)?.Pins.FirstOrDefault(p => p.PinId == pin.PinId)?.ConnectedNetId;
    }

    private static void Put<T>(List<T> list, List<T> old, Func<T, string> key, HashSet<string> keys)
    {
        list.RemoveAll(x => keys.Contains(key(x)));
        for (int i = 0; i < old.Count; i++)
            if (keys.Contains(key(old[i]))) list.Insert(Math.Min(i, list.Count), old[i]);
    }

    /// <summary>
    /// The keys ("component:R1", "pin:U1.D6", "net:GND", …) of what differs between two states of a
    /// document. A pin put on or taken off a net is keyed by itself, not as a change of its part, so
    /// that undo takes back the pin's net and keeps a move of the part made since.
    /// </summary>
    private static List<string> Touched(SchematicDocument before, SchematicDocument after) =>
    [
        .. Changed(before.Components, after.Components, c => "component:" + c.Id, WithoutNets),
        .. Changed(Pins(before), Pins(after), p => p.Key, p => p.Value),
        .. Changed(before.Nets, after.Nets, n => "net:" + n.Id),
        .. Changed(before.Probes, after.Probes, p => "probe:" + p.Id),
        .. Changed(before.Annotations, after.Annotations, a => "note:" + a.Id),
    ];

    private static IEnumerable<KeyValuePair<string, string?>> Pins(SchematicDocument doc) =>
        doc.Components.SelectMany(c => c.Pins, (c, p) => KeyValuePair.Create($"pin:{c.Id}.{p.PinId}", p.ConnectedNetId));

    private static string WithoutNets(ComponentInstance comp)
    {
        var node = JsonSerializer.SerializeToNode(comp)!;
        foreach (var pin in node["pins"]!.AsArray()) pin!.AsObject().Remove("connectedNetId");
        return node.ToJsonString();
    }

    private static IEnumerable<string> Changed<T>(IEnumerable<T> before, IEnumerable<T> after, Func<T, string> key, Func<T, string?>? value = null)
    {
        value ??= x => JsonSerializer.Serialize(x);
        var was = new Dictionary<string, string?>();
        var now = new Dictionary<string, string?>();
        foreach (var x in before) was[key(x)] = value(x);
        foreach (var x in after) now[key(x)] = value(x);
        return was.Keys.Union(now.Keys).Where(k => was.GetValueOrDefault(k) != now.GetValueOrDefault(k));
    }

    private static ComponentInstance FindComponent(SchematicDocument doc, string? id) =>
        doc.Components.FirstOrDefault(c => c.Id == id)
        ?? throw new InvalidOperationException($"Unknown component '{id}'.");

    private static void SetPinNet(SchematicDocument doc, NetNode node, string? netId)
    {
        var pin = doc.Components.FirstOrDefault(c => c.Id == node.ComponentId)?.Pins.FirstOrDefault(p => p.PinId == node.PinId);
        if (pin != null) pin.ConnectedNetId = netId;
    }

    private static void MergeParameters(ComponentInstance comp, Dictionary<string, object>? parameters)
    {
        if (parameters is null) return;
        foreach (var (key, value) in parameters) comp.Parameters[key] = value;
    }
}
