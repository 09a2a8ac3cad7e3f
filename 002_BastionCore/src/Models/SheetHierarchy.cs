namespace Bastion.Core.Models;

public static class SheetHierarchy
{
    /// Component definition placed where a sub-sheet goes. "file" parameter holds
    /// the sheet path, "boxHeight" the f(pins) chosen at instantiation.
    public const string BlockDefinitionId = "std:sheet_block";
    /// Component definition representing a port drawn inside a sheet.
    /// Its "name" parameter is the by-name identity; it owns exactly one pin.
    public const string PortDefinitionId = "std:sheet_port";

    public static bool IsBlock(ComponentInstance c) =>
        c.DefinitionId.Equals(BlockDefinitionId, StringComparison.OrdinalIgnoreCase);

    public static bool IsPort(ComponentInstance c) =>
        c.DefinitionId.Equals(PortDefinitionId, StringComparison.OrdinalIgnoreCase);

    public static bool HasSheets(SchematicDocument doc) => doc.Components.Any(IsBlock);

    /// <summary>
    /// Invariant culture keeps numeric parameters from depending on the machine's locale.
    /// </summary>
    private static string Str(ComponentInstance c, string key, string fallback = "")
        => c.Parameters.TryGetValue(key, out var v) && v is not null
            ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? fallback
            : fallback;

    /// <summary>Ports of a sheet in a form Bastion-owned. Direction normalized: in/out/io.</summary>
    public static List<SheetPortInfo> ReadPorts(SchematicDocument sheet)
    {
        var result = new List<SheetPortInfo>();
        foreach (var port in sheet.Components.Where(IsPort))
        {
            var name = Str(port, "name");
            // The value is used only when the "name" parameter is missing or blank.
            if (string.IsNullOrWhiteSpace(name)) name = port.Value; // legacy: name stored as the component value
            // When two ports have the same name, the first one wins and the rest are ignored.
            if (string.IsNullOrWhiteSpace(name) || result.Any(p => p.Name == name.Trim())) continue;
            result.Add(new SheetPortInfo(
                name.Trim(),
                Str(port, "direction", "io").Trim().ToLowerInvariant(),
                port.Pins.FirstOrDefault()?.ConnectedNetId));
        }
        return result;
    }

    /// New block for a freshly chosen sheet — Bastion fills the ports in itself.
    public static ComponentInstance CreateBlock(string id, string file, SchematicDocument sheet, Point2D position)
    {
        var block = new ComponentInstance
        {
            Id = id,
            DefinitionId = BlockDefinitionId,
            Name = "Hierarchical Sheet",
            CustomLabel = sheet.Metadata.Name,
            Value = Path.GetFileName(file),
            Position = position,
            ShowInternalLabel = false,
            Parameters = { ["file"] = file },
        };
        SyncPins(block, ReadPorts(sheet));
        return block;
    }

    /// <summary>Reconcile the block's pins with the sheet's current ports, keeping net
    /// connections of pins that still exist. Anchor f(pins): left column for inputs and
    /// bidirectional ports, right column for outputs, 20 units apart; height = max(60, max(column)*20+20).</summary>
    public static void SyncPins(ComponentInstance block, IReadOnlyList<SheetPortInfo> ports)
    {
        // ToDictionary throws on duplicate keys, so pin ids on the block must be unique.
        var old = block.Pins.ToDictionary(p => p.PinId, p => p.ConnectedNetId);
        block.Pins.Clear();
        var left = ports.Where(p => p.Direction != "out").ToList();
        var right = ports.Where(p => p.Direction == "out").ToList();
        void Place(List<SheetPortInfo> list, double x)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Pins in a column are centred on 0 and spaced 20 apart. Three ports give -20, 0
                // and 20; two give -10 and 10, which are unchanged by rounding.
                var y = (i - (list.Count - 1) / 2.0) * 20.0;
                var type = list[i].Direction switch
                {
                    "in" => ElectricalType.Input,
                    "out" => ElectricalType.Output,
                    _ => ElectricalType.Bidirectional,
                };
                block.Pins.Add(new PinInstance
                {
                    PinId = list[i].Name,
                    Name = list[i].Name,
                    ElectricalType = type,
                    RelativePosition = new Point2D(x, Math.Round(y)),
                    ConnectedNetId = old.TryGetValue(list[i].Name, out var net) ? net : null,
                });
            }
        }
        Place(left, -60);
        Place(right, 60);
        // For 3 inputs and 1 output the height is max(60, 3*20+20) = 80. A block with one or no
        // pins still gets 60.
        block.Parameters["boxHeight"] = Math.Max(60, Math.Max(left.Count, right.Count) * 20 + 20);
    }

    /// ------------------------------------------------------------------
    /// Flattening — expand sheet blocks into one board for simulation and layout.
    /// The ordinary nets of a sheet are renamed with the block prefix; each sheet port joins its
    /// inner net to the block's outer net on the pin of the same name.
    ///
    /// GND is special: every sheet net named GND or at 0 V is merged into the top-level
    /// ground (the first net named GND, else the first at 0 V; one is created if none exists).
    ///
    /// A power-like net (<power> or a nominal voltage) inside a sheet merges by name with
    /// the same-named power-like net on the Top, or with the first same-named power-like net
    /// of an earlier sheet. Global nets are unioned by name regardless of depth. Ordinary
    /// named nets don't unify at all. Recursion is capped at 8 levels and cycles are broken.
    /// A sheet that cannot be loaded is skipped with a message.
    /// The result is a new document; the source document is not modified.
    /// ------------------------------------------------------------------

    /// <summary>Is the net a global net (unifies by name through the entire design,
    /// independent of depth)? Two ways to say it:
    ///   - explicit: Net.IsGlobal;
    ///   - implicit: a name beginning with "@".
    /// </summary>
    public static bool IsGlobalNet(Net n) => n.IsGlobal || n.Name.TrimStart().StartsWith('@');

    private static string GlobalKey(string name) => '@' + name.Trim().TrimStart('@').ToUpperInvariant();

    /// True when the board has sheet blocks or repeated global nets and needs running through Flatten.
    public static bool NeedsFlattening(SchematicDocument doc)
        => HasSheets(doc) || HasDuplicateGlobals(doc);

    private static bool HasDuplicateGlobals(SchematicDocument doc)
        => doc.Nets.Where(IsGlobalNet)
                   .GroupBy(n => GlobalKey(n.Name))
                   .Any(g => g.Count() > 1);

    public static SchematicDocument Flatten(
        SchematicDocument doc,
        Func<string, SchematicDocument?> loader,
        List<string>? messages = null)
        => Flatten(doc, loader, messages ?? new List<string>(), [], 0);

    private static SchematicDocument Flatten(
        SchematicDocument doc,
        Func<string, SchematicDocument?> loader,
        List<string> messages,
        List<string> stack,
        int depth)
    {
        // A document with no blocks and no repeated globals is returned as the same instance, not
        // as a copy. This is also how recursion ends for leaf sheets.
        if (!HasSheets(doc) && !HasDuplicateGlobals(doc)) return doc;

        var flat = new SchematicDocument
        {
            Metadata = doc.Metadata,
            Settings = doc.Settings,
            Probes = doc.Probes,
            Annotations = doc.Annotations,
            PcbLayout = doc.PcbLayout,
        };
        var nets = new List<Net>(doc.Nets);
        var comps = new List<ComponentInstance>();
        var sets = new DisjointNets(); // union-find over net ids
        var byId = nets.ToDictionary(n => n.Id, n => n);
        var borrowed = new List<Net>(); // prefixed nets taken over from the sheets

        // Top-level ground: the first net named GND, otherwise the first net at 0 V.
        string? MasterNetId()
            => nets.FirstOrDefault(n => n.Name.Equals("GND", StringComparison.OrdinalIgnoreCase))?.Id
               ?? nets.FirstOrDefault(n => n.NominalVoltage is double v && v == 0)?.Id;

        // Global nets unify by name across the whole design (depth-independent) — before
        // sheets flatten, so that master-level globals claim their anchors first and every
        // sheet net carrying the same name joins master's anchor.
        var globalAnchor = new Dictionary<string, string>(); // key → canonical net id
        foreach (var g in nets.Where(IsGlobalNet).GroupBy(n => GlobalKey(n.Name)))
        {
            var group = g.ToList();
            // The first net of each name at this level is the anchor, and the others are unioned
            // into it. Sheet globals with that name join it later.
            globalAnchor[g.Key] = group[0].Id;
            for (int i = 1; i < group.Count; i++) sets.Union(group[0].Id, group[i].Id);
        }

        foreach (var c in doc.Components)
        {
            if (!IsBlock(c)) { comps.Add(c); continue; }
            var file = Str(c, "file");
            // The depth is checked before loading, so a sheet at the limit is never opened. Level
            // 0 is the top, so blocks are expanded at depths 0 to 7.
            if (depth >= 8) { messages.Add($"{c.Id}: sheet nesting is deeper than 8 levels, block skipped"); continue; }
            if (stack.Contains(file, StringComparer.OrdinalIgnoreCase)) { messages.Add($"{c.Id}: sheet '{file}' contains itself, block skipped"); continue; }
            var child = string.IsNullOrWhiteSpace(file) ? null : loader(file);
            // A blank file name is never passed to the loader and is reported as not loadable.
            if (child is null) { messages.Add($"{c.Id}: sheet file '{file}' could not be loaded, block skipped"); continue; }

            // Only the chain of ancestors is on the stack, so a file used by two sibling blocks is
            // allowed and only a sheet that reaches itself counts as a cycle.
            stack.Add(file);
            var flatChild = Flatten(child, loader, messages, stack, depth + 1);
            stack.RemoveAt(stack.Count - 1);
            string prefix = c.Id + "/";
            string P(string id) => prefix + id;
            // Each port joins its inner net to the block's outer net on the pin of the same name.
            var portNet = new Dictionary<string, string>(); // inner net id → outer net id
            foreach (var port in flatChild.Components.Where(IsPort))
            {
                var name = Str(port, "name");
                if (string.IsNullOrWhiteSpace(name)) name = port.Value;
                var innerNet = port.Pins.FirstOrDefault()?.ConnectedNetId;
                var outer = c.Pins.FirstOrDefault(p => p.PinId == name?.Trim())?.ConnectedNetId;
                if (innerNet is null || outer is null) continue;
                // The outer id stays unprefixed because it belongs to this document, while the
                // inner id is prefixed to match the renamed copy made below.
                sets.Union(outer, P(innerNet));
                portNet[innerNet] = outer;
            }

            // The ground is looked up again for every block because an earlier block may have
            // created it.
            var master = MasterNetId();
            // The child's ordinary nets are renamed with the block prefix; port components are dropped
            // from their nodes.
            foreach (var hn in flatChild.Nets)
            {
                var fn = new Net
                {
                    Id = P(hn.Id), Name = IsGlobalNet(hn) || hn.IsPower || hn.NominalVoltage is not null ? hn.Name : prefix + hn.Name, IsPower = hn.IsPower,
                    NominalVoltage = hn.NominalVoltage, Color = hn.Color,
                    IsGlobal = hn.IsGlobal, TraceWidthMm = hn.TraceWidthMm,
                    Nodes = [.. hn.Nodes.Where(n => !IsPortId(flatChild, n.ComponentId)).Select(n => new NetNode(P(n.ComponentId), n.PinId))],
                };
                borrowed.Add(fn);
                // GND and every net at 0 V join the top-level ground; it is created if missing.
                if (hn.Name.Equals("GND", StringComparison.OrdinalIgnoreCase) || (hn.NominalVoltage is double fv && fv == 0))
                {
                    if (master is null)
                    {
                        var gnd = new Net
                        {
                            Id = "GND", Name = "GND", NominalVoltage = 0, Color = "#64748b",
                        };
                        // Adding the created ground to "nets" lets later blocks find it through
                        // MasterNetId instead of creating a second "GND".
                        nets.Add(gnd);
                        byId[gnd.Id] = gnd;
                        master = gnd.Id;
                    }
                    sets.Union(master, fn.Id);
                    continue;
                }
                if (IsGlobalNet(hn))
                {
                    // A global merges by name with the anchor already known (master's or an
                    // earlier sheet's); otherwise it becomes the anchor for later ones.
                    var gkey = GlobalKey(hn.Name);
                    if (globalAnchor.TryGetValue(gkey, out var gm)) sets.Union(gm, fn.Id);
                    else globalAnchor[gkey] = fn.Id;
                    continue;
                }
                // Ordinary nets keep only their prefixed name and connect to the outside only
                // through ports.
                if (!hn.IsPower && hn.NominalVoltage is null) continue; // ordinary named net — a property of one board
                var key = hn.Name.Trim().ToUpperInvariant();
                if (key.Length == 0) continue;
                // A global key always starts with '@' and a power-like name that starts with '@'
                // is handled as global above, so a power key can only match an earlier power
                // anchor.
                if (globalAnchor.TryGetValue(key, out var am)) { sets.Union(am, fn.Id); continue; }
                // Among master's nets, take the first power-like net with the same name;
                // if there is none, this net becomes the anchor for later sheets.
                var masterNet = nets.FirstOrDefault(n =>
                    (n.IsPower || n.NominalVoltage is not null) &&
                    n.Name.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (masterNet is not null) sets.Union(masterNet.Id, fn.Id);
                // When the top level has no match, this sheet's net becomes the anchor. A later
                // sheet with the same name then joins it through the lookup above.
                globalAnchor[key] = masterNet?.Id ?? fn.Id;
            }

            foreach (var cc in flatChild.Components.Where(c => !IsPort(c)))
            {
                var cl = CloneComponent(cc);
                cl.Id = P(cc.Id);
                foreach (var pn in cl.Pins)
                    if (pn.ConnectedNetId is not null) pn.ConnectedNetId = P(pn.ConnectedNetId);
                comps.Add(cl);
            }
        }

        string GroupName(Net n) => sets.Find(n.Id);

        // Canonical root = the net that first appears in the list. Master's nets
        // come first, then the borrowed nets.
        var all = nets.Concat(borrowed).ToList();
        var flatNets = new List<Net>();
        // GroupBy keeps the order of first appearance, so group[0] is the earliest net of the
        // group in "all": a top-level net if there is one, otherwise the first sheet net that
        // reached it.
        foreach (var g in all.GroupBy(GroupName))
        {
            var group = g.ToList();
            var root = group[0];
            // A net that joined nothing goes into the result as the same object.
            if (group.Count == 1) { flatNets.Add(root); continue; }
            var merged = new Net
            {
                Id = root.Id, Name = root.Name,
                IsPower = group.Any(m => m.IsPower),
                NominalVoltage = group.Select(m => m.NominalVoltage).FirstOrDefault(v => v is not null),
                Color = root.Color, Segments = root.Segments, Junctions = root.Junctions,
                IsGlobal = group.Any(m => m.IsGlobal),
                TraceWidthMm = group.Select(m => m.TraceWidthMm).FirstOrDefault(v => v is not null),
            };
            // Nodes are deduplicated on the pair (component, pin), and the first occurrence is
            // kept.
            foreach (var n in group.SelectMany(m => m.Nodes))
                if (!merged.Nodes.Any(x => x.ComponentId == n.ComponentId && x.PinId == n.PinId)) merged.Nodes.Add(n);
            flatNets.Add(merged);
        }

        // The representative here is the same first net whose Id the merged net keeps, so
        // rewritten pins always point at a net that exists in the result.
        var repOf = new Dictionary<string, string>();
        foreach (var g in all.GroupBy(GroupName))
        {
            var rep = g.First().Id;
            foreach (var n in g) repOf[n.Id] = rep;
        }
        var topIds = new HashSet<string>(doc.Components.Select(c => c.Id));
        for (int i = 0; i < comps.Count; i++)
        {
            var c = comps[i];
            bool isClone = !topIds.Contains(c.Id); // clones have prefixed ids
            // Components whose nets all represent themselves are kept as they are and are never
            // cloned.
            if (!c.Pins.Any(p => p.ConnectedNetId is not null && repOf.TryGetValue(p.ConnectedNetId, out var r) && r != p.ConnectedNetId))
                continue;
            // Top-level components are shared with the source document, so they are
            // cloned before their pins are rewritten.
            if (!isClone) { c = CloneComponent(c); comps[i] = c; }
            foreach (var p in c.Pins)
            {
                if (p.ConnectedNetId is not null && repOf.TryGetValue(p.ConnectedNetId, out var rep))
                    p.ConnectedNetId = rep;
            }
        }

        flat.Components = comps;
        flat.Nets = flatNets;
        return flat;
    }

    private static bool IsPortId(SchematicDocument d, string componentId)
        => d.Components.Any(c => c.Id == componentId && IsPort(c));

    private static ComponentInstance CloneComponent(ComponentInstance c)
    {
        var clone = new ComponentInstance
        {
            Id = c.Id, DefinitionId = c.DefinitionId, Name = c.Name, CustomLabel = c.CustomLabel,
            Value = c.Value, Position = c.Position, Rotation = c.Rotation, MirrorX = c.MirrorX,
            MirrorY = c.MirrorY, LabelOffset = c.LabelOffset, ValueOffset = c.ValueOffset,
            ShowInternalLabel = c.ShowInternalLabel,
            Parameters = new Dictionary<string, object>(c.Parameters),
        };
        foreach (var p in c.Pins)
            clone.Pins.Add(new PinInstance
            {
                PinId = p.PinId, Name = p.Name, ElectricalType = p.ElectricalType,
                RelativePosition = p.RelativePosition, ConnectedNetId = p.ConnectedNetId,
            });
        return clone;
    }

    /// <summary>Disjoint-set over net ids: which nets got connected (by sheets and by port names).</summary>
    private sealed class DisjointNets
    {
        private readonly Dictionary<string, string> _parent = new();
        public string Find(string x)
        {
            if (!_parent.TryGetValue(x, out var p)) { _parent[x] = x; return x; }
            // Find compresses the path as it unwinds, so later lookups on the same id take one
            // step. An id never seen before becomes its own root.
            return p == x ? x : _parent[x] = Find(p);
        }
        public void Union(string a, string b)
        {
            var ra = Find(a); var rb = Find(b);
            // The root of the second argument goes under the root of the first. The id of the
            // merged net is not taken from this root; it comes from list order when the groups are
            // built.
            if (ra != rb) _parent[rb] = ra;
        }
    }
}
