/*
 * Names the electrical role of a pin, and each member carries a JsonPropertyName attribute with a
 * lowercase snake_case name such as "power_in".
 */
using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// Physical, electromechanical electrical interface types.
/// </summary>
public enum ElectricalType
{
    [JsonPropertyName("passive")]
    Passive,
    [JsonPropertyName("input")]
    Input,
    [JsonPropertyName("output")]
    Output,
    [JsonPropertyName("bidirectional")]
    Bidirectional,
    [JsonPropertyName("power_in")]
    PowerIn,
    [JsonPropertyName("power_out")]
    PowerOut,
    [JsonPropertyName("open_collector")]
    OpenCollector,
    [JsonPropertyName("tri_state")]
    TriState,
    [JsonPropertyName("unspecified")]
    Unspecified
}
