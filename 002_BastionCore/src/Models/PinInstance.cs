using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// One pin of a placed component. ConnectedNetId names the net the pin belongs to, or null while
/// the pin is unconnected.
/// </summary>
public class PinInstance
{
    [JsonPropertyName("pinId")]
    public string PinId { get; set; } = string.Empty;
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("electricalType")]
    public ElectricalType ElectricalType { get; set; }
    [JsonPropertyName("relativePosition")]
    public Point2D RelativePosition { get; set; } = new(0, 0);
    [JsonPropertyName("connectedNetId")]
    public string? ConnectedNetId { get; set; }
}
