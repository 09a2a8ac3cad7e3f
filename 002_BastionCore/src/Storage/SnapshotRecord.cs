using System.Text.Json.Serialization;

namespace Bastion.Core.Storage;

/// <summary>
/// Metadata of one saved snapshot, kept in its own small file beside the document copy so the
/// history list can be shown without loading every snapshot's full schematic.
/// </summary>
public class SnapshotRecord
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("timestampUtc")]
    public DateTime TimestampUtc { get; set; }
    [JsonPropertyName("triggerAction")]
    public string TriggerAction { get; set; } = string.Empty;
    [JsonPropertyName("documentTitle")]
    public string DocumentTitle { get; set; } = string.Empty;
    [JsonPropertyName("componentCount")]
    public int ComponentCount { get; set; }
    [JsonPropertyName("netCount")]
    public int NetCount { get; set; }
    /// <summary>Changes since the snapshot before it, so a list reader sees what each step did.</summary>
    [JsonPropertyName("summary")]
    public string Summary { get; set; } = string.Empty;
    /// <summary>The optional third argument of CreateSnapshot: a file path or a free note.</summary>
    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
