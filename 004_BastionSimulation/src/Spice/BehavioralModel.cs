using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.Simulation.Spice;

/// <summary>
/// A block of circuit reduced to what its output shows: a Thevenin source (open-circuit voltage
/// behind a resistance) between the output and reference nets, packaged as an .edamod part that
/// the component importer reads back and the solver runs through its subcircuit.
/// </summary>
public sealed class BehavioralModel
{
    public string Name { get; init; } = "";
    public string InputNet { get; init; } = "";
    public string OutputNet { get; init; } = "";
    public string ReferenceNet { get; init; } = "";
    public double TheveninVoltage { get; init; }
    public double TheveninResistance { get; init; }

    /// <summary>
    /// Ports IN, OUT, REF. The input is kept as a high-impedance pin so the part drops into the
    /// place of the block it replaces; only the output is modelled.
    /// </summary>
    public string SpiceSubcircuit =>
        $".SUBCKT {Name} IN OUT REF\n" +
        "RIN IN REF 1G\n" +
        $"VTH TH REF {SpiceNetlistGenerator.FormatSpiceNumber(TheveninVoltage)}\n" +
        $"RTH TH OUT {SpiceNetlistGenerator.FormatSpiceNumber(TheveninResistance)}\n" +
        ".ENDS";

    public string SerializeToEdaMod()
    {
        var package = new ExternalComponentPackage
        {
            Manifest = new ComponentManifest
            {
                Id = "custom:" + Name.ToLowerInvariant().Replace(' ', '_'), Name = Name, Package = "Behavioral", DefaultValue = Name,
                Description = $"Thevenin model of {OutputNet} against {ReferenceNet}: Voc = {TheveninVoltage:G4} V, Rth = {TheveninResistance:G4} Ω.",
            },
            Pins =
            [
                new PinDefinition("1", "IN", ElectricalType.Input, -30, 0),
                new PinDefinition("2", "OUT", ElectricalType.Output, 30, 0),
                new PinDefinition("3", "REF", ElectricalType.Passive, 0, 20),
            ],
            SpiceSubcircuit = SpiceSubcircuit,
            Parameters = new Dictionary<string, object>
            {
                ["theveninVoltage"] = TheveninVoltage, ["theveninResistance"] = TheveninResistance,
                ["inputNet"] = InputNet, ["outputNet"] = OutputNet, ["referenceNet"] = ReferenceNet,
            },
        };
        return JsonSerializer.Serialize(package, Options);
    }

    /// <summary>The importer's own conventions: enums as snake_case text.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}
