/*
 * Compares the ngspice backend with the in-house MNA solver, first through HeadlessSpiceEngine and
 * then through SolverCrossCheck's op, tran and AC reports. The ngspice assertions need ngspice on
 * the process PATH, because the test that blanks PATH expects a forced ngspice run to fail. That
 * test runs in the ProcessPath collection, which has parallel runs turned off. The other tests
 * cover the assertion checker with the AI correction loop, and a Thevenin model that is extracted,
 * imported and driven.
 */
using Bastion.Core.AI;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Serialization;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Spice;
using static Bastion.Tests.Simulation.CircuitBuilder;

namespace Bastion.Tests.Analyses;

/// <summary>Changes the process PATH, so it runs with no other test beside it.</summary>
[CollectionDefinition(nameof(ProcessPath), DisableParallelization = true)]
public sealed class ProcessPath;

/// <summary>
/// This test joins the ProcessPath collection, so no other test runs while PATH is changed.
/// </summary>
[Collection(nameof(ProcessPath))]
public class SpiceBackendTests
{
    [Fact]
    public void DividerOperatingPointAgreesBetweenNgSpiceAndInHouse_AutoAnswersWithoutNgSpice()
    {
        var doc = AcAndMonteCarloTests.Divider();
        var ng = new HeadlessSpiceEngine { Backend = SpiceBackend.NgSpice }.RunOperatingPoint(doc);
        var mna = new HeadlessSpiceEngine { Backend = SpiceBackend.SpiceSharpInMemory }.RunOperatingPoint(doc);

        Assert.True(ng.Success, string.Join(" ", ng.Messages));
        Assert.Equal(("ngspice", HeadlessSpiceEngine.MnaEngineName), (ng.Engine, mna.Engine));
        Assert.Equal(5.0, ng.OperatingPointVoltages["OUT"], 1e-6);
        Assert.Equal(mna.OperatingPointVoltages["OUT"], ng.OperatingPointVoltages["OUT"], 1e-6);
        // R1 drops 5 V across 10 kΩ, which is 2.5 mW. Both engines must agree on this to within 1
        // nW.
        Assert.Equal(mna.ComponentWattage["R1"], ng.ComponentWattage["R1"], 1e-9);

        // The old PATH is restored in finally, so later tests can still find ngspice.
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            // With no ngspice found, Auto falls back to the MNA solver.
            var auto = new HeadlessSpiceEngine { Backend = SpiceBackend.Auto }.RunOperatingPoint(doc);
            var forced = new HeadlessSpiceEngine { Backend = SpiceBackend.NgSpice }.RunOperatingPoint(doc);

            Assert.True(auto.Success);
            Assert.Equal(HeadlessSpiceEngine.MnaEngineName, auto.Engine);
            Assert.Equal(5.0, auto.OperatingPointVoltages["OUT"], 1e-6);
            // A forced NgSpice run fails instead of falling back.
            Assert.False(forced.Success);
            Assert.False(SolverCrossCheck.Run(doc, CrossCheckAnalysis.Op, 0, 0, 0.005).NgSpiceAvailable);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}

public class SpiceTests
{
    [Fact]
    public void CrossCheckOfOpTranAndAcAgreesWithNgSpice()
    {
        // A loaded RC low-pass and a diode branch off the same supply.
        var doc = Build([Part("V1", "std:dc_voltage_source", "5V"), Part("G1", "std:ground"), Part("R1", "std:resistor", "1k"),
                         Part("R2", "std:resistor", "10k"), Part("C1", "std:capacitor", "1uF"), Part("R3", "std:resistor", "1k"),
                         Part("D1", "std:diode_1n4148")],
                        Net("GND", "V1.-", "G1.GND", "R2.2", "C1.2", "D1.K"), Net("VCC", "V1.+", "R1.1", "R3.1"),
                        Net("OUT", "R1.2", "R2.1", "C1.1"), Net("A", "R3.2", "D1.A"));

        var op = SolverCrossCheck.Run(doc, CrossCheckAnalysis.Op, 0, 0, 0.005);
        // A 3 ms run at 5 µs steps gives the 600 samples asserted below.
        var tran = SolverCrossCheck.Run(doc, CrossCheckAnalysis.Tran, 3e-3, 5e-6, 0.005);
        // From 1 Hz to 100 kHz is five decades, and the 51 rows asserted below match 10 per decade
        // plus the end point.
        var ac = SolverCrossCheck.RunAc(doc, "OUT", null, 1, 1e5, 10, 0.5);

        Assert.True(op.Agree, op.Message);
        // At DC C1 is open, so OUT is 5 V·10k/11k, about 4.545 V.
        Assert.Equal(5.0 * 10 / 11, op.Nets.Single(n => n.NetName == "OUT").NgSpice, 1e-4);
        Assert.True(tran.Agree, tran.Message + string.Join(" ", tran.Nets));
        Assert.Equal(600, tran.Samples);
        Assert.True(ac.Passed, ac.ToText());
        Assert.Equal(51, ac.Rows.Count);
        // C1 sees 1k in parallel with 10k, which is about 909.1 Ω. The corner is then 1/(2π·909.1
        // Ω·1 µF), about 175.1 Hz.
        double fc = 1 / (2 * Math.PI * (1e3 * 10e3 / 11e3) * 1e-6);
        Assert.Equal(fc, ac.NgSpiceMinusThreeDbHz!.Value, fc * 0.03);
        Assert.Equal(ac.NgSpiceMinusThreeDbHz!.Value, ac.MnaMinusThreeDbHz!.Value, fc * 0.01);
    }

    [Fact]
    public void CrossCheckLeavesOutTheNetsNgSpiceDoesNotReportAndNamesThem()
    {
        // Example sheets are loaded from the repository's examples folder.
        SchematicDocument Example(string name) => SchematicSerializer.LoadFromFile(Path.Combine(App.WindowJobsTests.RepoRoot(), "examples", name + ".eda.json"))!;
        var timer = Example("timer_555_monostable");
        var op = SolverCrossCheck.Run(timer, CrossCheckAnalysis.Op, 0, 0, 0.005);
        var mcu = SolverCrossCheck.Run(Example("mcu_i2c_sensor_workbench"), CrossCheckAnalysis.Op, 0, 0, 0.005);
        var ac = SolverCrossCheck.RunAc(timer, "OUT", null, 1, 1e5, 10, 0.5);

        Assert.True(op.Success, op.Message);
        // Only nets that ngspice reports are compared, in this order, and OUT is left out with a
        // note that names it.
        Assert.Equal(["VCC", "TIMING", "TRIG"], op.Nets.Select(n => n.NetName));
        Assert.Contains(op.Notes, n => n.Contains("net OUT, so it is left out"));
        Assert.True(mcu.Success, mcu.Message);
        Assert.Contains(mcu.Notes, n => n.Contains("net SDA, so it is left out"));
        // The AC cross-check needs an output voltage from ngspice, so a timer swept at OUT fails.
        Assert.False(ac.Success);
        Assert.Contains("no voltage for the output net OUT", ac.Message);
    }

    [Fact]
    public async Task AssertionCheckerFindsAnOverloadedResistorAndTheCorrectionLoopRepairsIt()
    {
        var doc = Build([Part("V1", "std:dc_voltage_source", "5V"), Part("G1", "std:ground"), Part("R1", "std:resistor", "150")],
                        Net("GND", "V1.-", "G1.GND", "R1.2"), Net("VCC", "V1.+", "R1.1"));
        // The co-pilot maps this phrase to the VERIFY_SPICE action.
        var copilot = await new AiCoPilotService().ProcessRequestAsync("verify spice physics", doc);
        Assert.Equal("VERIFY_SPICE", copilot.SoftwareAction);

        // The report must be taken before the correction loop runs, because the loop changes doc
        // in place. The value of R1 asserted below shows that change.
        var report = new SpiceAssertionChecker().Check(doc, new HeadlessSpiceEngine().RunOperatingPoint(doc));
        var fix = await new SpiceAiCorrectionLoop().RunCorrectionLoopAsync(doc);

        var breach = Assert.Single(report.Violations);
        Assert.Equal((PhysicsViolationType.WattageLimitBreach, "R1"), (breach.Type, breach.ComponentId));
        // 0.167 W is under the 0.25 W default but over the catalog's 0.125 W powerRating.
        Assert.Equal(25.0 / 150, breach.MeasuredValue, 1e-6);
        Assert.False(report.Passed);
        Assert.True(fix.Success, string.Join("\n", fix.DiagnosticTrace));
        // The first attempt fails the check, one patch is applied, and the second attempt passes.
        Assert.Equal(2, fix.Attempts);
        Assert.Single(fix.AppliedPatches);
        Assert.False(fix.InitialReport!.Passed);
        Assert.True(fix.FinalReport!.Passed);
        // At 600 Ω, R1 dissipates 25/600 ≈ 0.042 W, which is under the 0.125 W rating.
        Assert.Equal("600", doc.Components.Single(c => c.Id == "R1").Value);
        Assert.Contains(fix.DiagnosticTrace, l => l.Contains("Emitting AI JSON Patch"));
    }

    [Fact]
    public void TheveninModelOfADividerImportsBackAndDrivesALoad()
    {
        var doc = AcAndMonteCarloTests.Divider();
        // The divider seen across OUT–GND is 5 V behind 10k in parallel with 10k, which is 5 kΩ.
        var model = new BehavioralModelExtractor().ExtractModel(doc, "VCC", "OUT", "GND", "TheveninDivider");

        Assert.Equal(5.0, model.TheveninVoltage, 1e-6);
        Assert.Equal(5e3, model.TheveninResistance, 1e-3);

        var importer = new ExternalComponentImporter();
        // The model is serialized to EdaMod, parsed back, then validated and injected, which gives
        // a definition whose Id new parts can use.
        var def = importer.ValidateAndInject(importer.ImportFromEdaMod(model.SerializeToEdaMod()));
        var load = Build([Part("U1", def.Id), Part("G1", "std:ground"), Part("RL", "std:resistor", "5k")],
                         Net("GND", "U1.3", "G1.GND", "RL.2"), Net("LOAD", "U1.2", "RL.1"));
        var solver = new MnaSolver(load);
        Assert.True(solver.SolveOperatingPoint());
        // 5 V behind 5 kΩ, driving a 5 kΩ load, gives 2.5 V.
        Assert.Equal(2.5, solver.NetVoltage("LOAD"), 1e-6);
    }
}
