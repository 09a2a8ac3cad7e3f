/*
 * Reads KiCad symbol libraries in either the S-expression form or the older DEF/ENDDEF text form,
 * turning each symbol with pins into a KiCadParsedSymbol. ParseSymbols picks the reader by looking
 * for marker substrings. Each reader extracts the name, reference prefix and pins with their
 * numbers, names, electrical types and positions, then scales and clamps the positions to the
 * part's coordinate range. ToComponentDefinition then sizes a ComponentDefinition from the pins'
 * bounding box. Symbols with no matched pin are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Bastion.Core.Models;

namespace Bastion.Core.Library;

public class ParsedPinItem
{
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ElectricalType Type { get; set; }
    public string Description { get; set; } = string.Empty;
}

public class KiCadParsedSymbol
{
    public string Name { get; set; } = string.Empty;
    public string ReferencePrefix { get; set; } = "U";
    public string Description { get; set; } = string.Empty;
    public List<PinDefinition> Pins { get; } = new List<PinDefinition>();

    public ComponentDefinition ToComponentDefinition(string category = "Imported / KiCad")
    {
        // Only spaces and slashes are replaced, so a library-qualified name keeps its colon:
        // 'Device:R' gives 'kicad:device:r'.
        string sanitizedId = "kicad:" + Name.ToLowerInvariant().Replace(' ', '_').Replace('/', '_');
        int totalPins = Math.Max(Pins.Count, 2);
        
        // Size is the span of pin positions, with a floor of 80 by 60. Pins at x -60 and 60 give a
        // width of 120; with no pins the fallback bounds give exactly 80 by 60.
        double minX = Pins.Count > 0 ? Pins.Min(p => p.RelativePosition.X) : -40;
        double maxX = Pins.Count > 0 ? Pins.Max(p => p.RelativePosition.X) : 40;
        double minY = Pins.Count > 0 ? Pins.Min(p => p.RelativePosition.Y) : -30;
        double maxY = Pins.Count > 0 ? Pins.Max(p => p.RelativePosition.Y) : 30;

        double dynamicWidth = Math.Max(80, Math.Abs(maxX - minX));
        double dynamicHeight = Math.Max(60, Math.Abs(maxY - minY));

        return new ComponentDefinition
        {
            Id = sanitizedId,
            Name = Name,
            Category = category,
            SubCategory = "KiCad Library Imports",
            Description = string.IsNullOrWhiteSpace(Description) ? $"Imported from KiCad Symbol Library ({totalPins} pins)." : Description,
            Prefix = ReferencePrefix,
            DefaultValue = Name,
            Symbol = SymbolType.GenericIc,
            Width = dynamicWidth,
            Height = dynamicHeight,
            Pins = new List<PinDefinition>(Pins)
        };
    }
}

public class KiCadSymbolParser
{
    /// <summary>
    /// Parses a KiCad symbol file (.kicad_sym) or legacy text library (.lib)
    /// Extracts symbol names, metadata properties, pin designators, and electrical types.
    /// </summary>
    public static List<KiCadParsedSymbol> ParseSymbols(string fileContent)
    {
        var results = new List<KiCadParsedSymbol>();
        if (string.IsNullOrWhiteSpace(fileContent))
            return results;

        // The S-expression test runs first, so text holding both kinds of marker is read as
        // S-expressions; text matching neither gives an empty list.
        if (fileContent.Contains("(kicad_symbol_lib") || fileContent.Contains("(symbol "))
        {
            ParseSExpressionSymbols(fileContent, results);
        }
        else if (fileContent.Contains("DEF ") && fileContent.Contains("ENDDEF"))
        {
            ParseLegacySymbols(fileContent, results);
        }

        return results;
    }

    private static void ParseSExpressionSymbols(string text, List<KiCadParsedSymbol> results)
    {
        // Each top-level symbol declaration, (symbol "Device:R" ...), is one part, read from its
        // own block; the unit sub-symbols nested in it ("R_0_1") only hold its pins.
        var topLevelRegex = new Regex(@"\(symbol\s+""([^""]+)""", RegexOptions.Compiled);
        var uniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int blockEnd = 0;
        // Matches come in text order, so a match inside the block just read, such as a nested unit
        // sub-symbol, starts before blockEnd and is skipped. blockEnd is set before the
        // duplicate-name check, so the nested units of a repeated symbol are skipped too.
        foreach (Match match in topLevelRegex.Matches(text))
        {
            if (match.Index < blockEnd) continue;
            blockEnd = BlockEnd(text, match.Index);
            string block = text[match.Index..blockEnd];
            if (!uniqueNames.Add(match.Groups[1].Value)) continue;
            var parsed = new KiCadParsedSymbol { Name = match.Groups[1].Value };

            // Only the first Description and Reference properties in the block are used; without
            // them the description stays empty and the prefix stays 'U'.
            var descMatch = Regex.Match(block, @"""Description""\s+""([^""]+)""", RegexOptions.IgnoreCase);
            if (descMatch.Success)
                parsed.Description = descMatch.Groups[1].Value;

            var refMatch = Regex.Match(block, @"""Reference""\s+""([^""]+)""", RegexOptions.IgnoreCase);
            if (refMatch.Success)
                parsed.ReferencePrefix = refMatch.Groups[1].Value;

            // Match pin definitions: (pin passive line (at -20.32 5.08 0) (name "Pad_1") (number "1"
            var pinRegex = new Regex(@"\(pin\s+([a-zA-Z_]+)\s+[a-zA-Z_]+\s+\(at\s+([\d\.\-]+)\s+([\d\.\-]+).*?\(name\s+""([^""]+)"".*?\(number\s+""([^""]+)""", RegexOptions.Compiled | RegexOptions.Singleline);
            // The groups are electrical type, then the skipped graphic style, X, Y, name and
            // number; pins from every nested unit in the block are collected together.
            var pinMatches = pinRegex.Matches(block);

            var uniquePinNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match pm in pinMatches)
            {
                string eType = pm.Groups[1].Value.ToLowerInvariant();
                double rawX = double.TryParse(pm.Groups[2].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedX) ? parsedX : 0.0;
                // The Y value is negated, and a coordinate that does not parse becomes 0.
                double rawY = double.TryParse(pm.Groups[3].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedY) ? -parsedY : 0.0;
                string pName = pm.Groups[4].Value;
                string pNum = pm.Groups[5].Value;

                // Pin numbers compare case-insensitively within one symbol, so when a number
                // repeats across units only its first pin is kept.
                if (uniquePinNumbers.Add(pNum))
                {
                    // Scale mm to Bastion grid units (10 px = 1.27 mm -> 1 mm = 7.874 px)
                    double scale = 10.0 / 1.27;
                    // Positions are scaled, snapped to multiples of 10, then clamped. For x =
                    // -20.32 mm: -20.32 * 7.874 = -160, which stays -160 when snapped and is
                    // clamped to -100. For y = 5.08, the negated -5.08 becomes -40.
                    double relX = Math.Round((rawX * scale) / 10.0) * 10.0;
                    double relY = Math.Round((rawY * scale) / 10.0) * 10.0;
                    
                    // Clamp coordinates
                    relX = Math.Clamp(relX, -100, 100);
                    relY = Math.Clamp(relY, -120, 120);

                    parsed.Pins.Add(new PinDefinition
                    {
                        PinId = pNum,
                        Name = pName,
                        ElectricalType = MapKiCadPinType(eType),
                        RelativePosition = new Point2D(relX, relY)
                    });
                }
            }

            // A symbol whose block has no matching pin is not returned.
            if (parsed.Pins.Count > 0)
                results.Add(parsed);
        }
    }

    /// <summary>The index just past the parenthesis closing the one at start; quoted strings may hold parentheses.</summary>
    private static int BlockEnd(string text, int start)
    {
        // Counts parenthesis depth from start and ignores anything inside double quotes, where a
        // backslash skips the next character. For (symbol "a(b" (pin)) the block ends after the
        // last parenthesis, because the quoted one is not counted. Unbalanced text runs to the end
        // of the string.
        int depth = 0;
        bool quoted = false;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted) { if (c == '\\') i++; else if (c == '"') quoted = false; }
            else if (c == '"') quoted = true;
            else if (c == '(') depth++;
            else if (c == ')' && --depth == 0) return i + 1;
        }
        return text.Length;
    }

    private static void ParseLegacySymbols(string text, List<KiCadParsedSymbol> results)
    {
        // Each chunk before an ENDDEF is one symbol. Chunks without 'DEF ', such as trailing text,
        // are skipped, and only the name and reference of the first DEF line are read.
        var blocks = text.Split(new[] { "ENDDEF" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var block in blocks)
        {
            if (!block.Contains("DEF "))
                continue;

            var defMatch = Regex.Match(block, @"DEF\s+([A-Za-z0-9_\-]+)\s+([A-Za-z0-9_]+)", RegexOptions.IgnoreCase);
            if (defMatch.Success)
            {
                string name = defMatch.Groups[1].Value;
                string refPrefix = defMatch.Groups[2].Value;

                var parsed = new KiCadParsedSymbol
                {
                    Name = name,
                    ReferencePrefix = string.IsNullOrEmpty(refPrefix) ? "U" : refPrefix
                };

                // The groups are pin name, number, X, Y, orientation and the one-letter electrical
                // type; the length, the text sizes and the unit and body-style fields are matched
                // but not captured.
                var pinMatches = Regex.Matches(block, @"X\s+(\S+)\s+([A-Za-z0-9_]+)\s+([\d\-]+)\s+([\d\-]+)\s+[\d\-]+\s+([RLUD])\s+[\d\-]+\s+[\d\-]+\s+[\d\-]+\s+[\d\-]+\s+([IOBTPUWCEN])", RegexOptions.IgnoreCase);
                foreach (Match pm in pinMatches)
                {
                    string pName = pm.Groups[1].Value;
                    string pNum = pm.Groups[2].Value;
                    // Coordinates are divided by 10 and Y is negated, then clamped to ±60 and ±80
                    // below. X -300 with Y 100 gives (-30, -10), and X 800 gives 80, clamped to
                    // 60.
                    double rawX = double.TryParse(pm.Groups[3].Value, out var x) ? x / 10.0 : 0.0;
                    double rawY = double.TryParse(pm.Groups[4].Value, out var y) ? -y / 10.0 : 0.0;
                    string pType = pm.Groups[6].Value.ToUpperInvariant();

                    parsed.Pins.Add(new PinDefinition
                    {
                        PinId = pNum,
                        Name = pName,
                        ElectricalType = pType switch
                        {
                            "W" => ElectricalType.PowerIn, // Power input, and power output (w), as MapKiCadPinType maps power_out
                            "I" => ElectricalType.Input,
                            "O" => ElectricalType.Output,
                            "B" => ElectricalType.Bidirectional,
                            "T" or "C" or "E" => ElectricalType.Output, // Tri-state, open collector and open emitter, as in MapKiCadPinType
                            _ => ElectricalType.Passive
                        },
                        RelativePosition = new Point2D(Math.Clamp(rawX, -60, 60), Math.Clamp(rawY, -80, 80))
                    });
                }

                if (parsed.Pins.Count > 0)
                    results.Add(parsed);
            }
        }
    }

    /// <summary>
    /// Expects the lowercased type word; any name not listed, passive included, falls through to
    /// Passive.
    /// </summary>
    private static ElectricalType MapKiCadPinType(string type)
    {
        return type switch
        {
            "power_in" or "power_out" => ElectricalType.PowerIn,
            "input" => ElectricalType.Input,
            "output" => ElectricalType.Output,
            "bidirectional" => ElectricalType.Bidirectional,
            "tri_state" or "open_collector" or "open_emitter" => ElectricalType.Output,
            _ => ElectricalType.Passive
        };
    }
}
