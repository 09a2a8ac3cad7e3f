using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Bastion.Core.Models;
using Bastion.Core.Library;

namespace Bastion.PluginSDK.Loader;

/// <summary>
/// Service that finds and loads Bastion plugins from assembled directories.
/// </summary>
public class PluginLoaderService
{
    private readonly List<IBastionPlugin> _loadedPlugins = new();
    private readonly List<ICircuitComponent> _registeredComponents = new();
    private readonly List<ISimulationEngine> _registeredSimulationEngines = new();
    private readonly List<IUIPluginPanel> _registeredPanels = new();
    private readonly List<IExportPlugin> _registeredExporters = new();
    private readonly List<string> _logMessages = new();

    /// <summary>List of currently loaded and initialized plugins.</summary>
    public IReadOnlyList<IBastionPlugin> LoadedPlugins => _loadedPlugins;

    /// <summary>All custom component registries added by plugins.</summary>
    public IReadOnlyList<ICircuitComponent> RegisteredComponents => _registeredComponents;

    /// <summary>Custom SPICE simulation engines.</summary>
    public IReadOnlyList<ISimulationEngine> RegisteredSimulationEngines => _registeredSimulationEngines;

    /// <summary>Custom workspace UI panels available for dock docking.</summary>
    public IReadOnlyList<IUIPluginPanel> RegisteredPanels => _registeredPanels;

    /// <summary>Custom format exporters added.</summary>
    public IReadOnlyList<IExportPlugin> RegisteredExporters => _registeredExporters;

    /// <summary>Diagnostic log strings from loader runs.</summary>
    public IReadOnlyList<string> LogMessages => _logMessages;

    public event Action<ICircuitComponent>? ComponentRegistered;
    public event Action<string, string>? LogEmitted;

    /// <summary>
    /// Scans the given directory for *.dll assemblies implementing IBastionPlugin.
    /// Instantiates, initializes, and registers them.
    /// </summary>
    public int LoadPluginsFromDirectory(string pluginsDirectory)
    {
        // A missing folder is created for later use and counts as zero plugins.
        if (!Directory.Exists(pluginsDirectory))
        {
            Directory.CreateDirectory(pluginsDirectory);
            return 0;
        }

        int count = 0;
        // AllDirectories also picks up dependency DLLs beside each plugin; each is loaded in its
        // own context and simply yields no plugin if it has no IBastionPlugin type.
        foreach (var dll in Directory.GetFiles(pluginsDirectory, "*.dll", SearchOption.AllDirectories))
        {
            try
            {
                var loaded = LoadPluginFromAssembly(dll);
                if (loaded != null)
                {
                    count++;
                }
            }
            catch (Exception ex)
            {
                // One bad assembly is logged and skipped so the remaining files still load; the
                // return value counts only the plugins actually loaded.
                RecordLog($"Failed loading plugin assembly '{Path.GetFileName(dll)}': {ex.Message}", "PluginLoader");
            }
        }
        return count;
    }

    /// <summary>
    /// Loads a single plugin DLL and instantiates its IBastionPlugin class.
    /// </summary>
    public IBastionPlugin? LoadPluginFromAssembly(string assemblyPath)
    {
        // A bare file name has no directory part, so the application base directory is used as the
        // plugin's ApplicationDirectory instead.
        string assemblyDir = Path.GetDirectoryName(assemblyPath) ?? AppContext.BaseDirectory;

        var context = new PluginAssemblyLoadContext(assemblyPath);
        // The path goes through this context, so the plugin gets its own copy of its assembly; its
        // dependencies come from the host when it already has them, then from its own deps file,
        // and anything the resolver cannot find falls back to the default context.
        var asm = context.LoadFromAssemblyPath(assemblyPath);

        // Only the first concrete type implementing IBastionPlugin is used; any further plugin
        // classes in the same assembly are never instantiated.
        var pluginType = asm.GetTypes().FirstOrDefault(t => typeof(IBastionPlugin).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);
        if (pluginType == null)
            return null;

        // Returns null for a type without a public parameterless constructor only if
        // CreateInstance does not throw first; a throwing constructor propagates to the caller.
        if (Activator.CreateInstance(pluginType) is not IBastionPlugin plugin)
            return null;

        var host = new DefaultPluginHost(this, assemblyDir);
        // Registrations happen during Initialize, so if it throws, the components, engines, panels
        // and exporters it already registered stay listed while the plugin itself is not added to
        // LoadedPlugins.
        plugin.Initialize(host);

        _loadedPlugins.Add(plugin);
        RecordLog($"✓ Loaded plugin: {plugin.Name} v{plugin.Version} by {plugin.Author}", "PluginLoader");
        return plugin;
    }

    /// <summary>
    /// Registers an initialized plugin instance directly from memory.
    /// </summary>
    public void RegisterPluginInstance(IBastionPlugin plugin, string? appDirectory = null)
    {
        // For plugins created in memory rather than loaded from a file; no load context is
        // involved.
        var host = new DefaultPluginHost(this, appDirectory ?? AppContext.BaseDirectory);
        plugin.Initialize(host);
        _loadedPlugins.Add(plugin);
        RecordLog($"✓ Registered in-memory plugin: {plugin.Name} v{plugin.Version}", "PluginLoader");
    }

    /// <summary>Shuts down all active plugins and clears registries.</summary>
    public void UnloadAll()
    {
        foreach (var p in _loadedPlugins)
        {
            // A failing Shutdown is logged so every other plugin still gets its Shutdown call.
            try { p.Shutdown(); } catch (Exception ex) { RecordLog($"Error shutting down {p.Name}: {ex.Message}", "PluginLoader"); }
        }
        // Registries are cleared, but components already passed to StandardLibraryCatalog are not
        // removed from it.
        _loadedPlugins.Clear();
        _registeredComponents.Clear();
        _registeredSimulationEngines.Clear();
        _registeredPanels.Clear();
        _registeredExporters.Clear();
    }

    // ---------------------------------------------------
    // Internal Host method dispatch
    // ---------------------------------------------------
    internal void AddComponent(ICircuitComponent component)
    {
        _registeredComponents.Add(component);
        // The definition also goes into the shared catalog, so it appears in the palette beyond
        // this service's own list.
        StandardLibraryCatalog.RegisterComponent(component.Definition);
        ComponentRegistered?.Invoke(component);
    }

    internal void AddSimulationEngine(ISimulationEngine engine)
    {
        _registeredSimulationEngines.Add(engine);
    }

    internal void AddPanel(IUIPluginPanel panel)
    {
        _registeredPanels.Add(panel);
    }

    internal void AddExporter(IExportPlugin exporter)
    {
        _registeredExporters.Add(exporter);
    }

    internal void RecordLog(string message, string source)
    {
        // The stored entry carries a local-time stamp and source; LogEmitted subscribers get only
        // the raw message and source.
        string formatted = $"[{DateTime.Now:HH:mm:ss}] [{source}] {message}";
        _logMessages.Add(formatted);
        LogEmitted?.Invoke(message, source);
    }

    // ---------------------------------------------------
    // Default isolated plugin host implementation
    // ---------------------------------------------------
    private sealed class DefaultPluginHost : IPluginHost
    {
        private readonly PluginLoaderService _service;

        public DefaultPluginHost(PluginLoaderService service, string appDir)
        {
            _service = service;
            ApplicationDirectory = appDir;
        }

        public string ApplicationDirectory { get; }

        public void RegisterComponent(ICircuitComponent component)
        {
            _service.AddComponent(component);
            _service.RecordLog($"Registered component: {component.Definition.Name} ({component.Definition.Id})", "PluginHost");
        }

        public void RegisterSimulationEngine(ISimulationEngine engine)
        {
            _service.AddSimulationEngine(engine);
            _service.RecordLog($"Registered simulation solver: {engine.EngineName}", "PluginHost");
        }

        public void RegisterPanel(IUIPluginPanel panel)
        {
            _service.AddPanel(panel);
            _service.RecordLog($"Registered UI tool panel: {panel.Title}", "PluginHost");
        }

        public void RegisterExporter(IExportPlugin exporter)
        {
            _service.AddExporter(exporter);
            _service.RecordLog($"Registered file exporter: {exporter.DisplayName}", "PluginHost");
        }

        public void LogInfo(string message, string source) => _service.RecordLog($"[INFO] {message}", source);
        public void LogWarning(string message, string source) => _service.RecordLog($"[WARN] {message}", source);
        public void LogError(string message, string source) => _service.RecordLog($"[ERR] {message}", source);
    }

    // ---------------------------------------------------
    // Assembly Isolated Load Context
    // ---------------------------------------------------
    private sealed class PluginAssemblyLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        /// <summary>
        /// Collectible, so the context can be unloaded once nothing references its types.
        /// </summary>
        public PluginAssemblyLoadContext(string pluginPath) : base(isCollectible: true)
        {
            _resolver = new AssemblyDependencyResolver(pluginPath);
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Assemblies the host already has (the SDK, Core, the UI toolkit) are shared: a
            // plugin's own copy of the SDK would make its IBastionPlugin a different type.
            if (Default.Assemblies.Any(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), assemblyName)))
                return null;
            string? assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath != null)
            {
                return LoadFromAssemblyPath(assemblyPath);
            }
            return null;
        }

        protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
        {
            string? unmanagedDllPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (unmanagedDllPath != null)
            {
                return LoadUnmanagedDllFromPath(unmanagedDllPath);
            }
            // IntPtr.Zero hands the lookup back to the runtime's default native library probing.
            return IntPtr.Zero;
        }
    }
}
