using System.Text;
using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Firmware;

/// <summary>
/// Intel HEX records both ways for the code editor: one record from bytes, the data records of a
/// text, and a whole image written out as the records a programmer reads back.
/// </summary>
public static class IntelHexParser
{
    /// <summary>One record, ":LLAAAATT" + data + checksum (two's complement of the byte sum).</summary>
    public static string CreateRecord(int address, int type, byte[] data)
    {
        var sb = new StringBuilder(":");
        int sum = data.Length + (address >> 8 & 0xFF) + (address & 0xFF) + type;
        sb.Append($"{data.Length:X2}{address & 0xFFFF:X4}{type:X2}");
        foreach (var b in data) { sb.Append($"{b:X2}"); sum += b; }
        sb.Append($"{-sum & 0xFF:X2}");
        return sb.ToString();
    }

    /// <summary>The data records of a text, one segment each at its absolute address; throws
    /// FormatException on a bad record.</summary>
    public static List<RvSegment> ParseHex(string text) => RvImage.ParseHexRecords(text, out _);

    /// <summary>An image as HEX text: 16-byte data records, an extended linear address record
    /// wherever the upper 16 bits change, the entry as a start linear address, then end of file.</summary>
    public static string ToHex(RvImage image)
    {
        var sb = new StringBuilder();
        uint upper = 0;
        foreach (var seg in image.Segments)
            for (int i = 0; i < seg.Data.Length;)
            {
                uint address = seg.Address + (uint)i;
                if (address >> 16 != upper)
                {
                    upper = address >> 16;
                    sb.Append(CreateRecord(0, 4, [(byte)(upper >> 8), (byte)upper])).Append('\n');
                }
                // A record never crosses a 64 KiB boundary, so its 16-bit offset stays in range.
                int n = (int)Math.Min(Math.Min(16, seg.Data.Length - i), 0x10000 - (address & 0xFFFF));
                sb.Append(CreateRecord((int)(address & 0xFFFF), 0, seg.Data.AsSpan(i, n).ToArray())).Append('\n');
                i += n;
            }
        if (image.HasEntry)
            sb.Append(CreateRecord(0, 5, [(byte)(image.Entry >> 24), (byte)(image.Entry >> 16), (byte)(image.Entry >> 8), (byte)image.Entry])).Append('\n');
        sb.Append(CreateRecord(0, 1, [])).Append('\n');
        return sb.ToString();
    }
}
