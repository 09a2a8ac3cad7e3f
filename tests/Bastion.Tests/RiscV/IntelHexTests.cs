/*
 * Checks the Intel HEX reader and writer against the editor's blink template: the records parse
 * into one image segment at 0x20400000 with its entry point, and writing that image out gives back
 * the same lines, while malformed records throw FormatException.
 */
using Bastion.Simulation.Firmware;
using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Tests.RiscV;

public class IntelHexTests
{
    // The editor's blink template as GNU objcopy writes it: four records at 0x20400000, the
    // start address and end of file.
    private const string Hex = """
        :0200000420409A
        :100000003741008037240110370320002324640087
        :1000100023266400EF00000123260400EF00800087
        :100020006FF01FFFB7930000938303CA9383F3FF1E
        :08003000E39E03FE678000005F
        :040000052040000097
        :00000001FF
        """;

    [Fact]
    public void HexBecomesAnImageAndGoesBackToTheSameRecords()
    {
        var image = RvImage.FromIntelHex(Hex);
        var seg = Assert.Single(image.Segments);
        Assert.Equal(0x2040_0000u, seg.Address);
        // The four data records hold 16, 16, 16 and 8 bytes, giving 56.
        Assert.Equal(56, image.TotalBytes);
        Assert.True(image.HasEntry);
        Assert.Equal(0x2040_0000u, image.Entry);
        Assert.Equal(4, IntelHexParser.ParseHex(Hex).Count);

        string back = IntelHexParser.ToHex(image);
        // Each line of the constant is trimmed of its indentation before it is compared with the
        // written text.
        Assert.Equal(Hex.Split('\n').Select(l => l.Trim()), back.TrimEnd().Split('\n'));
    }

    [Theory]
    [InlineData(":08003000E39E03FE6780000060")] // checksum
    [InlineData(":08003000E39E03FE5F")]         // cut short
    [InlineData("0200000420409A")]              // no colon
    [InlineData(":02000004ZZ409A")]             // not hex
    public void BadRecordRaisesFormatException(string record) =>
        Assert.Throws<FormatException>(() => RvImage.FromIntelHex(record));
}
