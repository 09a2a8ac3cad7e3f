/*
 * Checks the version history round trip. A two-component schematic with one net is snapshotted,
 * then edited and snapshotted again. The test then checks snapshot order, restores the older
 * snapshot and compares it with the current document. Each test gets its own temp root, which
 * Dispose deletes.
 */
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Storage;

namespace Bastion.Tests.Storage;

public sealed class VersionHistoryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bastion-history-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SnapshotChangeListDiffAndRestore()
    {
        var r1 = StandardLibraryCatalog.FindById("std:resistor")!.CreateInstance("R1", new Point2D(0, 0));
        var d1 = StandardLibraryCatalog.FindById("std:led_red")!.CreateInstance("D1", new Point2D(40, 0));
        var doc = new SchematicDocument { Components = { r1, d1 } };
        doc.Nets.Add(new Net { Id = "n1", Name = "LED_A", Nodes = { new NetNode("R1", r1.Pins[1].PinId), new NetNode("D1", d1.Pins[0].PinId) } });
        var history = new VersionHistoryManager(_root);
        history.CreateSnapshot(doc, "Manual Save", Path.Combine(_root, "blink.eda.json"));
        // r1 is changed in place below, so its original value is saved here for the restore check.
        string oldValue = r1.Value;

        r1.Value = "2.2k";
        doc.Components.Remove(d1);
        doc.Nets.Clear();
        doc.Components.Add(StandardLibraryCatalog.FindById("std:resistor")!.CreateInstance("R2", new Point2D(0, 40)));
        history.CreateSnapshot(doc, "AI Patch Applied");

        var snapshots = history.GetSnapshots();
        // Snapshots come back newest first, so index 1 is the earlier "Manual Save".
        Assert.Equal(["AI Patch Applied", "Manual Save"], snapshots.Select(s => s.TriggerAction));
        var old = history.RestoreSnapshot(snapshots[1]);
        Assert.Equal(["R1", "D1"], old.Components.Select(c => c.Id));
        Assert.Equal(oldValue, old.Components[0].Value);
        Assert.Equal("LED_A", Assert.Single(old.Nets).Name);

        // The restored document is the old side, so R2 counts as added, D1 and net LED_A as
        // removed, and R1, whose value changed, as changed.
        var summary = VersionHistoryManager.ComputeDiff(old, doc).GenerateHumanReadableSummary();
        Assert.Contains("Components: 1 added, 1 removed, 1 changed", summary);
        Assert.Contains("+ R2", summary);
        Assert.Contains("- D1", summary);
        // The expected line uses r1.Name, so it matches the name the library gave the part.
        Assert.Contains($"~ R1 ({r1.Name}): value {oldValue} -> 2.2k", summary);
        Assert.Contains("- LED_A", summary);
    }
}
