using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// A point on the schematic canvas. It is a record class rather than a struct because callers
/// treat a missing position as null (probes placed automatically, nets without junctions).
/// </summary>
public record Point2D(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y);
