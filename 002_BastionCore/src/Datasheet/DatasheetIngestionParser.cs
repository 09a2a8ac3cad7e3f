using System.Text.RegularExpressions;
using Bastion.Core.Library;

namespace Bastion.Core.Datasheet;

/// <summary>
/// Turns the pin description of a datasheet ("Device:", "Package:", then "Pin N: NAME (desc)" or a
/// pin table) into a module; the pin rows themselves are left to PinoutTableParser so datasheet
/// and pinout-table imports classify pins alike.
/// </summary>
public static class DatasheetIngestionParser
{
    // Header keys are words only ("Device", "Pinout Description"); "Pin 1" holds a digit and so is
    // never mistaken for one.
    private static readonly Regex HeaderLine = new(@"^([A-Za-z][A-Za-z ]*?)\s*:\s*(.*)$");
    // Only rows that look like pins reach the table parser; its name-only fallback would turn
    // every line of prose into a pin.
    private static readonly Regex PinLine = new(@"^(Pin\b|\||\d)", RegexOptions.IgnoreCase);

    public static DatasheetModule ParseDatasheetText(string text)
    {
        var module = new DatasheetModule();
        var details = new List<string>();
        var pinRows = new List<string>();

        foreach (var raw in (text ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            var header = HeaderLine.Match(line);
            if (header.Success)
            {
                var key = header.Groups[1].Value;
                var value = header.Groups[2].Value.Trim();
                if (value.Length == 0) continue;
                switch (key.ToLowerInvariant())
                {
                    case "device": case "part": case "part number": module.Name = value; break;
                    case "manufacturer": module.Manufacturer = value; break;
                    case "package": module.Package = value; break;
                    default: details.Add($"{key}: {value}"); break;
                }
            }
            else if (PinLine.IsMatch(line))
            {
                pinRows.Add(line);
            }
        }

        module.Pins = PinoutTableParser.Parse(string.Join("\n", pinRows));
        var title = string.Join(" ", new[] { module.Manufacturer, module.Name, module.Package.Length > 0 ? $"({module.Package})" : "" }.Where(s => s.Length > 0));
        module.Description = string.Join(", ", details.Prepend(title));
        return module;
    }
}
