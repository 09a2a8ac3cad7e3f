using System.Numerics;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.Sketch;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

public sealed partial class Rp2040Soc
{
    /// <summary>Two-character tags of the ROM routines this model implements; routine n traps with `bkpt 0xE0 + n`.</summary>
    private static readonly (char a, char b)[] RomFunctions =
    [
        ('L', 'U'), ('P', '3'), ('R', '3'), ('L', '3'), ('T', '3'), ('M', 'S'), ('S', '4'), ('M', 'C'),
        ('C', '4'), ('U', 'B'), ('I', 'F'), ('E', 'X'), ('R', 'E'), ('R', 'P'), ('F', 'C'), ('C', 'X'),
    ];

    /// <summary>Implements a ROM routine a sketch calls. False means the routine is not implemented.</summary>
    internal bool RomCall(int n)
    {
        ArmCpu cpu = Cpu;
        // R is the live register file: writing r[0] sets the value the routine returns once the
        // stub's bx lr runs.
        var r = cpu.R;
        switch (n)
        {
            case 0: // rom_func_lookup: r0 table, r1 two-char code
                // The result is the stub address with its Thumb bit set, or 0 when the code is not
                // in the table.
                r[0] = LookupInRom(r[0], r[1]);
                return true;
            case 1: r[0] = (uint)BitOperations.PopCount(r[0]); return true;
            case 2: { var x = r[0]; uint rev = 0; for (var i = 0; i < 32; i++) { rev = (rev << 1) | (x & 1); x >>= 1; } r[0] = rev; return true; }
            case 3: r[0] = (uint)BitOperations.LeadingZeroCount(r[0]); return true;
            // Zero gives 32 here, which is the value written for that case.
            case 4: r[0] = r[0] == 0 ? 32u : (uint)BitOperations.TrailingZeroCount(r[0]); return true;
            case 5: case 6: // memset, memset4: byte fill
                // The count in r[2] is a byte count even for memset4; writes to unmapped addresses
                // are dropped one byte at a time.
                for (uint i = 0; i < r[2]; i++) Bus.TryWrite(r[0] + i, 1, r[1] & 0xFF);
                return true;
            case 7: case 8: // memcpy, memcpy44: forward byte copy
                // The copy runs forward, so with overlapping ranges and the destination above the
                // source, bytes already copied are read again.
                for (uint i = 0; i < r[2]; i++) if (Bus.TryRead(r[1] + i, 1, out var v)) Bus.TryWrite(r[0] + i, 1, v);
                return true;
            case 9: // reset to USB boot: the core stops
                cpu.Halted = true;
                return true;
            case 10: case 11: case 14: case 15: // flash interface housekeeping; the flash here is plain memory
                return true;
            case 12: // flash_range_erase: r0 = flash offset, r1 = byte count; erased flash reads all ones
                {
                    // The length is capped at 16 MB; the array is built at full length and Load is
                    // left to cut it to the flash window.
                    var erased = new byte[Math.Max(0, (int)Math.Min(r[1], 16u << 20))];
                    Array.Fill(erased, (byte)0xFF);
                    Bus.Load(XipBase + r[0], erased, 0, -1);
                    return true;
                }
            case 13: // flash_range_program: r0 = flash offset, r1 = source, r2 = byte count.
                {
                    var n2 = Math.Min(r[2], 16u << 20);
                    // Peek returning null means the range is not wholly inside one memory, and
                    // then the call does nothing.
                    var flash = Bus.Peek(XipBase + r[0], (int)n2);
                    if (flash == null) return true;
                    // Each source byte is ANDed into flash, so a bit that is already 0 stays 0
                    // until it is erased.
                    for (uint i = 0; i < n2; i++) if (Bus.TryRead(r[1] + i, 1, out var v)) flash[i] &= (byte)v; // programming only clears bits
                    Bus.Load(XipBase + r[0], flash, 0, -1);
                    return true;
                }
            default: return false;
        }
    }

    private uint LookupInRom(uint table, uint code)
    {
        // Four bytes per entry: the two-character tag halfword, then the routine's address halfword. A zero tag ends
        // the table.
        for (var i = 0; i < 64; i++)
        {
            // A failed read ends the search the same way as a zero tag.
            if (!Bus.TryRead(table + (uint)(4 * i), 2, out var tag) || tag == 0) return 0;
            // Only the low halfword of code is compared, so the upper bits of r1 are ignored.
            if (tag == (code & 0xFFFF)) { Bus.TryRead(table + (uint)(4 * i) + 2, 2, out var off); return off; }
        }
        // The search gives up after 64 entries even when no zero tag was found.
        return 0;
    }
}
