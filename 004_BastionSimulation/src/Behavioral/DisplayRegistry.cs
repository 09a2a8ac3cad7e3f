namespace Bastion.Simulation.Behavioral;

/// <summary>
/// The displays of the running circuits, by component id. The engine registers the display models
/// it builds, and the canvas, the Display Monitor and the automation server look them up without a
/// reference to the engine. Entries belong to the engine that registered them, so one engine
/// reloading does not take away another engine's displays.
/// </summary>
public static class DisplayRegistry
{
    private static readonly List<(object Owner, Entry Entry)> Entries = new();

    public sealed class Entry(string componentId, IDisplaySurface surface, Func<bool> isPowered)
    {
        public string ComponentId { get; } = componentId;
        public IDisplaySurface Surface { get; } = surface;

        /// <summary>Whether the display's supply is up right now; an unpowered display shows nothing.</summary>
        public bool IsPowered() => isPowered();
    }

    public static void Register(object owner, Entry entry)
    {
        lock (Entries)
        {
            Entries.RemoveAll(e => e.Entry.ComponentId == entry.ComponentId && ReferenceEquals(e.Owner, owner));
            Entries.Add((owner, entry));
        }
    }

    /// <summary>Drops the entries one owner registered.</summary>
    public static void Clear(object owner)
    {
        lock (Entries) Entries.RemoveAll(e => ReferenceEquals(e.Owner, owner));
    }

    public static IReadOnlyList<Entry> All()
    {
        lock (Entries) return Entries.Select(e => e.Entry).ToList();
    }

    /// <summary>The display of a component, the latest registered when several engines hold one.</summary>
    public static Entry? Find(string componentId)
    {
        lock (Entries)
            for (int i = Entries.Count - 1; i >= 0; i--)
                if (string.Equals(Entries[i].Entry.ComponentId, componentId, StringComparison.OrdinalIgnoreCase)) return Entries[i].Entry;
        return null;
    }
}
