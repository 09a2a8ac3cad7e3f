using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// One straight piece of a drawn wire. The canvas moves its ends while the user drags, so the
/// coordinates are mutable.
/// </summary>
public class WireSegment
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("x1")]
    public double X1 { get; set; }
    [JsonPropertyName("y1")]
    public double Y1 { get; set; }
    [JsonPropertyName("x2")]
    public double X2 { get; set; }
    [JsonPropertyName("y2")]
    public double Y2 { get; set; }
}
