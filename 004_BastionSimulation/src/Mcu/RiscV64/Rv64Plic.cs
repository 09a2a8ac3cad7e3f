/*
 * Routes level-triggered device lines to per-hart machine and supervisor external-interrupt flags.
 * Devices call SetLine, and changes to lines, priorities, enables, thresholds or claim state rerun
 * Update, which asks Best for each context and sets ExternalM and ExternalS on the owning hart
 * (context c belongs to hart c/2). Reading a claim register takes the winning source, which hides
 * it from Best and the pending bits until a complete write clears its claimed flag.
 */
namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// SiFive PLIC: 96 level sources by default, priority/enable/threshold/claim-complete per context. Context per
/// hart: 2*hart = M, 2*hart+1 = S. Ties in priority go to the lowest source id.
/// </summary>
public sealed class Rv64Plic : IRv64Device
{
    public const int Sources = 96;
    private readonly IReadOnlyList<Rv64Cpu> _harts;
    private readonly uint[] _priority;
    private readonly bool[] _line;
    private readonly bool[] _claimed;
    private readonly int _sources;
    /// <summary>
    /// Source s is bit s&amp;31 of word s&gt;&gt;5.
    /// </summary>
    private readonly uint[][] _enable;  // [context][source/32]
    private readonly uint[] _threshold;
    private readonly int _contexts;

    public Rv64Plic(Rv64Cpu cpu) : this([cpu])
    {
    }

    public Rv64Plic(IReadOnlyList<Rv64Cpu> harts, int sources = Sources)
    {
        _harts = harts;
        _sources = sources;
        _priority = new uint[sources];
        _line = new bool[sources];
        _claimed = new bool[sources];
        _contexts = harts.Count * 2;
        _enable = new uint[_contexts][];
        // At least three words are kept, so all 96 default ids fit; for example 40 sources gives
        // (40+31)>>5 = 2, raised to 3.
        for (var c = 0; c < _contexts; c++) _enable[c] = new uint[Math.Max(3, (sources + 31) >> 5)];
        _threshold = new uint[_contexts];
    }

    public void SetLine(int source, bool level)
    {
        // Id 0 is reserved because Best and claim use 0 to mean no interrupt.
        if (source <= 0 || source >= _sources) return;
        _line[source] = level;
        Update();
    }

    /// <summary>The highest-priority pending+enabled source for this context; a source already
    /// claimed (being serviced) must not be re-claimed before it is completed, or a spec claim/complete driver could claim the same IRQ twice.</summary>
    private int Best(int context)
    {
        var best = 0;
        var bestPrio = 0u;
        for (var s = 1; s < _sources; s++)
        {
            if (!_line[s] || _claimed[s]) continue;
            if (((_enable[context][s >> 5] >> (s & 31)) & 1) == 0) continue;
            // Priority must strictly exceed the threshold, so a priority-0 source never fires.
            if (_priority[s] <= _threshold[context]) continue;
            // Strict greater-than keeps the earlier source on ties: sources 3 and 5 at priority 2
            // yield 3.
            if (_priority[s] > bestPrio) { best = s; bestPrio = _priority[s]; }
        }

        return best;
    }

    private void Update()
    {
        for (var h = 0; h < _harts.Count; h++)
        {
            _harts[h].ExternalM = Best(2 * h) != 0;
            _harts[h].ExternalS = Best(2 * h + 1) != 0;
        }
    }

    public ulong Read(ulong offset, int size)
    {
        if (offset < 0x1000)  // priority[source]
        {
            var s = (int)(offset >> 2);
            return s < _sources ? _priority[s] : 0u;
        }

        if (offset >= 0x1000 && offset < 0x1080)  // pending bits
        {
            var word = (int)((offset - 0x1000) >> 2);
            uint pend = 0;
            for (var b = 0; b < 32; b++)
            {
                var s = word * 32 + b;
                // Claimed sources read as not pending, even while their line is still high.
                if (s > 0 && s < _sources && _line[s] && !_claimed[s]) pend |= 1u << b;
            }

            return pend;
        }

        // Offset 0x2084 gives context 1, word 1, which holds the enable bits of sources 32 to 63.
        if (offset >= 0x2000 && offset < (ulong)(0x2000 + _contexts * 0x80))
        {
            // Each context has a 0x80-byte enable block; only the words that cover the sources
            // exist, at least three (96 sources).
            var ctx = (int)((offset - 0x2000) / 0x80);
            var word = (int)(((offset - 0x2000) % 0x80) >> 2);
            return word < _enable[ctx].Length ? _enable[ctx][word] : 0u;
        }

        if (offset >= 0x200000)
        {
            // Each context owns a 4 KiB page at 0x200000 + 0x1000*ctx: offset 0 is the threshold
            // and 4 is claim/complete, so 0x201004 is hart 0's S-mode claim.
            var ctx = (int)((offset - 0x200000) >> 12);
            var reg = (offset - 0x200000) & 0xFFF;
            if (ctx >= _contexts) return 0;
            if (reg == 0) return _threshold[ctx];
            if (reg == 4)  // claim
            {
                var claimed = Best(ctx);
                if (claimed != 0)
                {
                    _claimed[claimed] = true;
                    // Update after claiming drops the hart flag when no other source still
                    // qualifies.
                    Update();
                }

                return (ulong)claimed;
            }
        }

        return 0;
    }

    public void Write(ulong offset, int size, ulong value)
    {
        if (offset < 0x1000)
        {
            var s = (int)(offset >> 2);
            // Priorities keep only the low three bits (0 to 7), and writes to source 0 are
            // ignored.
            if (s > 0 && s < _sources) _priority[s] = (uint)value & 7;
            Update();
            return;
        }

        if (offset >= 0x2000 && offset < (ulong)(0x2000 + _contexts * 0x80))
        {
            var ctx = (int)((offset - 0x2000) / 0x80);
            var word = (int)(((offset - 0x2000) % 0x80) >> 2);
            if (word < _enable[ctx].Length) _enable[ctx][word] = (uint)value;
            Update();
            return;
        }

        if (offset >= 0x200000)
        {
            var ctx = (int)((offset - 0x200000) >> 12);
            var reg = (offset - 0x200000) & 0xFFF;
            if (ctx >= _contexts) return;
            if (reg == 0) { _threshold[ctx] = (uint)value & 7; Update(); return; }
            if (reg == 4)  // complete — releases a previously claimed source
            {
                var id = (int)value;
                // Completion clears the flag for any valid id, whichever context claimed it, then
                // Update may raise the source again if its line is still high.
                if (id > 0 && id < _sources) _claimed[id] = false;
                Update();
            }
        }
    }
}
