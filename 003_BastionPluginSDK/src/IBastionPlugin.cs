using System;

namespace Bastion.PluginSDK;

/// <summary>
/// Standard interface that all Bastion external simulator/UI extensions must implement.
/// Automatically discovered and loaded by PluginLoaderService.
/// </summary>
public interface IBastionPlugin
{
    /// <summary>Unique reverse-domain identifier, e.g. "com.example.thermal-analyzer".</summary>
    string Id { get; }
    
    /// <summary>Friendly display name.</summary>
    string Name { get; }
    
    /// <summary>Semantic version string (e.g. "1.0.0").</summary>
    string Version { get; }
    
    /// <summary>Author name or contact.</summary>
    string Author { get; }

    /// <summary>Short description of the plugin's functionality.</summary>
    string Description { get; }

    /// <summary>
    /// Called after plugin assembly is loaded and dependency resolution is complete.
    /// At this stage, the plugin MUST register components, solvers, or UI panels via the provided host.
    /// </summary>
    void Initialize(IPluginHost host);

    /// <summary>
    /// Called when the plugin is unloaded or application is shutting down.
    /// Useful for releasing native resources or shutting down background threads.
    /// </summary>
    void Shutdown();
}
