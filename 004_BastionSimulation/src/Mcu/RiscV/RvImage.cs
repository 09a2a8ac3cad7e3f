using System.Buffers.Binary;
using System.Globalization;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// A firmware image as the loader sees it: segments of bytes at absolute addresses and an
/// optional entry point. Read from Intel HEX, ELF32 or a raw binary, or built by the assembler;
/// the ARM and AVR cores load the same shape.
/// </summary>
public sealed class RvImage
{
    public List<RvSegment> Segments { get; } = new();
    public uint Entry { get; set; }
    public bool HasEntry { get; set; }
    public int TotalBytes => Segments.Sum(s => s.Data.Length);

    /// <summary>Appends bytes, joining them to the segment they continue.</summary>
    public void Add(uint address, byte[] data)
    {
        if (data.Length == 0) return;
        var last = Segments.Count > 0 ? Segments[^1] : null;
        if (last != null && last.Address + (uint)last.Data.Length == address)
            Segments[^1] = new RvSegment(last.Address, [.. last.Data, .. data]);
        else
            Segments.Add(new RvSegment(address, data));
    }

    public static RvImage FromBinary(byte[] data, uint baseAddress)
    {
        var image = new RvImage();
        image.Add(baseAddress, data);
        return image;
    }

    /// <summary>Contiguous data records become one segment; a start-address record sets the entry.</summary>
    public static RvImage FromIntelHex(string text)
    {
        var image = new RvImage();
        var records = ParseHexRecords(text, out uint? entry);
        // Runs are gathered before a segment is made, so a large file is copied once, not per record.
        for (int i = 0; i < records.Count;)
        {
            uint start = records[i].Address, next = start;
            var run = new List<byte>();
            for (; i < records.Count && records[i].Address == next; i++)
            {
                run.AddRange(records[i].Data);
                next += (uint)records[i].Data.Length;
            }
            image.Add(start, run.ToArray());
        }
        if (entry is uint e) { image.Entry = e; image.HasEntry = true; }
        return image;
    }

    /// <summary>
    /// The data records of an Intel HEX text, each at its absolute address (types 02 and 04 move
    /// the base; 03 and 05 name the entry). Throws FormatException, naming the line, on a bad
    /// record or checksum.
    /// </summary>
    internal static List<RvSegment> ParseHexRecords(string text, out uint? entry)
    {
        var records = new List<RvSegment>();
        uint upper = 0;
        entry = null;
        var lines = text.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n].Trim();
            if (line.Length == 0) continue;
            string where = $"Intel HEX line {n + 1}";
            if (line[0] != ':' || line.Length < 11 || (line.Length - 1) % 2 != 0)
                throw new FormatException($"{where}: not a record (':' followed by pairs of hex digits)");
            var bytes = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
                if (!byte.TryParse(line.AsSpan(1 + 2 * i, 2), NumberStyles.HexNumber, null, out bytes[i]))
                    throw new FormatException($"{where}: '{line.Substring(1 + 2 * i, 2)}' is not hex");
            int count = bytes[0];
            if (bytes.Length != count + 5) throw new FormatException($"{where}: the length byte says {count} data bytes, the record has {bytes.Length - 5}");
            if (bytes.Aggregate(0, (sum, b) => sum + b) % 256 != 0) throw new FormatException($"{where}: checksum mismatch");
            uint offset = (uint)(bytes[1] << 8 | bytes[2]);
            var data = bytes.AsSpan(4, count);
            switch (bytes[3])
            {
                case 0x00: records.Add(new RvSegment(upper + offset, data.ToArray())); break;
                case 0x01: return records;
                case 0x02 when count == 2: upper = (uint)(data[0] << 8 | data[1]) << 4; break;
                case 0x03 when count == 4: entry = ((uint)(data[0] << 8 | data[1]) << 4) + (uint)(data[2] << 8 | data[3]); break;
                case 0x04 when count == 2: upper = (uint)(data[0] << 8 | data[1]) << 16; break;
                case 0x05 when count == 4: entry = BinaryPrimitives.ReadUInt32BigEndian(data); break;
                default: throw new FormatException($"{where}: record type {bytes[3]:X2} with {count} data bytes is not valid");
            }
        }
        return records;
    }

    /// <summary>
    /// The PT_LOAD segments of a little-endian ELF32 file at their load (physical) addresses, so
    /// initialised data lands in flash where the startup code copies it from.
    /// </summary>
    public static RvImage FromElf(byte[] elf, ushort eMachine)
    {
        if (elf.Length < 52 || elf[0] != 0x7F || elf[1] != 'E' || elf[2] != 'L' || elf[3] != 'F')
            throw new FormatException("not an ELF file");
        if (elf[4] != 1 || elf[5] != 1) throw new FormatException("only little-endian 32-bit ELF files can be loaded");
        var span = elf.AsSpan();
        ushort machine = BinaryPrimitives.ReadUInt16LittleEndian(span[18..]);
        if (machine != eMachine) throw new FormatException($"the ELF file is for machine {machine}, this chip needs {eMachine}");
        uint phoff = BinaryPrimitives.ReadUInt32LittleEndian(span[28..]);
        int phentsize = BinaryPrimitives.ReadUInt16LittleEndian(span[42..]);
        int phnum = BinaryPrimitives.ReadUInt16LittleEndian(span[44..]);
        var image = new RvImage { Entry = BinaryPrimitives.ReadUInt32LittleEndian(span[24..]), HasEntry = true };
        for (int i = 0; i < phnum; i++)
        {
            long at = phoff + (long)i * phentsize;
            if (at + 32 > elf.Length) throw new FormatException("the ELF program header table is cut short");
            var ph = span[(int)at..];
            if (BinaryPrimitives.ReadUInt32LittleEndian(ph) != 1) continue; // PT_LOAD only
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(ph[4..]);
            uint paddr = BinaryPrimitives.ReadUInt32LittleEndian(ph[12..]);
            uint filesz = BinaryPrimitives.ReadUInt32LittleEndian(ph[16..]);
            if (filesz == 0) continue;
            if ((long)offset + filesz > elf.Length) throw new FormatException("an ELF segment runs past the end of the file");
            image.Segments.Add(new RvSegment(paddr, span.Slice((int)offset, (int)filesz).ToArray()));
        }
        return image;
    }
}
