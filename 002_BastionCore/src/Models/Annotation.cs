using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// A free text note placed on the sheet; it has no electrical meaning.
/// </summary>
public class Annotation
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
    [JsonPropertyName("position")]
    public Point2D Position { get; set; } = new(0, 0);
}
