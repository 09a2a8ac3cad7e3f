/*
 * Compares two schematic documents by component and net id and records what was added, removed or
 * changed, then turns that record into a text report. Compute fills the six public lists in one
 * pass: components first, then nets. IsEmpty and GenerateHumanReadableSummary only read those
 * lists, so they should be used after Compute has filled them. The private helpers format labels,
 * pin references, points and parameter values the same way for both the lists and the report.
 */
using System.Globalization;
using System.Text;
using Bastion.Core.Models;

namespace Bastion.Core.Storage;

/// <summary>
/// Structural difference between two versions of a schematic, matched by component and net id,
/// so that a moved or re-valued part reads as changed rather than as removed and added.
/// </summary>
public class SchematicDiff
{
    public List<ComponentInstance> AddedComponents { get; } = new();
    public List<ComponentInstance> RemovedComponents { get; } = new();
    /// <summary>Each entry is a component label and the list of what changed on it.</summary>
    public List<(string Label, List<string> Changes)> ChangedComponents { get; } = new();
    public List<Net> AddedNets { get; } = new();
    public List<Net> RemovedNets { get; } = new();
    public List<(string Label, List<string> Changes)> ChangedNets { get; } = new();

    /// <summary>
    /// True only when all six lists are empty.
    /// </summary>
    public bool IsEmpty => AddedComponents.Count + RemovedComponents.Count + ChangedComponents.Count
                           + AddedNets.Count + RemovedNets.Count + ChangedNets.Count == 0;

    public static SchematicDiff Compute(SchematicDocument oldDoc, SchematicDocument newDoc)
    {
        var diff = new SchematicDiff();
        // When several components share an id, the dictionary keeps only the first one for
        // matching.
        var oldComps = oldDoc.Components.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        var newComps = newDoc.Components.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        // This scans the whole list rather than the dictionary, so every copy of a removed
        // duplicate id is listed.
        diff.RemovedComponents.AddRange(oldDoc.Components.Where(c => !newComps.ContainsKey(c.Id)));
        diff.AddedComponents.AddRange(newDoc.Components.Where(c => !oldComps.ContainsKey(c.Id)));
        // Each id present in both versions is compared once, through its first occurrence on each
        // side.
        foreach (var now in newComps.Values)
        {
            if (!oldComps.TryGetValue(now.Id, out var was)) continue;
            var changes = new List<string>();
            if (was.DefinitionId != now.DefinitionId) changes.Add($"part {was.DefinitionId} -> {now.DefinitionId}");
            if (was.Value != now.Value) changes.Add($"value {was.Value} -> {now.Value}");
            if (was.Position.X != now.Position.X || was.Position.Y != now.Position.Y)
                changes.Add($"moved {Fmt(was.Position)} -> {Fmt(now.Position)}");
            if (was.Rotation != now.Rotation) changes.Add($"rotated {was.Rotation}° -> {now.Rotation}°");
            // Parameters compare as text: after a load they are JsonElements, in memory boxed values.
            foreach (var key in was.Parameters.Keys.Union(now.Parameters.Keys))
            {
                string? a = was.Parameters.TryGetValue(key, out var av) ? Text(av) : null;
                string? b = now.Parameters.TryGetValue(key, out var bv) ? Text(bv) : null;
                if (a != b) changes.Add($"{key} {a ?? "(unset)"} -> {b ?? "(unset)"}");
            }
            if (changes.Count > 0) diff.ChangedComponents.Add((Label(now), changes));
        }

        var oldNets = oldDoc.Nets.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
        var newNets = newDoc.Nets.GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
        diff.RemovedNets.AddRange(oldDoc.Nets.Where(n => !newNets.ContainsKey(n.Id)));
        diff.AddedNets.AddRange(newDoc.Nets.Where(n => !oldNets.ContainsKey(n.Id)));
        foreach (var now in newNets.Values)
        {
            if (!oldNets.TryGetValue(now.Id, out var was)) continue;
            var changes = new List<string>();
            if (was.Name != now.Name) changes.Add($"renamed {was.Name} -> {now.Name}");
            // Except is a set difference, so node order and repeated nodes do not count as
            // changes.
            var joined = now.Nodes.Except(was.Nodes).Select(Node).ToList();
            var left = was.Nodes.Except(now.Nodes).Select(Node).ToList();
            if (joined.Count > 0) changes.Add("connected " + string.Join(", ", joined));
            if (left.Count > 0) changes.Add("disconnected " + string.Join(", ", left));
            // Only the number of wire segments is compared, so rerouting with the same segment
            // count is not reported.
            if (was.Segments.Count != now.Segments.Count) changes.Add($"wires {was.Segments.Count} -> {now.Segments.Count}");
            if (changes.Count > 0) diff.ChangedNets.Add((NetLabel(now), changes));
        }
        return diff;
    }

    public string GenerateHumanReadableSummary()
    {
        // Returns early so an empty diff does not print two lines of zero counts.
        if (IsEmpty) return "No structural changes.";
        var sb = new StringBuilder();
        sb.AppendLine($"Components: {AddedComponents.Count} added, {RemovedComponents.Count} removed, {ChangedComponents.Count} changed");
        // TrimEnd removes the trailing space left when the component has no value.
        foreach (var c in AddedComponents) sb.AppendLine($"  + {Label(c)} {c.Value}".TrimEnd());
        foreach (var c in RemovedComponents) sb.AppendLine($"  - {Label(c)} {c.Value}".TrimEnd());
        foreach (var (label, changes) in ChangedComponents) sb.AppendLine($"  ~ {label}: {string.Join("; ", changes)}");
        sb.AppendLine($"Nets: {AddedNets.Count} added, {RemovedNets.Count} removed, {ChangedNets.Count} changed");
        foreach (var n in AddedNets) sb.AppendLine($"  + {NetLabel(n)} ({n.Nodes.Count} pins)");
        foreach (var n in RemovedNets) sb.AppendLine($"  - {NetLabel(n)}");
        foreach (var (label, changes) in ChangedNets) sb.AppendLine($"  ~ {label}: {string.Join("; ", changes)}");
        // Trimming drops the newline that the last AppendLine adds.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Gives "R1 (Pullup)" when a name is set, otherwise just "R1".
    /// </summary>
    private static string Label(ComponentInstance c) => string.IsNullOrEmpty(c.Name) ? c.Id : $"{c.Id} ({c.Name})";
    private static string NetLabel(Net n) => string.IsNullOrEmpty(n.Name) ? n.Id : n.Name;
    private static string Node(NetNode n) => $"{n.ComponentId}.{n.PinId}";
    /// <summary>
    /// Uses the invariant culture with at most two decimals, so X=12.5, Y=3.0 prints "(12.5, 3)" in
    /// any locale.
    /// </summary>
    private static string Fmt(Point2D p) => string.Create(CultureInfo.InvariantCulture, $"({p.X:0.##}, {p.Y:0.##})");
    /// <summary>
    /// Numbers are formatted in the invariant culture, so a parameter of 1.5 compares as "1.5"
    /// whether it holds a boxed double or has been turned into other text.
    /// </summary>
    private static string? Text(object? v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString();
}
