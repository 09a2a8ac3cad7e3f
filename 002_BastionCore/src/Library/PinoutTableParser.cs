/*
 * Turns loosely formatted pin listings into pin records and then into a rectangular schematic
 * symbol definition. Parse reads the text line by line and tries markdown-table, key-value,
 * comma-separated and whitespace-column formats in that order; the first format that fits produces
 * one ParsedPinItem for the line. Each record's electrical type comes from InferElectricalType,
 * which scans the pin name plus any extra text for keywords. BuildDefinition, also reached through
 * BuildComponentDefinition, spreads those records along the sides of a box sized from the pin
 * count and wraps them in a ComponentDefinition. The class holds no state, so its methods can be
 * called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bastion.Core.Models;

namespace Bastion.Core.Library;

/// <summary>
/// Parses raw text pinout tables (CSV, TSV, Markdown tables, or whitespace columns)
/// and automatically builds high-fidelity <see cref="ComponentDefinition"/> models.
/// </summary>
public class PinoutTableParser
{
    /// <summary>
    /// Picks the side layout used in BuildDefinition. Only SingleRow has its own branch there, so
    /// QuadPackage pins are placed exactly like DualInLine ones.
    /// </summary>
    public enum PackageStyle
    {
        DualInLine = 0, // pins on left and right
        SingleRow = 1,  // all pins on left (e.g. 4-pin sensor or header)
        QuadPackage = 2 // 4-sides (QFP/QFN style)
    }

    /// <summary>
    /// Parses raw text pinout content into a list of <see cref="ParsedPinItem"/> items.
    /// Supports:
    /// - Markdown tables (| Pin | Name | Type | Description |)
    /// - CSV/TSV rows (Number, Name, Type, Description)
    /// - Simple key-value pairs ('Pin 1: VIN')
    /// - Space-separated or tab-separated lines
    /// </summary>
    public static List<ParsedPinItem> Parse(string rawText)
    {
        var items = new List<ParsedPinItem>();
        if (string.IsNullOrWhiteSpace(rawText))
            return items;

        // Empty lines are dropped here and whitespace-only ones by the trim check below, so
        // neither kind uses up an auto number.
        var lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        // Counter for lines with no leading integer in the whitespace fallback. It advances only
        // there and ignores numbers taken from other formats.
        int autoPinNo = 1;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Lines starting with '#' or '//' are treated as comments and skipped.
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith("//"))
                continue;

            // 1. Markdown Table parsing (e.g. "| 1 | VIN | Power | 5V Input |")
            if (trimmed.StartsWith("|") && trimmed.EndsWith("|"))
            {
                // Empty cells are discarded, so a blank column shifts later cells left. A row "| 4
                // |  | Input |" yields Number "4" and Name "Input".
                var parts = trimmed.Split('|', StringSplitOptions.TrimEntries)
                                   .Where(p => !string.IsNullOrWhiteSpace(p))
                                   .ToList();
                
                // skip markdown delimiter lines like | --- | --- |
                if (parts.Any(p => p.Contains("---")) || (parts.Count >= 2 && parts[0].Equals("Pin", StringComparison.OrdinalIgnoreCase)))
                    continue;

                // A row with fewer than two non-empty cells is not consumed here and falls through
                // to the other formats.
                if (parts.Count >= 2)
                {
                    var num = parts[0];
                    var name = parts[1];
                    var rest = string.Join(" ", parts.Skip(2));
                    // The whole remainder of the row feeds type inference, but only one cell
                    // becomes the description: the fourth when present, otherwise the third. For
                    // "| 1 | VIN | Power | 5V Input |" the rest is "Power 5V Input" and desc is
                    // "5V Input".
                    var desc = parts.Count > 3 ? parts[3] : (parts.Count > 2 ? parts[2] : string.Empty);
                    var type = InferElectricalType(name, rest);
                    items.Add(new ParsedPinItem { Number = num, Name = name, Type = type, Description = desc });
                    continue;
                }
            }

            // 2. Key-Value Colon / Equal parsing (e.g. "Pin 5: SDA" or "PD15_B: MOSI")
            var kvMatch = Regex.Match(trimmed, @"^(?:Pin\s*)?([A-Za-z0-9_]+)\s*[:=\-]\s*([A-Za-z0-9_+/\-]+)(?:\s*[\-\(](.*?)[\)]?)?$", RegexOptions.IgnoreCase);
            // The pattern captures an optional "Pin" word, an identifier, a ':', '=' or '-'
            // separator and the name, and keeps anything after a trailing '-' or '(' as the
            // description. "Pin 5: SDA" gives Number "5", Name "SDA" and an empty description.
            if (kvMatch.Success)
            {
                var num = kvMatch.Groups[1].Value;
                var name = kvMatch.Groups[2].Value;
                var desc = kvMatch.Groups[3].Value;
                var type = InferElectricalType(name, desc);
                items.Add(new ParsedPinItem { Number = num, Name = name, Type = type, Description = desc });
                continue;
            }

            // 3. CSV parsing
            if (trimmed.Contains(','))
            {
                var parts = trimmed.Split(',').Select(p => p.Trim()).ToList();
                // Any line containing a comma splits into at least two fields, so every such line
                // is either skipped as a "Pin" header or becomes a pin. The third column serves
                // only as a type hint and is not stored as a type.
                if (parts.Count >= 2)
                {
                    // check if it's a csv header row
                    if (parts[0].Equals("Pin", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var num = parts[0];
                    var name = parts[1];
                    var typeHint = parts.Count > 2 ? parts[2] : "";
                    var desc = parts.Count > 3 ? parts[3] : "";
                    var type = InferElectricalType(name, typeHint);
                    items.Add(new ParsedPinItem { Number = num, Name = name, Type = type, Description = desc });
                    continue;
                }
            }

            // 4. Whitespace/Tab separated columns
            var wsParts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A leading integer is taken as the pin number, so "12 PA3 analog in" gives Number
            // "12", Name "PA3" and description "analog in". Non-integer labels such as "A0" go to
            // the auto-numbered branch.
            if (wsParts.Length >= 2 && int.TryParse(wsParts[0], out _))
            {
                var num = wsParts[0];
                var name = wsParts[1];
                var desc = wsParts.Length > 2 ? string.Join(' ', wsParts.Skip(2)) : "";
                var type = InferElectricalType(name, desc);
                items.Add(new ParsedPinItem { Number = num, Name = name, Type = type, Description = desc });
            }
            else if (wsParts.Length >= 1)
            {
                // The first token becomes the name and the number comes from autoPinNo. "VCC
                // supply" as the first such line becomes pin "1".
                var name = wsParts[0];
                var desc = wsParts.Length > 1 ? string.Join(' ', wsParts.Skip(1)) : "";
                var type = InferElectricalType(name, desc);
                items.Add(new ParsedPinItem { Number = autoPinNo.ToString(), Name = name, Type = type, Description = desc });
                autoPinNo++;
            }
        }

        return items;
    }

    /// <summary>
    /// Builds a fully populated custom <see cref="ComponentDefinition"/> model diagram.
    /// The category defaults to "Imported / Custom".
    /// </summary>
    public static ComponentDefinition BuildComponentDefinition(
        string componentName,
        List<ParsedPinItem> items,
        string category = "Imported / Custom",
        string prefix = "U",
        PackageStyle style = PackageStyle.DualInLine)
    {
        // Forwards all arguments unchanged to BuildDefinition.
        return BuildDefinition(componentName, items, category, prefix, style);
    }

    /// <summary>
    /// Builds a fully populated custom <see cref="ComponentDefinition"/> model diagram (canonical name).
    /// </summary>
    public static ComponentDefinition BuildDefinition(
        string componentName,
        List<ParsedPinItem> items,
        string category = "Imported / Custom",
        string prefix = "U",
        PackageStyle style = PackageStyle.DualInLine)
    {
        // The name is lower-cased and spaces become underscores, so "My Sensor" becomes
        // "custom:my_sensor". Other characters pass through unchanged.
        var safeId = "custom:" + componentName.ToLowerInvariant().Replace(' ', '_');
        
        // Sizing assumes at least two pins, so an empty or one-pin list still gets a 60-unit-tall
        // box. The left side takes the odd extra pin: 5 items give 3 left and 2 right.
        int n = Math.Max(items.Count, 2);
        int leftCount = (n + 1) / 2;
        int rightCount = n - leftCount;
        int maxSideCount = style == PackageStyle.SingleRow ? n : Math.Max(leftCount, rightCount);

        double gridSize = 20.0;
        // The height allows one 20-unit grid step per pin on the fullest side plus one, with a
        // floor of 60. For 5 pins, dual-in-line gives maxSideCount 3 and height 80, while
        // SingleRow puts all 5 on one side for a height of 120.
        double rectHeight = Math.Max(60.0, (maxSideCount + 1) * gridSize);
        double rectWidth = style == PackageStyle.SingleRow ? 60.0 : 80.0;

        double halfWidth = rectWidth / 2.0;
        double halfHeight = rectHeight / 2.0;

        var pinDefs = new List<PinDefinition>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            double dx, dy;

            if (style == PackageStyle.SingleRow)
            {
                dx = -halfWidth;
                // All pins sit on the left edge, spaced evenly by rectHeight/(count+1) downward
                // from the top edge.
                dy = -(halfHeight) + ((i + 1) * (rectHeight / (items.Count + 1)));
            }
            else
            {
                bool isLeft = i < leftCount;
                int sideIndex = isLeft ? i : (i - leftCount);
                dx = isLeft ? -halfWidth : halfWidth;

                int sideTotal = isLeft ? (leftCount + 1) : (rightCount + 1);
                // Pins are spaced by rectHeight divided by that side's pin count plus one. With 5
                // pins and height 80, left pins sit at -20, 0 and 20, and right pins at about
                // -13.3 and 13.3.
                dy = -halfHeight + ((sideIndex + 1) * (rectHeight / sideTotal));
            }

            // Only the vertical offset is snapped to a multiple of 10, using Math.Round's default
            // to-even rounding at midpoints, so the right pins above become -10 and 10. A blank
            // Number falls back to the 1-based list index as PinId.
            pinDefs.Add(new PinDefinition
            {
                PinId = string.IsNullOrWhiteSpace(item.Number) ? (i + 1).ToString() : item.Number,
                Name = item.Name,
                ElectricalType = item.Type,
                RelativePosition = new Point2D(dx, Math.Round(dy / 10.0) * 10.0)
            });
        }

        return new ComponentDefinition
        {
            Id = safeId,
            Name = componentName,
            Category = category,
            SubCategory = "Datasheet Imports",
            Description = $"User-created component with {items.Count} pins generated from pinout table.",
            Prefix = prefix,
            DefaultValue = componentName,
            Symbol = SymbolType.GenericIc,
            Width = rectWidth,
            Height = rectHeight,
            Pins = pinDefs
        };
    }

    /// <summary>
    /// Intelligent electrical-type classifier for pin names/descriptions.
    /// Governs schematic drawing styles and DRC requirements.
    /// </summary>
    public static ElectricalType InferElectricalType(string pinName, string? hint = null)
    {
        // Name and hint are joined and upper-cased, so every check ignores case and also sees the
        // hint text. Groups are tested in order and the first match wins: a pin "GPIO2" with hint
        // "5V tolerant" returns PowerIn because "5V" is checked before "GPIO", and ground names
        // also return PowerIn.
        var name = (pinName + " " + (hint ?? "")).ToUpperInvariant();

        // 1. Power supplies / Grounds
        if (name.Contains("POWER") || name.Contains("SUPPLY") || name.Contains("VCC") || name.Contains("VDD") || name.Contains("V+") || name.Contains("3V3") || name.Contains("5V") || name.Contains("GND") || name.Contains("GROUND") || name.Contains("VSS") || name.Contains("V-") || name.Contains("VBAT"))
            return ElectricalType.PowerIn;

        // 2. Bi-directional / Open-drain / I2C SDA / GPIOs
        if (name.Contains("BIDIR") || name.Contains("SDA") || name.Contains("I/O") || Regex.IsMatch(name, @"\bIO\b") || name.Contains("GPIO") || name.Contains("DATA") || name.Contains("DQ"))
            return ElectricalType.Bidirectional;

        // 3. Outputs
        if (name.Contains("OUT") || name.Contains("OUTPUT") || name.Contains("TX") || name.Contains("ECHO") || name.Contains("MISO") || name.Contains("STATUS") || name.Contains("ALERT") || name.Contains("PWM"))
            return ElectricalType.Output;

        // 4. Inputs
        if (Regex.IsMatch(name, @"\bIN\b") || name.Contains("INPUT") || name.StartsWith("IN") || name.Contains("RX") || name.Contains("CLK") || name.Contains("CLOCK") || name.Contains("SCL") || name.Contains("TRIG") || name.Contains("MOSI") || name.Contains("CS") || name.Contains("ENABLE") || Regex.IsMatch(name, @"\bEN") || name.Contains("RST") || name.Contains("RESET"))
            return ElectricalType.Input;

        // Names like "NC" or "A0" with no keyword in the hint fall through every group and end up
        // Passive.
        return ElectricalType.Passive;
    }
}
