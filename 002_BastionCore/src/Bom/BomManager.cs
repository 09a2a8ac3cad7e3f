using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Bastion.Core.Models;

namespace Bastion.Core.Bom;

/// <summary>
/// Deterministic Bill of Materials compiler aggregating circuit schematic components into manufacturing-ready procurement lists.
/// Supports natural designator sorting (U1, R1, R2, R10) and export compatibility with major electronics distributors.
/// </summary>
public class BomManager
{
    /// <summary>
    /// Unused in this file; the comparer declares its own copy of the same pattern. The pattern is
    /// anchored only at the start, so "R10A" matches as "R" plus 10 and the trailing text is
    /// ignored.
    /// </summary>
    private static readonly Regex DesignatorRegex = new(@"^([A-Za-z]+)(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Aggregates individual electronic components into a grouped Bill of Materials (BOM).
    /// Groups matching components by Name, Value, Footprint, and MPN, sorting designators naturally.
    /// </summary>
    public List<BomLineItem> GenerateBom(SchematicDocument document)
    {
        // A null document, null component list or empty list all produce an empty BOM rather than
        // throwing.
        if (document == null || document.Components == null || document.Components.Count == 0)
        {
            return new List<BomLineItem>();
        }

        // Group components by Name, Value, Footprint, and Mpn to compile unified BOM lines
        var groups = document.Components
            .GroupBy(c => 
            {
                // The grouping key uses the same derived footprint and MPN as the line item, so
                // two parts differing only in Id always merge into one line.
                var name = c.Name ?? "Unknown";
                var val = c.Value ?? "";
                var fp = DetermineFootprint(c);
                var mpn = DetermineMpn(c);
                return (Name: name, Value: val, Footprint: fp, Mpn: mpn);
            })
            .ToList();

        var bomLines = new List<BomLineItem>();

        foreach (var group in groups)
        {
            // Ids sort naturally, so a group holding R10, R2 and R1 lists as "R1, R2, R10".
            var sortedIds = group
                .Select(c => c.Id)
                .OrderBy(id => id, new NaturalDesignatorComparer())
                .ToList();

            var designatorsStr = string.Join(", ", sortedIds);

            // Extract representative component for basic attribute mapping
            var representative = group.First();
            // The fallback name here differs from the grouping key's "Unknown", so a nameless
            // group is keyed as "Unknown" but shown as "Component".
            var name = representative.Name ?? "Component";
            var val = representative.Value ?? "";
            var footprint = DetermineFootprint(representative);
            var mpn = DetermineMpn(representative);
            // The manufacturer and price lookups both match on MPN prefixes, so they depend on the
            // exact strings DetermineMpn returns.
            var manufacturer = DetermineManufacturer(representative, mpn);

            // Lookup base cost or estimated reference price
            decimal unitPrice = DetermineBasePrice(representative, mpn);

            // Distributor and stock are fixed values here, not lookups; every line reports 15000
            // in stock.
            var lineItem = new BomLineItem
            {
                Designators = designatorsStr,
                ComponentIds = sortedIds,
                ComponentName = name,
                Value = val,
                Footprint = footprint,
                Mpn = mpn,
                Manufacturer = manufacturer,
                Quantity = group.Count(),
                UnitPrice = unitPrice,
                Distributor = "DigiKey",
                StockQuantity = 15000,
                LifecycleStatus = IsEolPart(mpn) ? "EOL" : "Active",
                DatasheetUrl = $"https://www.octopart.com/search?q={Uri.EscapeDataString(mpn)}"
            };

            bomLines.Add(lineItem);
        }

        // Lines are ordered by their first, lowest designator, so capacitor lines come before
        // resistor lines and C2 before C10. A line with no ids sorts by the empty string.
        return bomLines
            .OrderBy(item => item.ComponentIds.FirstOrDefault() ?? "", new NaturalDesignatorComparer())
            .ToList();
    }

    /// <summary>
    /// Aggregates summary metrics for the compiled BOM (total unique lines, total components, cost, EOL alerts).
    /// </summary>
    public BomSummary CalculateSummary(IEnumerable<BomLineItem> items)
    {
        // The sequence is materialised once, so a lazy source is enumerated only once across the
        // four aggregates.
        var list = items.ToList();
        return new BomSummary
        {
            TotalLineItems = list.Count,
            TotalComponents = list.Sum(i => i.Quantity),
            EstimatedTotalCost = list.Sum(i => i.ExtendedPrice),
            EolCount = list.Count(i => string.Equals(i.LifecycleStatus, "EOL", StringComparison.OrdinalIgnoreCase)),
            Currency = "USD"
        };
    }

    /// <summary>
    /// Exports the BOM in DigiKey Standard Order Worksheet CSV format.
    /// Header: "Quantity","PartNumber","CustomerReference"
    /// </summary>
    public string ExportDigiKeyCsv(IEnumerable<BomLineItem> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Quantity,PartNumber,CustomerReference");

        foreach (var item in items)
        {
            // Qty, Octopart/Manufacturer Part Number, Reference Designators
            sb.AppendLine($"{item.Quantity},\"{item.Mpn}\",\"{item.Designators}\"");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports the BOM in Mouser Standard Order Template CSV format.
    /// Header: "Mouser Part Number,Manufacturer Part Number,Quantity,Customer Reference"
    /// </summary>
    public string ExportMouserCsv(IEnumerable<BomLineItem> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Mouser Part Number,Manufacturer Part Number,Quantity,Customer Reference");

        foreach (var item in items)
        {
            // GUIDE: Mouser part number field is optional for non-Mouser parts.
            // We populate the MPN (Manufacturer Part Number) native to our sub-component library.
            sb.AppendLine($",\"{item.Mpn}\",{item.Quantity},\"{item.Designators}\"");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports the BOM as a generic, comprehensive CSV format for buffer assembly, procurement, and auditing.
    /// </summary>
    public string ExportGenericCsv(IEnumerable<BomLineItem> items)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Item,Designators,Qty,Name,Value,Footprint,MPN,Manufacturer,Unit Price ($),Ext Price ($),Status");

        int index = 1;
        foreach (var item in items)
        {
            // Invariant culture keeps the decimal point a period even under comma-decimal locales,
            // which would otherwise split the price into two CSV columns. Unit price uses three
            // decimals because resistor prices such as 0.012 would round away at two.
            sb.AppendLine($"{index++},\"{item.Designators}\",{item.Quantity},\"{item.ComponentName}\",\"{item.Value}\",\"{item.Footprint}\",\"{item.Mpn}\",\"{item.Manufacturer}\",{item.UnitPrice.ToString("F3", CultureInfo.InvariantCulture)},{item.ExtendedPrice.ToString("F2", CultureInfo.InvariantCulture)},\"{item.LifecycleStatus}\"");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Deterministic engineering logic to determine standard SMD package footprints based on component type and name strings.
    /// </summary>
    public static string DetermineFootprint(ComponentInstance comp)
    {
        // The checks run in order and the first match wins, so their order decides overlapping
        // cases.
        string name = (comp.Name ?? "").ToLowerInvariant();
        string id = (comp.Id ?? "").ToLowerInvariant();

        // Any id starting with "r" lands here, including "rv" potentiometers, so the later "rv"
        // test only catches parts named "potentiometer" whose ids do not start with "r".
        if (name.Contains("resistor") || id.StartsWith("r"))
        {
            return "0805 (2012 Metric)";
        }
        if (name.Contains("capacitor") || id.StartsWith("c"))
        {
            return "0805 (2012 Metric)";
        }
        // The inner "d" test is already covered by the outer "led" test, so only the name decides.
        // "oled" is tested first, since an OLED's name holds "led".
        if (name.Contains("oled") || name.Contains("ssd1306"))
        {
            return "4-Pin I2C Header (2.54mm)";
        }
        if (name.Contains("led") || (id.StartsWith("d") && name.Contains("led")))
        {
            return "0805 LED SMD";
        }
        // Any "d" id that is not an LED falls to SOD-123, even if its name describes something
        // else.
        if (name.Contains("diode") || id.StartsWith("d"))
        {
            return "SOD-123";
        }
        if (name.Contains("555") || name.Contains("timer"))
        {
            return "SOIC-8";
        }
        if (name.Contains("atmega") || name.Contains("arduino") || name.Contains("mcu"))
        {
            return "TQFP-32";
        }
        if (name.Contains("esp32"))
        {
            return "Module (38-pin SMD)";
        }
        if (name.Contains("mpu") || name.Contains("imu"))
        {
            return "QFN-24 (4x4mm)";
        }
        if (name.Contains("lcd") || name.Contains("hd44780"))
        {
            return "16x2 Header (2.54mm)";
        }
        if (name.Contains("potentiometer") || id.StartsWith("rv"))
        {
            return "Bourns 3386P";
        }

        return "Generic";
    }

    /// <summary>
    /// Deterministic engineering logic to resolve standard manufacturer part numbers (MPN) based on component descriptors.
    /// </summary>
    public static string DetermineMpn(ComponentInstance comp)
    {
        string name = (comp.Name ?? "").ToLowerInvariant();
        string id = (comp.Id ?? "").ToLowerInvariant();
        string val = (comp.Value ?? "").Trim();

        if (name.Contains("resistor") || id.StartsWith("r"))
        {
            // Only "Ω" and lowercase "ohm" are stripped, so "10k" becomes RC0805FR-0710KL, while
            // "10 Ohm" keeps its text and yields a non-catalogue string.
            string cleanVal = val.Replace("Ω", "").Replace("ohm", "").Trim();
            if (string.IsNullOrEmpty(cleanVal)) cleanVal = "10k";
            return "RC0805FR-07" + cleanVal.ToUpperInvariant() + "L"; // e.g. RC0805FR-0710KL
        }
        
        if (name.Contains("capacitor") || id.StartsWith("c"))
        {
            // Only an uppercase "F" is stripped, so "100nF" gives CC0805KRX7R9BB100N; the "104" in
            // the example above needs a value already written in that code.
            string cleanVal = val.Replace("F", "").Trim();
            if (string.IsNullOrEmpty(cleanVal)) cleanVal = "100n";
            return "CC0805KRX7R9BB" + cleanVal.ToUpperInvariant(); // e.g. CC0805KRX7R9BB104
        }
        
        // Like the footprint logic, "oled" is tested before "led".
        if (name.Contains("ssd1306") || name.Contains("oled"))
        {
            return "SSD1306-0.96";
        }
        if (name.Contains("led"))
        {
            return "APT2012SGC (Green 0805)"; // Kingbright Green LED
        }
        if (name.Contains("diode"))
        {
            return "1N4148W-7-F"; // Diodes Inc SOD-123 small signal diode
        }
        if (name.Contains("555"))
        {
            return "NE555P"; // Texas Instruments Timer
        }
        if (name.Contains("atmega328"))
        {
            return "ATMEGA328P-AU"; // Microchip ATmega328P
        }
        if (name.Contains("esp32"))
        {
            return "ESP32-WROOM-32E";
        }
        if (name.Contains("mpu6050") || name.Contains("mpu-6050"))
        {
            return "MPU-6050";
        }
        if (name.Contains("hd44780") || name.Contains("lcd"))
        {
            // This value also drives IsEolPart, so every LCD-named part is reported as EOL.
            return "HD44780U"; // Industrial character LCD (NOTE: EOL part target for Smart BOM Optimizer demonstration!)
        }
        if (name.Contains("voltage source") || name.Contains("vcc") || name.Contains("gnd"))
        {
            return "N/A (Power Net)";
        }

        // The fallback keeps the original casing and value, so a distinct name and value pair
        // produces a distinct MPN and a separate BOM line. An empty value leaves a trailing
        // hyphen.
        return (comp.Name?.Replace(" ", "-") ?? "PART") + "-" + val;
    }

    /// <summary>
    /// Returns vendor/manufacturer identification representing manufacturers of component parts.
    /// </summary>
    public static string DetermineManufacturer(ComponentInstance comp, string mpn)
    {
        // ToUpperInvariant throws on a null MPN; the callers here always pass the result of
        // DetermineMpn, which is never null.
        string upperMpn = mpn.ToUpperInvariant();
        if (upperMpn.StartsWith("RC0805") || upperMpn.StartsWith("CC0805")) return "Yageo";
        if (upperMpn.StartsWith("NE555")) return "Texas Instruments";
        if (upperMpn.StartsWith("ATMEGA")) return "Microchip Technology";
        if (upperMpn.StartsWith("ESP32")) return "Espressif Systems";
        if (upperMpn.StartsWith("MPU")) return "TDK InvenSense";
        if (upperMpn.StartsWith("1N4148")) return "Diodes Incorporated";
        if (upperMpn.StartsWith("APT2012")) return "Kingbright";
        if (upperMpn.StartsWith("HD44780")) return "Hitachi / Lumex";
        if (upperMpn.StartsWith("SSD1306")) return "Solomon Systech";

        return "Generic";
    }

    /// <summary>
    /// Assigns base deterministic price catalog for common electronic components (for cost optimizer cost/savings calculations).
    /// </summary>
    public static decimal DetermineBasePrice(ComponentInstance comp, string mpn)
    {
        string upperMpn = mpn.ToUpperInvariant();
        // These are fixed catalogue prices in USD, matching the currency in CalculateSummary.
        // Unmatched parts, power nets included, default to 0.10.
        if (upperMpn.StartsWith("RC0805")) return 0.012m;
        if (upperMpn.StartsWith("CC0805")) return 0.025m;
        if (upperMpn.StartsWith("1N4148")) return 0.045m;
        if (upperMpn.StartsWith("APT2012")) return 0.085m;
        if (upperMpn.StartsWith("NE555")) return 0.45m;
        if (upperMpn.StartsWith("ATMEGA328")) return 2.15m;
        if (upperMpn.StartsWith("ESP32")) return 3.20m;
        if (upperMpn.StartsWith("MPU")) return 2.85m;
        if (upperMpn.StartsWith("HD44780")) return 4.50m; // EOL part modeled with premium cost
        if (upperMpn.StartsWith("SSD1306")) return 3.75m;

        return 0.10m;
    }

    /// <summary>
    /// Simulates DigiKey factory lifecycle check: marks obsolete components as End-Of-Life (EOL).
    /// </summary>
    public static bool IsEolPart(string mpn)
    {
        string upperMpn = mpn.ToUpperInvariant();
        // Contains rather than StartsWith, so a suffixed part number also matches.
        return upperMpn.Contains("HD44780U") || upperMpn.Contains("LM741J");
    }
}

/// <summary>
/// Comparer that appropriately sorts sequential electronic component designators (e.g. "R2" comes before "R10", not "R1" then "R10" then "R2").
/// </summary>
public class NaturalDesignatorComparer : IComparer<string>
{
    private static readonly Regex Regex = new(@"^([A-Za-z]+)(\d+)", RegexOptions.Compiled);

    public int Compare(string? x, string? y)
    {
        if (x == null && y == null) return 0;
        // A null sorts before any non-null designator.
        if (x == null) return -1;
        if (y == null) return 1;

        var matchX = Regex.Match(x);
        var matchY = Regex.Match(y);

        if (matchX.Success && matchY.Success)
        {
            var prefixX = matchX.Groups[1].Value;
            var prefixY = matchY.Groups[1].Value;

            // Prefixes compare first, so all C parts sort before all R parts regardless of number.
            var prefixCompare = string.Compare(prefixX, prefixY, StringComparison.OrdinalIgnoreCase);
            if (prefixCompare != 0)
            {
                return prefixCompare;
            }

            // TryParse fails on digit runs beyond int range; such ids fall through to a plain
            // ordinal comparison.
            if (int.TryParse(matchX.Groups[2].Value, out var numX) && int.TryParse(matchY.Groups[2].Value, out var numY))
            {
                return numX.CompareTo(numY);
            }
        }

        // Ids that do not match the pattern, or mixed matching and non-matching pairs, use a
        // case-insensitive ordinal comparison.
        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }
}
