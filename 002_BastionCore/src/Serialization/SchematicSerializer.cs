using System.Text.Json;
using System.Text.Json.Serialization;
using Bastion.Core.Models;

namespace Bastion.Core.Serialization;

/// <summary>
/// Reads and writes schematics in the .eda.json format: indented JSON with camelCase names and
/// enums written as text, so files stay readable and diffable. Parameter values come back as
/// JsonElement, which ComponentInstance's typed accessors read.
/// </summary>
public static class SchematicSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(SchematicDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>Malformed JSON throws JsonException; a literal null gives an empty document.</summary>
    public static SchematicDocument Deserialize(string json)
    {
        var doc = JsonSerializer.Deserialize<SchematicDocument>(json, Options) ?? new SchematicDocument();
        doc.Metadata ??= new SchematicMetadata();
        doc.Settings ??= new SchematicSettings();
        return doc;
    }

    public static SchematicDocument LoadFromFile(string path) => Deserialize(File.ReadAllText(path));

    /// <summary>Stamps Metadata.Updated and writes the file, creating its folder if needed.</summary>
    public static void SaveToFile(SchematicDocument document, string path)
    {
        document.Metadata.Updated = DateTime.UtcNow;
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, Serialize(document));
    }
}
