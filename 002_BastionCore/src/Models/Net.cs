using System.Text.Json.Serialization;

namespace Bastion.Core.Models;

/// <summary>
/// An electrical net: the pins it joins (Nodes) and how it is drawn (Segments, Junctions).
/// A NominalVoltage of 0 marks a ground net.
/// </summary>
public class Net
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("color")]
    public string? Color { get; set; }
    [JsonPropertyName("isPower")]
    public bool IsPower { get; set; }
    [JsonPropertyName("isGlobal")]
    public bool IsGlobal { get; set; }
    [JsonPropertyName("nominalVoltage")]
    public double? NominalVoltage { get; set; }
    [JsonPropertyName("traceWidthMm")]
    public double? TraceWidthMm { get; set; }
    [JsonPropertyName("nodes")]
    public List<NetNode> Nodes { get; set; } = new();
    [JsonPropertyName("segments")]
    public List<WireSegment> Segments { get; set; } = new();
    [JsonPropertyName("junctions")]
    public List<Point2D> Junctions { get; set; } = new();
}
