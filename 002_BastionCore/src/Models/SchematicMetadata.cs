using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// Title block of a schematic: what it is, who made it and when it last changed.
/// </summary>
public class SchematicMetadata
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Untitled";
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
    [JsonPropertyName("author")]
    public string Author { get; set; } = string.Empty;
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";
    [JsonPropertyName("created")]
    public DateTime Created { get; set; } = DateTime.UtcNow;
    [JsonPropertyName("updated")]
    public DateTime Updated { get; set; } = DateTime.UtcNow;
}
