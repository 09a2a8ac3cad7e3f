using System.Text.Json;

namespace Bastion.Core.Patch;

/// <summary>
/// Reads and writes patches as JSON. Property names match case-insensitively because patches
/// arrive from language models and MCP clients that write either camelCase or PascalCase.
/// </summary>
public static class PatchSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Returns null for empty input; malformed JSON throws JsonException.</summary>
    public static SchematicPatchDocument? Deserialize(string json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SchematicPatchDocument>(json, Options);

    public static string Serialize(SchematicPatchDocument patch) => JsonSerializer.Serialize(patch, Options);
}
