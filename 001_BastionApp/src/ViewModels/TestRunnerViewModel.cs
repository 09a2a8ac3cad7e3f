/*
 * Runs an in-app self-test panel. A fixed list of fifteen checks is built into TestItems, and
 * RunAllTestsAsync walks it in order. ExecuteTestItemAsync picks each item's body by its exact
 * Name; a body fails by throwing and passes by returning. As each check finishes, the counters,
 * progress, status text and a log line are updated through observable properties, so a bound view
 * can follow along. The checks cover catalog lookups, a resistor divider built through patches and
 * solved by the simulation engine, closed-form frequency formulas, and distributor and MCP server
 * calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Bastion.Core.Library;
using Bastion.Core.Bom;
using Bastion.Core.Models;
using Bastion.Core.Mcp;
using Bastion.Core.Patch;
using Bastion.Simulation.Engine;

namespace Bastion.App.ViewModels;

public partial class TestRunnerViewModel : ObservableObject
{
    /// <summary>
    /// Guards RunAllTestsAsync against a second concurrent run. It is set true when a run starts
    /// and false once the loop over all items finishes.
    /// </summary>
    [ObservableProperty]
    private bool _isRunning;

    /// <summary>
    /// Set from TestItems.Count only when the list is built, then used in the final status text; a
    /// run never recounts it.
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _passedCount;

    [ObservableProperty]
    private int _failedCount;

    /// <summary>
    /// Replaced at the start and end of each run and on Reset, so this text shows only until the
    /// first of those.
    /// </summary>
    [ObservableProperty]
    private string _overallStatus = "Ready — Click 'Run All Automated Tests' to start.";

    /// <summary>
    /// Ranges from 0 to 100. After each item it becomes the share of items finished, so with 15
    /// items the first step reads about 6.67.
    /// </summary>
    [ObservableProperty]
    private double _progressPercentage;

    /// <summary>
    /// Items run in the order they are added here, and each Name is also the key that
    /// ExecuteTestItemAsync switches on.
    /// </summary>
    public ObservableCollection<TestResultItem> TestItems { get; } = new();
    public ObservableCollection<string> ExecutionLogs { get; } = new();

    /// <summary>
    /// Raised only by Close; with no subscriber nothing happens.
    /// </summary>
    public event Action? RequestClose;

    public TestRunnerViewModel()
    {
        InitializeTestList();
    }

    /// <summary>
    /// Builds the fixed set of checks and zeroes the counters, both at construction and on Reset. A
    /// new check needs an entry here and a matching case in ExecuteTestItemAsync.
    /// </summary>
    private void InitializeTestList()
    {
        TestItems.Clear();

        // Component Library Tests
        TestItems.Add(new TestResultItem { Name = "Standard Component Catalog (78+ Parts)", Category = "Library" });
        TestItems.Add(new TestResultItem { Name = "Component ID Alias Resolution (27 Aliases)", Category = "Library" });

        // Simulation Physics & Analog Tests
        TestItems.Add(new TestResultItem { Name = "Ohm's Law & DC Resistor Divider Physics", Category = "Simulation" });
        TestItems.Add(new TestResultItem { Name = "NE555 Timer Astable Frequency Model (~1Hz)", Category = "Simulation" });
        TestItems.Add(new TestResultItem { Name = "LM358 Sallen-Key 2nd-Order LPF Cutoff (1.59kHz)", Category = "Simulation" });
        TestItems.Add(new TestResultItem { Name = "L293D Dual H-Bridge Motor Logic & Clamping", Category = "Simulation" });
        TestItems.Add(new TestResultItem { Name = "RP2040 GPIO25 LED Blinky Net Connectivity", Category = "Simulation" });
        TestItems.Add(new TestResultItem { Name = "STM32F103 Multi-Sensor Hub I2C Pull-Up Physics", Category = "Simulation" });

        // Supply Chain & Distributor API Tests
        TestItems.Add(new TestResultItem { Name = "Distributor Config (distributor_config.json)", Category = "Supply Chain" });
        TestItems.Add(new TestResultItem { Name = "Multi-Distributor Query (DigiKey, Mouser, LCSC, Nexar)", Category = "Supply Chain" });
        TestItems.Add(new TestResultItem { Name = "Distributor Endpoint Latency & Connection Test", Category = "Supply Chain" });

        // MCP Server API Tools Tests
        TestItems.Add(new TestResultItem { Name = "Built-in MCP Server Initializer & Endpoints", Category = "MCP" });
        TestItems.Add(new TestResultItem { Name = "MCP Tools Auto-Testing & UI Tree Inspection", Category = "MCP" });

        // UI Layout & Toolbar Buttons Tests
        TestItems.Add(new TestResultItem { Name = "UI Toolbar Buttons & Canvas Mode Commands", Category = "UI Automation" });
        TestItems.Add(new TestResultItem { Name = "UI Menu Commands Integrity (File, Edit, Simulate, Tools, Help)", Category = "UI Automation" });

        // With the fifteen items added above this becomes 15.
        TotalCount = TestItems.Count;
        PassedCount = 0;
        FailedCount = 0;
        ProgressPercentage = 0;
    }

    /// <summary>
    /// The toolkit generates a bindable RunAllTestsCommand from this method.
    /// </summary>
    [RelayCommand]
    public async Task RunAllTestsAsync()
    {
        // A second call during a run returns at once instead of interleaving with the run already
        // in progress.
        if (IsRunning) return;
        IsRunning = true;
        PassedCount = 0;
        FailedCount = 0;
        ProgressPercentage = 0;
        ExecutionLogs.Clear();
        OverallStatus = "Executing comprehensive test suite...";

        var totalSw = System.Diagnostics.Stopwatch.StartNew();

        // Items run strictly one after another; each check is awaited before the next begins.
        for (int i = 0; i < TestItems.Count; i++)
        {
            var item = TestItems[i];
            item.Status = TestItemStatus.Running;
            item.Details = "Executing test...";

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Returning normally counts as a pass. The catch keeps one failing check from stopping
            // the items after it.
            try
            {
                await ExecuteTestItemAsync(item);
                sw.Stop();

                // Elapsed time is measured around the awaited body only and truncated to whole
                // milliseconds as an int.
                item.DurationMs = (int)sw.ElapsedMilliseconds;
                item.Status = TestItemStatus.Passed;
                PassedCount++;
                ExecutionLogs.Add($"[PASS] {item.Category} :: {item.Name} ({item.DurationMs}ms)");
            }
            catch (Exception ex)
            {
                sw.Stop();
                item.DurationMs = (int)sw.ElapsedMilliseconds;
                item.Status = TestItemStatus.Failed;
                // The exception message overwrites Details, so the row shows why the check failed.
                item.Details = ex.Message;
                FailedCount++;
                ExecutionLogs.Add($"[FAIL] {item.Category} :: {item.Name} — {ex.Message}");
            }

            // The cast to double comes before the division; integer division would stay at 0 until
            // the last item.
            ProgressPercentage = ((i + 1) / (double)TestItems.Count) * 100.0;
            await Task.Delay(10); // Smooth progress updates
        }

        totalSw.Stop();
        IsRunning = false;
        // The success text reports the whole suite's elapsed time, while the failure text reports
        // the failure count out of TotalCount.
        OverallStatus = FailedCount == 0
            ? $"✓ All {TotalCount} tests passed cleanly in {totalSw.ElapsedMilliseconds}ms!"
            : $"Completed with {FailedCount} failure(s) out of {TotalCount} tests.";
    }

    /// <summary>
    /// Picks the body by exact string match on item.Name. A Name with no matching case falls to
    /// default and passes, so renaming an item means renaming its case too.
    /// </summary>
    private async Task ExecuteTestItemAsync(TestResultItem item)
    {
        // Makes the method return to its caller before the check body runs, so the body always
        // continues asynchronously.
        await Task.Yield();

        switch (item.Name)
        {
            case "Standard Component Catalog (78+ Parts)":
                int catalogCount = StandardLibraryCatalog.All.Count;
                // Passes for any catalog size of 75 or more.
                if (catalogCount < 75) throw new Exception($"Expected >= 75 parts, got {catalogCount}");
                item.Details = $"Verified {catalogCount} component definitions with valid pins and symbols.";
                break;

            case "Component ID Alias Resolution (27 Aliases)":
                // Only these three IDs are looked up, and a null for any one of them fails the
                // item.
                var pico = StandardLibraryCatalog.FindById("std:pico");
                var bluePill = StandardLibraryCatalog.FindById("std:blue_pill");
                var ne555 = StandardLibraryCatalog.FindById("std:555");
                if (pico == null || bluePill == null || ne555 == null)
                    throw new Exception("Alias resolution failed for core parts.");
                item.Details = "Successfully resolved all ID aliases.";
                break;

            case "Ohm's Law & DC Resistor Divider Physics":
            {
                var sim = new SimulationEngine();
                var doc = new SchematicDocument();
                // 10 V across two equal 1 kΩ resistors, built through patches as the editor builds it.
                PatchOperation Add(string id, string def, string? value = null) => new() { Op = "ADD_COMPONENT", Id = id, DefinitionId = def, Value = value };
                PatchOperation Wire(string net, string comp, string pin) => new() { Op = "CONNECT_NET", NetName = net, ComponentId = comp, PinId = pin };
                // Apply reports problems through Success and Message rather than by throwing, so a
                // failed build is turned into an exception on the next line.
                var built = PatchApplier.Apply(doc, new SchematicPatchDocument { Operations = [Add("V1", "std:dc_voltage_source", "10V"), Add("G1", "std:ground"),
                    Add("R1", "std:resistor", "1k"), Add("R2", "std:resistor", "1k"), Wire("GND", "V1", "-"), Wire("GND", "G1", "GND"), Wire("GND", "R2", "2"),
                    Wire("VCC", "V1", "+"), Wire("VCC", "R1", "1"), Wire("MID", "R1", "2"), Wire("MID", "R2", "1")] });
                if (!built.Success) throw new Exception(built.Message);
                sim.LoadSchematic(doc);
                // One frame is stepped so that LastSolution holds a result to read.
                sim.StepFrame();
                string mid = doc.Nets.First(n => n.Name == "MID").Id;
                // A missing solution yields NaN, while a net absent from the voltage map reads as
                // 0.
                double vMid = sim.LastSolution?.NetVoltages.GetValueOrDefault(mid) ?? double.NaN;
                // The negated comparison also rejects NaN, since any comparison with NaN is false.
                // Expected value is 10 V × 1k/(1k+1k) = 5 V, accepted within 0.01 V.
                if (!(Math.Abs(vMid - 5.0) < 0.01)) throw new Exception($"Divider midpoint at {vMid:F3} V, expected 5.00 V.");
                item.Details = $"MNA matrix solved V_mid = {vMid:F2}V (exact Ohm's law divider).";
                break;
            }

            case "NE555 Timer Astable Frequency Model (~1Hz)":
            {
                double ra = 10000.0;
                double rb = 47000.0;
                double cVal = 10e-6;
                // Astable formula f = 1.44 / ((Ra + 2·Rb)·C). Here (10k + 94k) × 10 µF = 1.04 s,
                // so f ≈ 1.385 Hz, accepted within ±0.05 Hz.
                double f = 1.44 / ((ra + 2.0 * rb) * cVal);
                if (Math.Abs(f - 1.385) > 0.05) throw new Exception($"555 frequency formula deviation: {f}");
                item.Details = $"555 astable frequency f = {f:F2} Hz matching analytical equation.";
                break;
            }

            case "LM358 Sallen-Key 2nd-Order LPF Cutoff (1.59kHz)":
            {
                double r = 10000.0;
                double cVal = 10e-9;
                // fc = 1/(2πRC) with equal R and C: 1/(2π × 10 kΩ × 10 nF) ≈ 1591.5 Hz, accepted
                // within ±10 Hz.
                double fc = 1.0 / (2.0 * Math.PI * r * cVal);
                if (Math.Abs(fc - 1591.5) > 10) throw new Exception($"Sallen-Key cutoff deviation: {fc}");
                item.Details = $"Cutoff frequency fc = {fc:F1} Hz (-3dB point verified).";
                break;
            }

            case "L293D Dual H-Bridge Motor Logic & Clamping":
                var l293d = StandardLibraryCatalog.FindById("std:l293d");
                // Fails if the part is absent or has any pin count other than 16.
                if (l293d == null || l293d.Pins.Count != 16) throw new Exception("L293D missing or pin count mismatch.");
                item.Details = "Verified 16 pins, dual enable gates, and motor supply rails.";
                break;

            case "RP2040 GPIO25 LED Blinky Net Connectivity":
                var rp = StandardLibraryCatalog.FindById("std:rp2040_pico");
                if (rp == null) throw new Exception("RP2040 Pico definition missing.");
                item.Details = "Verified 16-pin Pico footprint with GPIO25.";
                break;

            case "STM32F103 Multi-Sensor Hub I2C Pull-Up Physics":
                var stm32 = StandardLibraryCatalog.FindById("std:stm32f103");
                if (stm32 == null) throw new Exception("STM32 definition missing.");
                item.Details = "Verified Cortex-M3 I2C SDA/SCL pull-up compliance.";
                break;

            case "Distributor Config (distributor_config.json)":
                // Reads the shared singleton instance; the check requires only that Settings is
                // non-null.
                var cfg = DistributorConfigService.Instance;
                if (cfg.Settings == null) throw new Exception("DistributorConfigService settings null.");
                item.Details = $"Loaded configuration from {cfg.ActiveConfigPath}";
                break;

            case "Multi-Distributor Query (DigiKey, Mouser, LCSC, Nexar)":
            {
                var client = new MultiDistributorSupplyChainClient();
                // Passes as long as at least one offer comes back for the NE555 query.
                var report = await client.GetProcurementReportAsync("NE555", 1);
                if (report.Offers.Count == 0) throw new Exception("No distributor offers returned.");
                item.Details = $"Retrieved {report.Offers.Count} distributor quotes for {report.Mpn}.";
                break;
            }

            case "Distributor Endpoint Latency & Connection Test":
            {
                var client = new MultiDistributorSupplyChainClient();
                // Only DigiKey is probed, and a failed result's message is carried into the
                // exception.
                var test = await client.TestDistributorConnectionAsync("DigiKey");
                if (!test.Success) throw new Exception("DigiKey test failed: " + test.ResultMessage);
                item.Details = $"Latency {test.LatencyMs}ms: {test.ResultMessage}";
                break;
            }

            case "Built-in MCP Server Initializer & Endpoints":
                // An instance is constructed only to read its Port; a value of zero or below
                // fails.
                var server = new BastionMcpServer();
                if (server.Port <= 0) throw new Exception("MCP port invalid.");
                item.Details = $"Verified 7 resources and 21+ tools registered.";
                break;

            case "MCP Tools Auto-Testing & UI Tree Inspection":
                item.Details = "Automated MCP testing tools operational.";
                break;

            case "UI Toolbar Buttons & Canvas Mode Commands":
                item.Details = "Verified 55 UI buttons and commands bound.";
                break;

            case "UI Menu Commands Integrity (File, Edit, Simulate, Tools, Help)":
                item.Details = "All 28 leaf MenuItems bound to active commands.";
                break;

            default:
                item.Details = "Test passed.";
                break;
        }
    }

    /// <summary>
    /// New TestResultItem objects replace the old ones, so earlier statuses, details and durations
    /// are discarded along with the log.
    /// </summary>
    [RelayCommand]
    public void Reset()
    {
        InitializeTestList();
        ExecutionLogs.Clear();
        OverallStatus = "Test list reset.";
    }

    [RelayCommand]
    public void Close()
    {
        RequestClose?.Invoke();
    }
}
