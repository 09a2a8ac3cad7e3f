/*
 * Tests KiCadSymbolParser.ParseSymbols on both library formats it reads: the S-expression
 * "kicad_symbol_lib" format and the legacy "EESchema-LIBRARY" text format. Each test checks the
 * parts that come out, together with their names, reference prefixes, descriptions, pin names and
 * electrical types.
 */
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.Tests.Core;

public class KiCadSymbolParserTests
{
    [Fact]
    public void EachSymbolIsOnePartWithItsOwnReferenceAndPins()
    {
        // The nested "_0_1" and "_1_1" symbols hold each part's graphics and pins. The expected
        // two parts show that they fold into their parent symbol rather than becoming parts of
        // their own.
        const string lib = """
            (kicad_symbol_lib (version 20231120) (generator "kicad_symbol_editor")
              (symbol "R" (property "Reference" "R") (property "Description" "Resistor (small)")
                (symbol "R_0_1" (rectangle (start -1.016 -2.54) (end 1.016 2.54)))
                (symbol "R_1_1"
                  (pin passive line (at 0 3.81 270) (length 1.27) (name "~") (number "1"))
                  (pin passive line (at 0 -3.81 90) (length 1.27) (name "~") (number "2"))))
              (symbol "LED_Small" (property "Reference" "D")
                (symbol "LED_Small_0_1" (polyline (pts (xy -0.762 -1.016) (xy -0.762 1.016))))
                (symbol "LED_Small_1_1"
                  (pin passive line (at -2.54 0 0) (length 1.778) (name "K") (number "1"))
                  (pin passive line (at 2.54 0 180) (length 1.778) (name "A") (number "2")))))
            """;

        var parts = KiCadSymbolParser.ParseSymbols(lib);

        Assert.Equal(["R", "LED_Small"], parts.Select(p => p.Name));
        Assert.Equal(["R", "D"], parts.Select(p => p.ReferencePrefix));
        // The "~" pin name is kept as it is, not turned into an empty name.
        Assert.Equal(["~", "~"], parts[0].Pins.Select(p => p.Name));
        Assert.Equal(["K", "A"], parts[1].Pins.Select(p => p.Name));
        // LED_Small has no Description property, so its description is an empty string and not
        // null.
        Assert.Equal(["Resistor (small)", ""], parts.Select(p => p.Description));
    }

    [Fact]
    public void LegacyLibraryKeepsUnnamedAndTriStatePinsWithTheirElectricalTypes()
    {
        // On each X line the fields are pin name, number, position, length, orientation and text
        // sizes, then unit and convert, and last a one-letter electrical type.
        const string lib = """
            EESchema-LIBRARY Version 2.4
            DEF LM7805 U 0 40 Y Y 1 F N
            DRAW
            X VI 1 -300 0 100 R 50 50 1 1 W
            X GND 2 0 -300 100 U 50 50 1 1 w
            X ~ 3 300 0 100 L 50 50 1 1 P
            X EN 4 0 300 100 D 50 50 1 1 T
            ENDDRAW
            ENDDEF
            """;

        var pins = Assert.Single(KiCadSymbolParser.ParseSymbols(lib)).Pins;

        Assert.Equal(["VI", "GND", "~", "EN"], pins.Select(p => p.Name));
        // Upper-case W and lower-case w both give PowerIn, and the tri-state T is kept as Output.
        Assert.Equal([ElectricalType.PowerIn, ElectricalType.PowerIn, ElectricalType.Passive, ElectricalType.Output], pins.Select(p => p.ElectricalType));
    }
}
