using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// A measurement marker on a net ("voltage" or "logic"). A null Position lets the canvas place
/// it beside the net's first wire.
/// </summary>
public class Probe
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("type")]
    public string Type { get; set; } = "voltage";
    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;
    [JsonPropertyName("color")]
    public string? Color { get; set; }
    [JsonPropertyName("targetNetId")]
    public string TargetNetId { get; set; } = string.Empty;
    [JsonPropertyName("position")]
    public Point2D? Position { get; set; }
}
