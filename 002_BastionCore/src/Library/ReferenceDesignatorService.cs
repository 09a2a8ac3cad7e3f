using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Bastion.Core.Models;

namespace Bastion.Core.Library;

/// <summary>
/// Intelligent reference designator auto-numbering service inspired by KiCad.
/// Replaces duplicate base names (e.g. generic "U" or "R" ids) with unique names like U1, U2, R1, etc.
/// </summary>
public static class ReferenceDesignatorService
{
    /// <summary>
    /// The prefix may contain letters, '_' and '-', and must be followed only by digits, so "U1A"
    /// or "R_1x" are ignored when scanning.
    /// </summary>
    private static readonly Regex s_prefixNumberRegex = new(@"^(?<prefix>[A-Za-z_-]+)(?<number>\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// Generates the next available designator (e.g. "U3") for a given ComponentDefinition base prefix,
    /// scanning existing components in the target document.
    /// </summary>
    public static string GenerateNextDesignator(SchematicDocument doc, ComponentDefinition def)
    {
        var prefix = !string.IsNullOrWhiteSpace(def.Prefix) ? def.Prefix : "U";
        return GenerateNextDesignator(doc, prefix);
    }

    /// <summary>
    /// Generates the next available designator (e.g. "C4") for a specific base prefix string.
    /// </summary>
    public static string GenerateNextDesignator(SchematicDocument doc, string prefix)
    {
        // With no document there is nothing to scan, so numbering starts at 1; a blank prefix
        // yields just "1" plus that blank text.
        if (doc == null || string.IsNullOrWhiteSpace(prefix))
            return prefix + "1";

        int maxIndex = 0;
        var usedIndices = new HashSet<int>();

        foreach (var component in doc.Components)
        {
            if (string.IsNullOrWhiteSpace(component.Id)) continue;

            var match = s_prefixNumberRegex.Match(component.Id);
            if (match.Success)
            {
                var p = match.Groups["prefix"].Value;
                var n = match.Groups["number"].Value;

                if (string.Equals(p, prefix, StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(n, out int index))
                    {
                        usedIndices.Add(index);
                        if (index > maxIndex)
                            maxIndex = index;
                    }
                }
            }
        }

        // Picks the lowest free number, not max+1, so deleting U2 from U1..U3 makes the next one
        // U2 again; maxIndex is not used in the choice.
        int next = 1;
        // Also compares whole ids directly, which catches ids the regex skipped when the prefix
        // itself has characters it does not allow.
        while (usedIndices.Contains(next) || doc.Components.Any(c => string.Equals(c.Id, $"{prefix}{next}", StringComparison.OrdinalIgnoreCase)))
        {
            next++;
        }

        return $"{prefix}{next}";
    }

    /// <summary>
    /// Extracts the base letter prefix from a string designator (e.g. "U3" -> "U").
    /// </summary>
    public static string ExtractPrefix(string designator)
    {
        if (string.IsNullOrWhiteSpace(designator))
            return "U";

        var match = s_prefixNumberRegex.Match(designator);
        if (match.Success)
        {
            return match.Groups["prefix"].Value;
        }

        // Fallback to placeholder cleanup if lacking numbers
        return designator.TrimEnd("0123456789".ToCharArray());
    }
}
