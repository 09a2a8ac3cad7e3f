using Bastion.Core.Models;
namespace Bastion.Core.Storage;
// SKELETON: replaced by the real implementation.
public class SnapshotRecord
{
    public string Id { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public string TriggerAction { get; set; } = "";
    public string DocumentTitle { get; set; } = "";
    public int ComponentCount { get; set; }
    public int NetCount { get; set; }
    public string Summary { get; set; } = "";
}
public class SchematicDiff { public string GenerateHumanReadableSummary() => throw new NotImplementedException(); }
public class VersionHistoryManager
{
    public SnapshotRecord CreateSnapshot(SchematicDocument doc, string trigger, string? note = null) => throw new NotImplementedException();
    public List<SnapshotRecord> GetSnapshots() => throw new NotImplementedException();
    public SchematicDocument RestoreSnapshot(SnapshotRecord r) => throw new NotImplementedException();
    public static SchematicDiff ComputeDiff(SchematicDocument a, SchematicDocument b) => throw new NotImplementedException();
}
