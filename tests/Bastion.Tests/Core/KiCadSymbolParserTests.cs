using Bastion.Core.Library;

namespace Bastion.Tests.Core;

public class KiCadSymbolParserTests
{
    [Fact]
    public void EachSymbolIsOnePartWithItsOwnReferenceAndPins()
    {
        // The nested units R_0_1 and R_1_1 belong to their parent symbol. They do not become parts
        // of their own.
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

        // Parts keep the order in which they appear in the library.
        Assert.Equal(["R", "LED_Small"], parts.Select(p => p.Name));
        Assert.Equal(["R", "D"], parts.Select(p => p.ReferencePrefix));
        // The "~" pin name is kept as written.
        Assert.Equal(["~", "~"], parts[0].Pins.Select(p => p.Name));
        Assert.Equal(["K", "A"], parts[1].Pins.Select(p => p.Name));
        // A symbol with no Description property gets an empty string, not null.
        Assert.Equal(["Resistor (small)", ""], parts.Select(p => p.Description));
    }
}
