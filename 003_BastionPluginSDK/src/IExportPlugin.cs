using Bastion.Core.Models;

namespace Bastion.PluginSDK;

/// <summary>
/// Interface for external design file exporters (e.g. creating Eagle XML, LTspice .asc,
/// KiCad parts, or custom JSON formats).
/// </summary>
public interface IExportPlugin
{
    /// <summary>Unique format identifier, e.g. "markdownsummary", "customjson", "xcircuit".</summary>
    string ExporterId { get; }

    /// <summary>Display name shown in Export dialog.</summary>
    string DisplayName { get; }

    /// <summary>Default file extension (e.g. ".json", ".md", ".xml").</summary>
    string DefaultExtension { get; }

    /// <summary>
    /// Filter string for standard save file dialogs.
    /// Example: "Markdown Summary (*.md)|*.md".
    /// </summary>
    string Filter { get; }

    /// <summary>
    /// Execute the conversion logic from SchematicDocument to custom format string.
    /// </summary>
    string ExportToString(SchematicDocument document);
}
