/*
 * Maps a component instance to a footprint, or to null when it has no physical package. The choice
 * depends on the lower-cased definition id and the pin count. Sheet blocks, ports and the listed
 * non-physical ids return null. Two-, three- and eight-pin parts get surface-mount packages by id
 * keyword, and any other count falls back to a header or a DIP. Each call builds a new footprint
 * with pad offsets relative to the part origin.
 */
using Bastion.Core.Models;

namespace Bastion.Core.Pcb;

/// <summary>
/// Pad geometry for common component packages. Schematic blocks get none and so never
/// appear in a layout.
/// </summary>
public static class FootprintLibrary
{
    /// <summary>
    /// A rectangular surface-mount pad of width w and height h centred at (x, y), created without a
    /// drill value.
    /// </summary>
    private static FootprintPad Smd(string n, double x, double y, double w, double h) =>
        new(n, x, y, w, h, PadShape.Rect);

    /// <summary>
    /// A round through-hole pad whose diameter sets both width and height, by default 1.7 with a
    /// 1.0 drill.
    /// </summary>
    private static FootprintPad Tht(string n, double x, double y, double dia = 1.7, double drill = 1.0) =>
        new(n, x, y, dia, dia, PadShape.Circle, drill);

    /// <summary>
    /// The pads mirror each other about the origin on the x axis, so a pitchHalf of 0.95 puts the
    /// pad centres 1.9 apart.
    /// </summary>
    public static Footprint TwoPad(string name, double pitchHalf, double w, double h, double courtW, double courtH) =>
        new()
        {
            Name = name,
            CourtyardWidth = courtW,
            CourtyardHeight = courtH,
            Pads = { Smd("1", -pitchHalf, 0, w, h), Smd("2", pitchHalf, 0, w, h) },
        };

    /// <summary>
    /// The three 0805 parts share one pad layout and differ only by name.
    /// </summary>
    public static Footprint Resistor0805() => TwoPad("R_0805_2012Metric", 0.95, 1.0, 1.35, 3.4, 1.9);
    public static Footprint Capacitor0805() => TwoPad("C_0805_2012Metric", 0.95, 1.0, 1.35, 3.4, 1.9);
    public static Footprint Led0805() => TwoPad("LED_0805_2012Metric", 0.95, 1.0, 1.35, 3.4, 1.9);
    /// <summary>
    /// A pitchHalf of 1.65 spaces the pad centres 3.3 apart.
    /// </summary>
    public static Footprint DiodeSod123() => TwoPad("D_SOD-123", 1.65, 0.9, 1.2, 4.6, 1.9);

    /// <summary>
    /// Pads 1 and 2 share the left column, 1.9 apart in y, and pad 3 sits alone on the right at y =
    /// 0.
    /// </summary>
    public static Footprint Sot23() => new()
    {
        Name = "SOT-23",
        CourtyardWidth = 3.6,
        CourtyardHeight = 2.9,
        Pads = { Smd("1", -1.1, -0.95, 1.0, 0.6), Smd("2", -1.1, 0.95, 1.0, 0.6), Smd("3", 1.1, 0, 1.0, 0.6) },
    };

    public static Footprint Soic8() => new()
    {
        Name = "SOIC-8_3.9x4.9mm_P1.27mm",
        CourtyardWidth = 7.4,
        CourtyardHeight = 5.4,
        // Pads 1-4 on the left land 1.27mm apart with the body's 1.905mm offset; 5-8 mirror them.
        Pads =
        {
            Smd("1", -2.7, 1.905, 1.55, 0.6), Smd("2", -2.7, 0.635, 1.55, 0.6),
            Smd("3", -2.7, -0.635, 1.55, 0.6), Smd("4", -2.7, -1.905, 1.55, 0.6),
            Smd("5", 2.7, -1.905, 1.55, 0.6), Smd("6", 2.7, -0.635, 1.55, 0.6),
            Smd("7", 2.7, 0.635, 1.55, 0.6), Smd("8", 2.7, 1.905, 1.55, 0.6),
        },
    };

    /// <summary>
    /// The courtyard height grows with the pin count, so 4 pins give 4 * 2.54 + 0.8 = 10.96.
    /// </summary>
    public static Footprint Header(int pins)
    {
        var fp = new Footprint
        {
            Name = $"PinHeader_1x{pins:00}_P2.54mm_Vertical",
            CourtyardWidth = 3.2,
            CourtyardHeight = pins * 2.54 + 0.8, // vertical column
        };
        // column centred on the part origin, pin 1 at the top
        for (var i = 0; i < pins; i++)
        {
            // The term (pins - 1) / 2 - i centres the column on the origin, so 3 pins land at y =
            // 2.54, 0 and -2.54.
            fp.Pads.Add(Tht((i + 1).ToString(), 0, ((pins - 1) / 2.0 - i) * 2.54));
        }
        return fp;
    }

    public static Footprint Dip(int pins, double rowSpacing = 7.62)
    {
        // This rounds up, so an odd count puts the extra pin on the left: 11 pins give 6 on the
        // left and 5 on the right.
        var rows = (pins + 1) / 2;
        var fp = new Footprint
        {
            Name = $"DIP-{pins}_W{rowSpacing:0.00}mm",
            CourtyardWidth = rowSpacing + 3.2,
            CourtyardHeight = rows * 2.54 + 0.8,
        };
        for (var i = 0; i < rows; i++) // left column, top-down from pin 1
        {
            fp.Pads.Add(Tht((i + 1).ToString(), -rowSpacing / 2, ((rows - 1) / 2.0 - i) * 2.54));
        }
        for (var i = 0; i < pins - rows; i++) // right column, bottom-up
        {
            // For rows = 4, pins 5 to 8 land at y = -3.81, -1.27, 1.27 and 3.81, level with pins 4
            // down to 1, so the numbering runs down the left column and back up the right.
            fp.Pads.Add(Tht((rows + i + 1).ToString(), rowSpacing / 2, (-(rows - 1) / 2.0 + i) * 2.54));
        }
        return fp;
    }

    /// <summary>
    /// Picks a footprint from the component's definition id and pin count.
    /// <c>null</c> means the instance has no physical package.
    /// </summary>
    public static Footprint? For(ComponentInstance comp)
    {
        // Non-physical symbols first, keyed off the component's definition id: sheet blocks
        // and ports, ground symbols, vehicle-dynamics drivers and probes.
        var defId = comp.DefinitionId.ToLowerInvariant();
        // These checks run before any keyword test, so blocks and ports return null whatever their
        // id is.
        if (SheetHierarchy.IsBlock(comp) || SheetHierarchy.IsPort(comp))
        {
            return null;
        }
        // The matching is by substring, so any id containing one of these words is treated as
        // non-physical.
        bool hasNoFootprint = defId.Contains("ground") || defId.Contains("vehicle_dynamics") ||
            defId.Contains("probe") || defId.EndsWith("std:gnd");
        if (hasNoFootprint)
        {
            return null;
        }

        var n = comp.Pins.Count;
        // Zero pins returns null because no header or DIP is built for it.
        if (n == 0)
        {
            return null;
        }
        // The tests run in order, so an id containing both resistor and capacitor gets the
        // resistor footprint, and an unmatched two-pin part gets a 2-pin header.
        if (n == 2)
        {
            if (defId.Contains("resistor") || defId.Contains("inductor") || defId.Contains("fuse"))
            {
                return Resistor0805();
            }
            if (defId.Contains("capacitor"))
            {
                return Capacitor0805();
            }
            if (defId.Contains("led"))
            {
                return Led0805();
            }
            // Ids containing zener_source skip the SOD-123 and fall through to the header.
            if (defId.Contains("diode") && !defId.Contains("zener_source"))
            {
                return DiodeSod123();
            }
            return Header(2);
        }
        // Three-pin parts without a transistor keyword fall through to the header fallback below.
        if (n == 3 && (defId.Contains("bjt") || defId.Contains("npn") || defId.Contains("pnp") ||
            defId.Contains("mosfet") || defId.Contains("nmos") || defId.Contains("pmos") || defId.Contains("transistor")))
        {
            return Sot23();
        }
        if (n == 8 && (defId.Contains("opamp") || defId.Contains("op_amp") || defId.Contains("555") ||
            defId.Contains("timer") || defId.Contains("lm358")))
        {
            return Soic8();
        }
        // Above 10 pins, an odd count is rounded up to an even one for a 15.24-wide DIP, so 13
        // pins give a DIP-14 with 7 pads per column. Counts of 10 or fewer, including unmatched 3-
        // and 8-pin parts, become a single-column header.
        return n > 10 ? Dip(n % 2 == 0 ? n : n + 1, 15.24) : Header(n);
    }
}
