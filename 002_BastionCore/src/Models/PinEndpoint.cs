using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// One end of a CONNECT_NET patch operation: a pin of a component.
/// </summary>
public record PinEndpoint(
    [property: JsonPropertyName("componentId")] string ComponentId,
    [property: JsonPropertyName("pinId")] string PinId);
