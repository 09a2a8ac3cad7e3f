/*
 * Builds a plug-in assembly from the source text below into the working directory's plugins
 * folder, next to a file that is not an assembly, and then opens the workbench. The test checks
 * each of the halver plug-in's parts there: its palette entry, its bottom panel tab and its log
 * line. It also checks that its engine takes part in a simulation and that its exporter runs from
 * the menu, and that the broken file is logged as an error. Both files are removed in finally.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Bastion.App.Services;
using Bastion.Core.Patch;
using Bastion.Tests.Core;
using static Bastion.Tests.App.WindowJobsTests;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.App;

public class PluginHostTests
{
    /// <summary>A part that halves the voltage on its IN pin at its OUT pin, with a panel and an exporter.</summary>
    private const string HalverSource = """
        using System.Collections.Generic;
        using System.Linq;
        using Bastion.Core.Library;
        using Bastion.Core.Models;
        using Bastion.PluginSDK;

        public sealed class HalverPlugin : IBastionPlugin
        {
            public string Id => "test.halver";
            public string Name => "Halver pack";
            public string Version => "1.0.0";
            public string Author => "tests";
            public string Description => "A halving part, its panel, exporter and engine.";
            public void Initialize(IPluginHost host)
            {
                host.RegisterComponent(new HalverPart());
                host.RegisterPanel(new HalverPanel());
                host.RegisterExporter(new HalverExporter());
                host.RegisterSimulationEngine(new HalverEngine());
                host.LogInfo("halver ready", "Halver");
            }
            public void Shutdown() { }
        }

        public sealed class HalverPart : ICircuitComponent
        {
            public ComponentDefinition Definition { get; } = new()
            {
                Id = "plugin:halver", Name = "Plug-in halver", Prefix = "H",
                Pins = [new("IN", "IN", ElectricalType.Input, -20, 0), new("OUT", "OUT", ElectricalType.Output, 20, 0)],
            };
            public string? CustomSvgSymbol => null;
            public string? SpiceSubcircuitModel => null;
            public IReadOnlyDictionary<string, object?> DefaultParameters { get; } = new Dictionary<string, object?>();
        }

        public sealed class HalverPanel : IUIPluginPanel
        {
            public string PanelId => "halver.panel";
            public string Title => "Halver";
            public string Icon => "";
            public double PreferredHeight => 200;
            public object CreatePanelControl() => new Avalonia.Controls.TextBlock { Text = "Halver panel" };
        }

        public sealed class HalverExporter : IExportPlugin
        {
            public string ExporterId => "halverlist";
            public string DisplayName => "halver list";
            public string DefaultExtension => ".hlv";
            public string Filter => "Halver list (*.hlv)|*.hlv";
            public string ExportToString(SchematicDocument document) => string.Join(",", document.Components.Select(c => c.Id));
        }

        public sealed class HalverEngine : ISimulationEngine
        {
            public string EngineName => "Halver engine";
            public bool CanSimulate(ComponentInstance component) => component.DefinitionId == "plugin:halver";
            public Dictionary<string, double> Step(double timeSeconds, double dtSeconds, IReadOnlyDictionary<string, double> pinVoltages)
                => new() { ["OUT"] = pinVoltages["IN"] / 2 };
            public void Reset() { }
        }
        """;

    [AvaloniaFact]
    public void A_plugin_part_panel_exporter_and_engine_all_work_in_the_workbench_and_a_broken_plugin_is_logged()
    {
        // The working directory is the per-run folder that TestApp sets, so the plugins folder is
        // private to this run.
        string plugins = Directory.CreateDirectory("plugins").FullName;
        string halver = Path.Combine(plugins, "HalverPlugin.dll"), broken = Path.Combine(plugins, "Broken.dll");
        PluginLoaderServiceTests.CompilePlugin(halver, HalverSource);
        // Both files must exist before Open, since only what Open leaves behind is checked.
        File.WriteAllText(broken, "not an assembly");
        var (main, vm) = Open();
        try
        {
            // The search filter narrows the palette so the plug-in part is listed by its
            // definition name.
            vm.ComponentPalette.SearchText = "halver";
            Assert.Contains(vm.ComponentPalette.Categories.SelectMany(c => c.Items), d => d.Name == "Plug-in halver");

            // The plug-in panel is expected to be the last tab, after the built-in ones.
            var tab = main.FindControl<TabControl>("BottomTabs")!.Items.OfType<TabItem>().Last();
            Assert.Equal("Halver", tab.Header);
            vm.IsBottomDrawerOpen = true;
            tab.IsSelected = true;
            // The drawer must be open, the tab selected and layout run before the panel's
            // TextBlock is in the visual tree.
            main.UpdateLayout();
            Assert.Contains("Halver panel", Texts(main));

            // The message from LogInfo shows up with an "[INFO] " prefix under the category the
            // plug-in passed.
            Assert.Contains(vm.LogTerminal.FilteredEntries, e => e.Category == "Halver" && e.Message == "[INFO] halver ready");
            Assert.Contains(vm.LogTerminal.FilteredEntries, e => e.Level == LogLevel.Error && e.Message.StartsWith("Failed loading plugin assembly 'Broken.dll'"));

            // 5 V into IN; OUT drives 2.5 V through the pin's 25 Ω into 1 kΩ.
            vm.NewSheet();
            // The halver takes the source's 5 V on IN, and its OUT feeds R1 back to ground, so the
            // engine's output is the only thing driving the OUT net.
            vm.ApplyPatch(new SchematicPatchDocument
            {
                Operations = [Part("V1", "std:dc_voltage_source", "5V"), Part("G1", "std:ground"), Part("H1", "plugin:halver"), Part("R1", "std:resistor", "1k"),
                              .. Net("GND", "V1.-", "G1.GND", "R1.2"), .. Net("IN", "V1.+", "H1.IN"), .. Net("OUT", "H1.OUT", "R1.1")],
            });
            for (int i = 0; i < 3; i++) vm.SimulationEngine.StepFrame();
            // 2.5 V across 25 Ω plus 1000 Ω in series leaves 2.5 × 1000 / 1025 ≈ 2.439 V on OUT,
            // checked to within 1 mV.
            Assert.Equal(2.5 * 1000 / 1025, vm.SimulationEngine.LastSolution!.NetVoltages["OUT"], 1e-3);

            // The exporter's menu item is titled "Export " plus its display name, and Single
            // requires exactly one such item.
            var export = main.GetLogicalDescendants().OfType<MenuItem>().Single(m => m.Header as string == "Export halver list");
            export.Command!.Execute(export.CommandParameter);
            // The written path follows "to: " in the status message.
            string written = vm.StatusMessage[(vm.StatusMessage.IndexOf("to: ") + 4)..];
            Assert.EndsWith(".hlv", written);
            // The exporter joins component ids in the order the patch added them.
            Assert.Equal("V1,G1,H1,R1", File.ReadAllText(written));
            File.Delete(written);
        }
        finally
        {
            // Runs even when an assertion fails, so neither file stays in the plugins folder.
            main.Close();
            File.Delete(halver);
            File.Delete(broken);
        }
    }
}
