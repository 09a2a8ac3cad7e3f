namespace Bastion.PluginSDK;

/// <summary>
/// Provided by the Bastion IDE itself. Exposes services and registries
/// that plugins can hook into.
/// </summary>
public interface IPluginHost
{
    /// <summary>Base application installation directory (for relative file paths).</summary>
    string ApplicationDirectory { get; }

    /// <summary>Registers a custom electrical component symbol and metadata.</summary>
    void RegisterComponent(ICircuitComponent component);

    /// <summary>Registers a custom analog/digital SPICE simulation evaluator step solver.</summary>
    void RegisterSimulationEngine(ISimulationEngine engine);

    /// <summary>Registers a custom tabbed panel into Bastion's side/bottom dock bar.</summary>
    void RegisterPanel(IUIPluginPanel panel);

    /// <summary>Registers a custom file export/conversion format writer.</summary>
    void RegisterExporter(IExportPlugin exporter);

    /// <summary>Logs informational event to Bastion's Output console.</summary>
    void LogInfo(string message, string source);

    /// <summary>Logs warning message to Bastion's Output console.</summary>
    void LogWarning(string message, string source);

    /// <summary>Logs error message to Bastion's Output console.</summary>
    void LogError(string message, string source);
}
