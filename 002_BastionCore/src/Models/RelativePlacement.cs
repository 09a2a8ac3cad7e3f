using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// Places a new part beside an existing one instead of at absolute coordinates: GridOffset grid
/// steps from TargetComponentId in Direction ("right", "left", "up" or "down").
/// </summary>
public class RelativePlacement
{
    [JsonPropertyName("targetComponentId")]
    public string TargetComponentId { get; set; } = string.Empty;
    [JsonPropertyName("direction")]
    public string Direction { get; set; } = "right";
    [JsonPropertyName("gridOffset")]
    public int GridOffset { get; set; } = 4;
}
