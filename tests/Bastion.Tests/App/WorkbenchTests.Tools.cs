/*
 * Drives the jobs the workbench starts from its keys, menus and drawers on a shown workbench and
 * reads their results back. Those results come from the schematic, from the window's text, or from
 * files found by the newest write time or by the path in a status message. It covers healing and
 * behavioural extraction, exports under a comma-decimal culture, snapshot diff and restore, BOM
 * quotes and CSV exports, and parts ingested from several formats.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Bastion.App.ViewModels;
using Bastion.App.Views;
using Bastion.Core.Library;
using Bastion.Core.Patch;
using Bastion.Simulation.Spice;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.App;

/// <summary>The jobs the workbench's menus and drawer start: exports, verification, history, BOM and part ingestion.</summary>
public partial class WorkbenchTests
{
    [AvaloniaFact]
    public async Task F7_heals_an_overloaded_resistor_and_the_circuit_extracts_to_a_behavioural_module()
    {
        var (window, vm) = Open();
        var r1 = vm.CurrentSchematic.Components.Single(c => c.Id == "R1");
        r1.Value = "10";                                         // 0.3 A through 10 Ω: far past its wattage

        // F7 starts the self-correction, which finishes asynchronously and reports through the
        // status message.
        window.KeyPress(Key.F7, RawInputModifiers.None, PhysicalKey.F7, null);
        await Until(() => vm.StatusMessage.StartsWith("✓ AI Self-Correction Healed"));
        // The healed value is parsed with its unit suffix and must be at least 40 Ω; the value
        // itself is shown on failure.
        Assert.True(SpiceNetlistGenerator.ParseSpiceValue(r1.Value, 0) >= 40, r1.Value);

        vm.ExtractBehavioralModel();
        // The extracted module is read back from custom_modules under the working directory.
        var module = JsonDocument.Parse(File.ReadAllText(Path.Combine("custom_modules", "led_and_current-limiting_resistor.edamod")));
        var parameters = module.RootElement.GetProperty("parameters");
        Assert.Equal("LED_A", parameters.GetProperty("outputNet").GetString());
        Assert.InRange(parameters.GetProperty("theveninVoltage").GetDouble(), 1.5, 2.5);   // the LED's forward drop
        window.Close();
    }

    [AvaloniaFact]
    public async Task File_menu_exports_png_svg_kicad_openscad_gerber_and_a_gif_of_the_running_simulation()
    {
        var (window, vm) = Open();
        string exports = Path.GetFullPath("exports");
        // Picks the most recently written file, so exports from earlier tests in the same folder
        // are not read.
        string Latest(string pattern) => Directory.GetFiles(exports, pattern).OrderBy(File.GetLastWriteTimeUtc).Last();

        var culture = CultureInfo.CurrentCulture;
        // A comma as decimal separator would show up in any export that formats numbers with the
        // current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");                   // a decimal comma
        foreach (var export in new[] { vm.ExportPngCommand, vm.ExportSvgCommand, vm.ExportKiCadCommand, vm.ExportOpenScadCommand, vm.ExportPcbCommand })
        {
            export.Execute(null);
            Assert.StartsWith("✓", vm.StatusMessage);
        }
        CultureInfo.CurrentCulture = culture;
        // The first four bytes must be the PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Latest("*.png"))[..4]);
        Assert.Contains("<svg", File.ReadAllText(Latest("*.svg")));
        Assert.StartsWith("(kicad_sch", File.ReadAllText(Latest("*.kicad_sch")));
        // No comma may appear inside a coordinate list, so the schematic export is written the
        // same under any culture.
        Assert.DoesNotMatch(@"\(at [^)]*,", File.ReadAllText(Latest("*.kicad_sch")));
        Assert.Contains("(ref \"R1\")", File.ReadAllText(Latest("*.net")));
        Assert.Contains("pcb_width", File.ReadAllText(Latest("*_enclosure.scad")));
        // Dropping ".zip" from the archive path gives the folder holding the layer files.
        Assert.NotEmpty(Directory.GetFiles(Latest("*_gerber.zip")[..^4], "*.gtl"));

        // The GIF is recorded while the simulation runs, and the simulation is stopped again
        // afterwards.
        vm.ToggleSimulation();
        await vm.RecordSimulationGifCommand.ExecuteAsync(null);
        Assert.StartsWith("✓ Saved animated GIF", vm.StatusMessage);
        vm.ToggleSimulation();
        Assert.Equal("GIF89a"u8.ToArray(), File.ReadAllBytes(Latest("*.gif"))[..6]);
        window.Close();
    }

    [AvaloniaFact]
    public void History_tab_snapshots_shows_the_diff_and_restores_the_sheet()
    {
        var (window, vm) = Open();
        vm.OpenVersionHistory();
        var history = vm.VersionHistory;
        history.CreateManualSnapshotCommand.Execute(null);
        // The new manual snapshot is selected, and it serves as the checkpoint to return to.
        var checkpoint = history.SelectedSnapshot!;

        vm.SelectedComponent = vm.CurrentSchematic.Components.Single(c => c.Id == "D1");
        vm.DeleteSelected();
        history.SelectedSnapshot = history.Snapshots.Single(s => s.Id == checkpoint.Id);
        window.UpdateLayout();
        // Selecting the checkpoint after D1 was deleted shows D1 on a removed line ("-") in the
        // diff.
        Assert.Contains("  - D1 (LED (Red)) RED 2.0V", Texts(window));

        history.RestoreSelectedSnapshotCommand.Execute(null);
        Assert.Contains(vm.CurrentSchematic.Components, c => c.Id == "D1");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bom_drawer_quotes_recommends_and_exports_digikey_mouser_and_generic_csv()
    {
        var (window, vm) = Open();
        // Adds U1, the part that the single recommendation later replaces.
        vm.ApplyPatch(new SchematicPatchDocument { Operations = [Part("U1", "std:lm358")] });
        vm.ToggleBomDrawer();
        window.UpdateLayout();
        decimal listed = vm.Bom.Summary.EstimatedTotalCost;

        Click(window, "Live Quotes");
        await Until(() => vm.Bom.StatusMessage.StartsWith("Updated quotes"));
        // Live quotes must change the estimated total from the listed one.
        Assert.NotEqual(listed, vm.Bom.Summary.EstimatedTotalCost);
        Click(window, "AI Optimize");
        await Until(() => vm.Bom.IsOptimizationDrawerOpen);
        Assert.Equal("LM2904P", Assert.Single(vm.Bom.Recommendations).AlternativeMpn);
        Click(window, "✔ Apply All Recommendations");
        Assert.Contains(vm.Bom.Items, i => i.Mpn == "LM2904P");

        foreach (var (button, header) in new[] { ("DigiKey CSV", "Quantity,PartNumber"), ("Mouser CSV", "Mouser Part Number"), ("Full CSV", "Item,Designators") })
        {
            Click(window, button);
            window.UpdateLayout();
            Assert.Contains(vm.Bom.StatusMessage, Texts(window));
            // The CSV path follows ": " in the status message, which must also be shown in the
            // window.
            var csv = File.ReadAllText(vm.Bom.StatusMessage[(vm.Bom.StatusMessage.IndexOf(": ") + 2)..]);
            Assert.StartsWith(header, csv);
            Assert.Contains("LM2904P", csv);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void Parts_ingested_from_edamod_spice_pinout_kicad_and_a_datasheet_appear_in_the_palette()
    {
        var (window, vm) = Open(example: false);
        string edamod = Path.GetFullPath("probe_sensor.edamod");
        // A minimal module with a manifest and two pins, which must come back as a 2-pin palette
        // part.
        File.WriteAllText(edamod, """
            {"manifest":{"id":"custom:probe_sensor","name":"Probe Sensor"},
             "pins":[{"PinId":"1","Name":"VCC"},{"PinId":"2","Name":"OUT"}]}
            """);
        vm.ImportComponentCommand.Execute(edamod);
        vm.IngestSampleDatasheetCommand.Execute(null);

        void Import(Action<ComponentIngestionViewModel> parse)
        {
            // Each format gets a fresh ingestion window, which the import button must close.
            var studio = new ComponentIngestionViewModel();
            var win = new ComponentIngestionWindow(studio);
            win.Show();
            parse(studio);
            Click(win, "Import into Workbench & Canvas");
            Assert.False(win.IsVisible);
        }
        Import(studio => studio.ParseSpice());                    // the sample .SUBCKT OPAMP_IDEAL
        Import(studio => { studio.CustomComponentName = "Pinout Probe"; studio.ParsePinout(); });
        Import(studio =>
        {
            studio.KiCadInputText = """
                (kicad_symbol_lib (symbol "KPROBE" (property "Reference" "U")
                  (pin input line (at -5.08 0 0) (length 2.54) (name "IN") (number "1"))
                  (pin output line (at 5.08 0 180) (length 2.54) (name "OUT") (number "2"))))
                """;
            studio.ParseKiCad();
        });

        // Each ingested part is found by searching the palette for its name and must have the
        // expected pin count.
        foreach (var (name, pins) in new[] { ("Probe Sensor", 2), ("BME280", 8), ("OPAMP_IDEAL", 5), ("Pinout Probe", 6), ("KPROBE", 2) })
        {
            vm.ComponentPalette.SearchText = name;
            var part = vm.ComponentPalette.Categories.SelectMany(c => c.Items).First(d => d.Name == name);
            Assert.Equal(pins, part.Pins.Count);
        }
        window.Close();
    }

    /// <summary>Presses the button showing <paramref name="content"/> as a user would: its bound command.</summary>
    private static void Click(Window window, string content)
    {
        // Runs the bound command directly, without checking CanExecute; a button without a command
        // fails here.
        var button = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == content).FindAncestorOfType<Button>()!;
        button.Command!.Execute(button.CommandParameter);
    }
}
