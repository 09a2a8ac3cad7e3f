/*
 * Opens each analysis window headlessly the way the workbench does, often passing a factory that
 * builds a fresh schematic. Each test then drives the window's view model and reads the shown
 * text. Texts splits every TextBlock into lines, so assertions can match whole lines. Windows that
 * start work as they open are polled with Until, and then UpdateLayout runs so their text blocks
 * hold the results.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bastion.App.Controls;
using Bastion.App.ViewModels;
using Bastion.App.Views;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Verification;
using Bastion.Tests.Analyses;

namespace Bastion.Tests.App;

/// <summary>The analysis windows, opened as the workbench opens them, show what their analyses computed.</summary>
public class AnalysisWindowsTests
{
    [AvaloniaFact]
    public async Task Bode_window_plots_the_rc_sweep_with_its_corner_and_phase_margin()
    {
        // The window takes a factory rather than a document.
        var window = new BodePlotWindow(() => AcAndMonteCarloTests.LowPass());
        window.Show();
        var vm = (BodePlotViewModel)window.DataContext!;
        Assert.Equal("OUT", vm.SelectedNet!.Label);

        await vm.RunAsync();

        // The plot control must show the same result instance that the view model holds.
        Assert.Same(vm.Result, window.GetVisualDescendants().OfType<BodePlotControl>().Single().Result);
        Assert.True(vm.Result!.Points.Count > 100);
        var text = Texts(window);
        Assert.Contains("-3 dB frequency: " + BodePlotControl.FormatHz(vm.Result.MinusThreeDbHz!.Value), text);
        // A passive low-pass never reaches 0 dB from above, so the window reports that there is no
        // crossing.
        Assert.Contains("Phase margin: no 0 dB crossing", text);
    }

    [AvaloniaFact]
    public async Task Monte_carlo_window_fills_the_histogram_and_reports_the_yield()
    {
        var window = new MonteCarloWindow(() => AcAndMonteCarloTests.Divider());
        window.Show();
        var vm = (MonteCarloViewModel)window.DataContext!;
        (vm.Iterations, vm.LowText, vm.HighText) = (100, "4.99", "5.01");

        // The limits of ±10 mV around 5 V are narrow enough that the test expects a yield strictly
        // between 1 % and 99 %.
        await vm.RunAsync();

        Assert.Equal(100, vm.Result!.Samples.Count);
        Assert.Same(vm.Result, window.GetVisualDescendants().OfType<HistogramControl>().Single().Result);
        // The yield is shown as a percentage with one decimal place.
        Assert.Contains($"Yield inside limits: {vm.Result.Yield!.Value * 100:0.0} %", Texts(window));
        Assert.InRange(vm.Result.Yield!.Value, 0.01, 0.99);
    }

    [AvaloniaFact]
    public async Task Physics_verification_window_lists_every_check_with_its_result_on_opening()
    {
        var window = new PhysicsVerificationWindow();
        window.Show();
        var vm = (PhysicsVerificationViewModel)window.DataContext!;
        // The checks start when the window opens, so the test polls until results arrive.
        await Until(() => vm.HasResults);
        window.UpdateLayout();

        var text = Texts(window);
        var checks = PhysicsVerification.RunAll();
        Assert.Equal(checks.Count, vm.Rows.Count);
        foreach (var c in checks) Assert.Contains(c.Name, text);
        // Each check shows exactly one PASS or FAIL.
        Assert.Equal(checks.Count, text.Count(t => t is "PASS" or "FAIL"));
        Assert.Contains($"All {checks.Count} physics checks passed", text);
    }

    [AvaloniaFact]
    public async Task Solver_comparison_window_shows_both_simulators_per_net()
    {
        var window = new SolverComparisonWindow(() => AcAndMonteCarloTests.Divider());
        window.Show();
        var vm = (SolverComparisonViewModel)window.DataContext!;
        // The test waits until rows exist and the run has finished.
        await Until(() => vm.Rows.Count > 0 && !vm.IsRunning);
        window.UpdateLayout();

        // Only the two non-ground nets get rows.
        Assert.Equal(["OUT", "VCC"], vm.Rows.Select(r => r.NetName).Order());
        Assert.Equal(5.0, vm.Rows.Single(r => r.NetName == "OUT").NgSpice, 1e-6);
        var text = Texts(window);
        Assert.Equal(2, text.Count(t => t == "agree"));
        Assert.Contains("OUT", text);
        Assert.StartsWith("The two simulators agree on all 2 nets", vm.Summary);
    }

    [AvaloniaFact]
    public async Task Test_runner_window_runs_the_built_in_checks_and_shows_each_result()
    {
        var vm = new TestRunnerViewModel();
        var window = new TestRunnerWindow(vm);
        window.Show();

        // The run is awaited before UpdateLayout, so each item's Details text is already shown.
        await vm.RunAllTestsAsync();
        window.UpdateLayout();

        Assert.All(vm.TestItems, i => Assert.Equal(TestItemStatus.Passed, i.Status));
        Assert.Equal(vm.TotalCount, vm.PassedCount);
        var text = Texts(window);
        foreach (var item in vm.TestItems) Assert.Contains(item.Details, text);
        Assert.Contains("MNA matrix solved V_mid = 5.00V (exact Ohm's law divider).", text);

        // CloseCommand hides the window.
        vm.CloseCommand.Execute(null);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Code_editor_checks_the_default_sketch_and_assembles_the_risc_v_template()
    {
        var vm = new CodeEditorViewModel();
        var view = new CodeEditorView { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();

        await vm.CompileAndFlashAsync();
        Assert.False(vm.CompilationFailed, vm.CompilationStatus);
        Assert.StartsWith("✔ Flash Succeeded", vm.CompilationStatus);

        // Switching the language loads the RISC-V template as main.S.
        vm.SelectedLanguage = "Assembly (RISC-V)";
        Assert.Equal("main.S", vm.LoadedFirmwareFileName);
        await vm.CompileAndFlashAsync();
        Assert.False(vm.CompilationFailed, vm.CompilationStatus);
        Assert.StartsWith("✔ Assembled", vm.CompilationStatus);
        Assert.Contains(vm.CompilationStatus, Texts(window));
    }

    [AvaloniaFact]
    public void Logic_analyzer_records_the_engine_nets_on_its_channels()
    {
        var vm = new LogicAnalyzerViewModel();
        new Window { Content = new LogicAnalyzerView { DataContext = vm } }.Show();
        var engine = new SimulationEngine();
        engine.LoadSchematic(AcAndMonteCarloTests.Divider());
        engine.StepFrame();
        vm.Source.Engine = engine;
        (vm.Source.ChannelNets[0], vm.Source.ChannelNets[1], vm.Source.ChannelNets[2]) = ("VCC", "GND", "OUT");
        // At a 6 V threshold, VCC at 10 V reads high, while GND at 0 V and OUT at 5 V read low.
        // Channel 0 is VCC, which gives the mask 0b001.
        vm.Source.ThresholdVolts = 6;

        vm.Source.Capture();
        // Running the dispatcher's queued jobs delivers the capture to the view model before the
        // asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(1, vm.CapturedSamplesCount);
        Assert.Equal(0b001, vm.Analyzer.Samples[0].ChannelMask);
        // The sample time is in µs, so it equals the engine time in seconds multiplied by 1e6.
        Assert.Equal(engine.CurrentTime * 1e6, vm.Analyzer.Samples[0].TimeUs, 1e-6);
    }

    /// <summary>Every text the window shows, one entry per line.</summary>
    private static List<string> Texts(Window window)
        => window.GetVisualDescendants().OfType<TextBlock>().SelectMany(t => (t.Text ?? "").Split('\n')).ToList();

    private static async Task Until(Func<bool> done)
    {
        // The loop polls at most 400 times, 50 ms apart, so it waits about 20 s at most, then
        // asserts the condition.
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
