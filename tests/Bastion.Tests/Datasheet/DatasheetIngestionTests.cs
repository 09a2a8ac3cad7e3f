using Bastion.Core.Datasheet;
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.Tests.Datasheet;

public class DatasheetIngestionTests
{
    private const string Sheet = """
        Device: BME280
        Manufacturer: Bosch Sensortec
        Package: LGA-8
        Interface: I2C (Address 0x76)
        Pinout Description:
        Pin 1: GND (Ground)
        Pin 2: CSB (Chip Select)
        Pin 3: SDI (I2C SDA)
        Pin 4: SCK (I2C SCL)
        Pin 5: SDO (SPI MISO)
        Pin 6: VDDIO (Digital Supply)
        Pin 7: GND (Ground)
        Pin 8: VDD (Analog Supply)
        """;

    [Fact]
    public void PinTable_BecomesComponent_AndEdaModImportsBack()
    {
        var module = DatasheetIngestionParser.ParseDatasheetText(Sheet);
        var def = module.ToComponentDefinition();

        Assert.Equal(("BME280", "LGA-8"), (module.Name, module.Package));
        Assert.Equal(new[] { "GND", "CSB", "SDI", "SCK", "SDO", "VDDIO", "GND", "VDD" }, def.Pins.Select(p => p.Name));
        Assert.Equal(ElectricalType.Bidirectional, def.Pins[2].ElectricalType);
        Assert.Equal("Ground", module.Pins[0].Description);

        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, module.Name.ToLowerInvariant() + ".edamod");
            File.WriteAllText(path, module.SerializeToEdaMod());

            var imported = new ExternalComponentImporter().ImportFile(path);

            Assert.True(imported.Success, imported.Error);
            var back = imported.Definition!;
            Assert.Equal(def.Id, back.Id);
            Assert.Equal(def.Pins.Select(p => (p.PinId, p.Name, p.ElectricalType, p.RelativePosition)),
                         back.Pins.Select(p => (p.PinId, p.Name, p.ElectricalType, p.RelativePosition)));
            Assert.Equal("LGA-8", back.DefaultParameters["package"]);
        }
        finally { dir.Delete(true); }
    }
}
