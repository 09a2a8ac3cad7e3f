using System.Text.Json;
using System.Text.Json.Serialization;
using Bastion.Core.Library;

namespace Bastion.Core.Datasheet;

/// <summary>
/// A part read from a datasheet, kept apart from ComponentDefinition so the same pins can become a
/// library entry now and an .edamod package that ExternalComponentImporter loads later.
/// </summary>
public class DatasheetModule
{
    /// <summary>Same enum spelling ExternalComponentImporter reads ("power_in"); camelCase like the manifest.</summary>
    private static readonly JsonSerializerOptions EdaModJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    public string Name { get; set; } = "Unknown Device";
    public string Manufacturer { get; set; } = string.Empty;
    public string Package { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<ParsedPinItem> Pins { get; set; } = new();

    public ComponentDefinition ToComponentDefinition()
    {
        var def = PinoutTableParser.BuildComponentDefinition(Name, Pins);
        if (Description.Length > 0) def.Description = Description;
        def.DefaultParameters["package"] = Package;
        if (Manufacturer.Length > 0) def.DefaultParameters["manufacturer"] = Manufacturer;
        return def;
    }

    public string SerializeToEdaMod()
    {
        var def = ToComponentDefinition();
        var package = new ExternalComponentPackage
        {
            Manifest = new ComponentManifest
            {
                Id = def.Id,
                Name = def.Name,
                SubCategory = def.SubCategory,
                Description = def.Description,
                Package = Package,
                Prefix = def.Prefix,
                DefaultValue = def.DefaultValue,
                Width = def.Width,
                Height = def.Height
            },
            Pins = def.Pins
        };
        if (Manufacturer.Length > 0) package.Parameters["manufacturer"] = Manufacturer;
        return JsonSerializer.Serialize(package, EdaModJson);
    }
}
