using System.Text.Json;
using Bastion.Core.Models;
using Bastion.Core.Serialization;

namespace Bastion.Core.Storage;

/// <summary>
/// Keeps restorable copies of the schematic under <c>.history/</c> in the workspace: each
/// snapshot is the document as .eda.json plus a small metadata file, so the list loads quickly
/// and a copy can be opened like any saved sheet.
/// </summary>
public class VersionHistoryManager
{
    private const string MetaSuffix = ".snapshot.json";
    private static readonly JsonSerializerOptions MetaOptions = new() { WriteIndented = true };

    private readonly string _historyDirectory;

    /// <summary>Without a root the current directory is used, the same workspace the App and MCP server work in.</summary>
    public VersionHistoryManager(string? workspaceRoot = null)
    {
        _historyDirectory = Path.Combine(workspaceRoot ?? Directory.GetCurrentDirectory(), ".history");
    }

    /// <summary>
    /// The third argument is whatever the caller has to hand, a file path or a note; it is kept
    /// as <see cref="SnapshotRecord.Note"/>.
    /// </summary>
    public SnapshotRecord CreateSnapshot(SchematicDocument doc, string trigger, string? note = null)
    {
        Directory.CreateDirectory(_historyDirectory);
        var previous = GetSnapshots().FirstOrDefault();
        var now = DateTime.UtcNow;
        // Two snapshots in one clock tick must still list in the order they were taken.
        if (previous != null && now <= previous.TimestampUtc) now = previous.TimestampUtc.AddTicks(1);
        var record = new SnapshotRecord
        {
            Id = $"{now:yyyyMMdd'T'HHmmssfffffff}-{Guid.NewGuid().ToString("N")[..6]}",
            TimestampUtc = now,
            TriggerAction = trigger,
            DocumentTitle = doc.Metadata?.Name ?? string.Empty,
            ComponentCount = doc.Components.Count,
            NetCount = doc.Nets.Count,
            Note = note,
        };
        record.Summary = previous == null
            ? $"First snapshot: {record.ComponentCount} components, {record.NetCount} nets"
            : ShortSummary(ComputeDiff(RestoreSnapshot(previous), doc));

        // Serialize rather than SaveToFile: a snapshot must not stamp the live document as updated.
        File.WriteAllText(DocumentPath(record.Id), SchematicSerializer.Serialize(doc));
        File.WriteAllText(Path.Combine(_historyDirectory, record.Id + MetaSuffix), JsonSerializer.Serialize(record, MetaOptions));
        return record;
    }

    /// <summary>Newest first, so index 0 is the latest version.</summary>
    public List<SnapshotRecord> GetSnapshots()
    {
        if (!Directory.Exists(_historyDirectory)) return new List<SnapshotRecord>();
        return Directory.GetFiles(_historyDirectory, "*" + MetaSuffix)
            .Select(f => JsonSerializer.Deserialize<SnapshotRecord>(File.ReadAllText(f), MetaOptions))
            .OfType<SnapshotRecord>()
            .OrderByDescending(r => r.TimestampUtc).ThenByDescending(r => r.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Loads a fresh copy of the snapshot; throws if its file has gone.</summary>
    public SchematicDocument RestoreSnapshot(SnapshotRecord r) => SchematicSerializer.LoadFromFile(DocumentPath(r.Id));

    public static SchematicDiff ComputeDiff(SchematicDocument a, SchematicDocument b) => SchematicDiff.Compute(a, b);

    private string DocumentPath(string id) => Path.Combine(_historyDirectory, id + ".eda.json");

    private static string ShortSummary(SchematicDiff d) => d.IsEmpty
        ? "No structural changes"
        : $"Components +{d.AddedComponents.Count} -{d.RemovedComponents.Count} ~{d.ChangedComponents.Count}, " +
          $"nets +{d.AddedNets.Count} -{d.RemovedNets.Count} ~{d.ChangedNets.Count}";
}
