/*
 * Holds a schematic patch outcome: a success flag, a message, the affected component ids and an
 * optional inverse patch.
 */
namespace Bastion.Core.Patch;

public class PatchResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<string> AffectedComponentIds { get; } = [];
    public SchematicPatchDocument? InversePatch { get; set; } // For undo
}
