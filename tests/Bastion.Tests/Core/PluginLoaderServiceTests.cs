/*
 * Compiles a small plugin from C# source at test time with Roslyn, puts the DLL in a fresh
 * temporary folder and checks that PluginLoaderService loads it and that the part it registers
 * then appears exactly once in StandardLibraryCatalog. CompilePlugin is internal, so other test
 * classes in this assembly can call it with their own source.
 */
using Bastion.Core.Library;
using Bastion.PluginSDK.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Bastion.Tests.Core;

public class PluginLoaderServiceTests
{
    /// <summary>
    /// The plugin class is also the component it offers, and it passes itself to RegisterComponent
    /// from Initialize.
    /// </summary>
    private const string PluginSource = """
        using System.Collections.Generic;
        using Bastion.Core.Library;
        using Bastion.PluginSDK;

        public sealed class ThermistorPlugin : IBastionPlugin, ICircuitComponent
        {
            public string Id => "test.thermistor";
            public string Name => "Thermistor pack";
            public string Version => "1.0.0";
            public string Author => "tests";
            public string Description => "Adds a thermistor.";
            public void Initialize(IPluginHost host) => host.RegisterComponent(this);
            public void Shutdown() { }
            public ComponentDefinition Definition { get; } = new() { Id = "plugin:ntc_test", Name = "NTC 10k", Prefix = "TH" };
            public string? CustomSvgSymbol => null;
            public string? SpiceSubcircuitModel => null;
            public IReadOnlyDictionary<string, object?> DefaultParameters { get; } = new Dictionary<string, object?>();
        }
        """;

    [Fact]
    public void Loads_a_plugin_from_its_folder_and_lists_its_part_in_the_catalog()
    {
        string folder = Path.Combine(Path.GetTempPath(), $"bastion-plugins-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        CompilePlugin(Path.Combine(folder, "ThermistorPlugin.dll"));
        // A plugin built against the SDK ships its own copy of the SDK and Core beside itself.
        foreach (var shared in new[] { typeof(PluginLoaderService), typeof(ComponentDefinition) })
            File.Copy(shared.Assembly.Location, Path.Combine(folder, Path.GetFileName(shared.Assembly.Location)));
        var loader = new PluginLoaderService();

        // The return value is the number of plugins loaded, which is 1 for this single DLL holding
        // one plugin class.
        int loaded = loader.LoadPluginsFromDirectory(folder);

        Assert.Equal(1, loaded);
        Assert.Equal("Thermistor pack", Assert.Single(loader.LoadedPlugins).Name);
        // The catalog is reached through static members, so the part is visible to any code after
        // loading; the Single check fails if the part were listed twice.
        Assert.Equal("NTC 10k", StandardLibraryCatalog.FindById("plugin:ntc_test")?.Name);
        Assert.Single(StandardLibraryCatalog.All, d => d.Id == "plugin:ntc_test");
    }

    internal static void CompilePlugin(string path, string source = PluginSource)
    {
        // References every assembly in the runtime's TRUSTED_PLATFORM_ASSEMBLIES list, so the
        // plugin source compiles against the same Core and SDK types the tests use.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Select(p => MetadataReference.CreateFromFile(p));
        // Builds a DLL named after the output file, with nullable annotations enabled to match the
        // string? members in the source.
        var compilation = CSharpCompilation.Create(
            Path.GetFileNameWithoutExtension(path),
            [CSharpSyntaxTree.ParseText(source)],
            references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        var emitted = compilation.Emit(path);
        // If compilation fails, the compiler diagnostics become the assertion message.
        Assert.True(emitted.Success, string.Join("\n", emitted.Diagnostics));
    }
}
