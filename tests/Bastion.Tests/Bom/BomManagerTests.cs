/*
 * Checks that BomManager turns a schematic's catalog parts into grouped bill-of-materials lines,
 * fills in footprint, part number and price from catalog data, summarises the lines and writes
 * three CSV layouts. Each test builds a SchematicDocument from standard-library instances, calls
 * GenerateBom and then reads the lines by index, so the assertions depend on the order in which
 * the lines come back.
 */
using Bastion.Core.Bom;
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.Tests.Bom;

public class BomManagerTests
{
    /// <summary>
    /// Creates an instance from the standard catalog entry and overrides its value; because of the
    /// null-forgiving operator, an unknown id fails here with an exception rather than later in an
    /// assertion.
    /// </summary>
    private static ComponentInstance Part(string defId, string id, string value)
    {
        var c = StandardLibraryCatalog.FindById(defId)!.CreateInstance(id, new Point2D(0, 0));
        c.Value = value;
        return c;
    }

    [Fact]
    public void GenerateBom_GroupsCatalogParts_AndExportsDistributorCsv()
    {
        var doc = new SchematicDocument
        {
            Components =
            {
                Part("std:resistor", "R10", "10k"), Part("std:resistor", "R2", "10k"),
                Part("std:resistor", "R1", "10k"), Part("std:resistor", "R3", "4.7k"),
                Part("std:capacitor", "C2", "100nF"), Part("std:capacitor", "C1", "100nF"),
                Part("std:ne555", "U1", "NE555"),
            }
        };
        var bom = new BomManager();

        var lines = bom.GenerateBom(doc);

        // Parts with the same definition and value share one line, so the 4.7k resistor stays
        // apart from the 10k ones; designators are expected in numeric order (R2 before R10), and
        // lines are expected in the order capacitors, resistors, timer.
        Assert.Equal(new[] { "C1, C2", "R1, R2, R10", "R3", "U1" }, lines.Select(l => l.Designators));
        var r = lines[1];
        // Three 10k resistors with an extended price of 0.036 mean a unit price of 0.012, which is
        // the figure the generic CSV row shows.
        Assert.Equal((3, "0805 (2012 Metric)", "RC0805FR-0710KL", 0.036m), (r.Quantity, r.Footprint, r.Mpn, r.ExtendedPrice));
        Assert.Equal(("SOIC-8", "NE555P", 0.45m), (lines[3].Footprint, lines[3].Mpn, lines[3].UnitPrice));
        var summary = bom.CalculateSummary(lines);
        // Four lines cover seven placed parts: 2 capacitors, 3 + 1 resistors and 1 timer.
        Assert.Equal((4, 7), (summary.TotalLineItems, summary.TotalComponents));

        // Each export is checked only by a substring: DigiKey puts the quantity before the part
        // number and Mouser after it, and the generic row starts with the line number 2.
        Assert.Contains("3,\"RC0805FR-0710KL\",\"R1, R2, R10\"", bom.ExportDigiKeyCsv(lines));
        Assert.Contains(",\"RC0805FR-0710KL\",3,\"R1, R2, R10\"", bom.ExportMouserCsv(lines));
        Assert.Contains("2,\"R1, R2, R10\",3,\"Resistor\",\"10k\",\"0805 (2012 Metric)\",\"RC0805FR-0710KL\",\"Yageo\",0.012,0.04,\"Active\"", bom.ExportGenericCsv(lines));
    }

    [Fact]
    public void AnOledIsNotMatchedAsAnLed()
    {
        // The OLED's definition id contains the letters "led", so this checks that the module gets
        // display data rather than the green LED's part number and footprint.
        var doc = new SchematicDocument { Components = { Part("std:led_green", "D1", "Green"), Part("std:oled_ssd1306", "DISP1", "SSD1306") } };

        var lines = new BomManager().GenerateBom(doc);

        Assert.Equal(("APT2012SGC (Green 0805)", "0805 LED SMD"), (lines[0].Mpn, lines[0].Footprint));
        Assert.Equal(("SSD1306-0.96", 3.75m, "4-Pin I2C Header (2.54mm)"), (lines[1].Mpn, lines[1].UnitPrice, lines[1].Footprint));
    }
}
