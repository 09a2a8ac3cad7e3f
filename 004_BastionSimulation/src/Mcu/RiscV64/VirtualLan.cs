using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// One Ethernet segment that the boards' network cards plug into. Boards whose "lan" parameter
/// names the same segment share one instance through <see cref="Named"/>, so their guests can
/// reach each other. It behaves as a switch that has learnt every port: a frame for a known MAC
/// goes to that card only, broadcasts, multicasts and unknown addresses go to every other card.
/// Cards are held weakly: a board that is rebuilt on reset leaves its old card behind, and the
/// segment must not keep that machine's memory alive.
/// </summary>
public sealed class VirtualLan
{
    private static readonly Dictionary<string, VirtualLan> s_segments = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<WeakReference<IVirtualNic>> _nics = new();
    private readonly object _gate = new();

    public VirtualLan(string name = "") => Name = name;

    public string Name { get; }

    /// <summary>The shared segment of that name, made on first use.</summary>
    public static VirtualLan Named(string name)
    {
        lock (s_segments)
        {
            if (!s_segments.TryGetValue(name, out var lan)) s_segments[name] = lan = new VirtualLan(name);
            return lan;
        }
    }

    public void Attach(IVirtualNic nic)
    {
        lock (_gate) _nics.Add(new WeakReference<IVirtualNic>(nic));
    }

    /// <summary>Delivers a frame from one card to the others on the segment.</summary>
    public void Send(IVirtualNic sender, byte[] frame)
    {
        if (frame.Length < 14) return; // shorter than an Ethernet header
        var targets = new List<IVirtualNic>();
        lock (_gate)
        {
            _nics.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _nics)
                if (w.TryGetTarget(out var nic) && !ReferenceEquals(nic, sender)) targets.Add(nic);
        }
        // Bit 0 of the first destination byte marks broadcast and multicast.
        if ((frame[0] & 1) == 0)
        {
            var match = targets.Find(n => frame.AsSpan(0, 6).SequenceEqual(n.Mac));
            if (match is not null) targets = new List<IVirtualNic> { match };
        }
        // Every receiver gets its own copy, since a receiver may keep the array in a backlog.
        foreach (var nic in targets) nic.Receive((byte[])frame.Clone());
    }
}
