using System.Text.Json.Serialization;
using Bastion.Core.Models;

namespace Bastion.Core.Patch;

/// <summary>
/// One step of a patch. Op selects which members are read:
/// ADD_COMPONENT (Id, DefinitionId, Value, Position or RelativePlacement, Rotation, Parameters),
/// UPDATE_COMPONENT (Id and any of Value, Position, Rotation, Parameters),
/// REMOVE_COMPONENT (Id, RemoveOrphanNets),
/// CONNECT_NET (NetId and/or NetName; the pins in From, To, and ComponentId with PinId),
/// ADD_PROBE (Id, Type, Label, Color, TargetNetId, Position) and
/// RESTORE (Snapshot and Touched), which PatchApplier writes into inverse patches for undo.
/// </summary>
public class PatchOperation
{
    [JsonPropertyName("op")]
    public string Op { get; set; } = string.Empty;
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("definitionId")]
    public string? DefinitionId { get; set; }
    [JsonPropertyName("value")]
    public string? Value { get; set; }
    [JsonPropertyName("position")]
    public Point2D? Position { get; set; }
    [JsonPropertyName("rotation")]
    public int? Rotation { get; set; }
    [JsonPropertyName("relativePlacement")]
    public RelativePlacement? RelativePlacement { get; set; }
    [JsonPropertyName("parameters")]
    public Dictionary<string, object>? Parameters { get; set; }
    [JsonPropertyName("removeOrphanNets")]
    public bool RemoveOrphanNets { get; set; }

    [JsonPropertyName("netId")]
    public string? NetId { get; set; }
    [JsonPropertyName("netName")]
    public string? NetName { get; set; }
    [JsonPropertyName("from")]
    public PinEndpoint? From { get; set; }
    [JsonPropertyName("to")]
    public PinEndpoint? To { get; set; }
    [JsonPropertyName("componentId")]
    public string? ComponentId { get; set; }
    [JsonPropertyName("pinId")]
    public string? PinId { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }
    [JsonPropertyName("label")]
    public string? Label { get; set; }
    [JsonPropertyName("color")]
    public string? Color { get; set; }
    [JsonPropertyName("targetNetId")]
    public string? TargetNetId { get; set; }

    /// <summary>RESTORE only: the serialized document whose parts, nets, probes and notes are put back.</summary>
    [JsonPropertyName("snapshot")]
    public string? Snapshot { get; set; }

    /// <summary>
    /// RESTORE only: the keys ("component:R1", "pin:U1.D6", "net:GND", "probe:P1", "note:N1") of the
    /// objects (a pin: its net) put back from the snapshot; without it, all of them are.
    /// </summary>
    [JsonPropertyName("touched")]
    public List<string>? Touched { get; set; }
}
