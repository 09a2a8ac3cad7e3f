using System.Text.Json.Serialization;

namespace Bastion.Core.Patch;

/// <summary>
/// One atomic schematic edit: a description for the user and the operations that make it up.
/// The AI co-pilot, the MCP server and the editor's own commands all edit through this form, so
/// every change can be previewed, applied as a whole and undone.
/// </summary>
public class SchematicPatchDocument
{
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
    [JsonPropertyName("operations")]
    public List<PatchOperation> Operations { get; set; } = new();
}
