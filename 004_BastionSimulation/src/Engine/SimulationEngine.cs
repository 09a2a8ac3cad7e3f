using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Bastion.Core.Diagnostics;
using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Engine;

/// <summary>
/// The live simulator behind the canvas: a real-time MNA transient of the current schematic.
/// The App calls <see cref="LoadSchematic"/> after every edit (time restarts at 0, capacitors
/// discharged) and <see cref="StepFrame"/> from its 16 ms timer; each frame advances
/// <see cref="Speed"/> × 16 ms of simulated time in equal steps, stopping early when the wall-clock
/// budget runs out, and then publishes the solution, the power-rating verdicts, junction
/// temperatures, probe traces and current-flow particles.
/// </summary>
public sealed partial class SimulationEngine
{
    /// <summary>The App's timer period: the wall-clock time one frame stands for.</summary>
    public const double FrameSeconds = 0.016;

    private SchematicDocument? _doc, _flat;
    private MnaSolver? _solver;
    private double _speed = 1.0;
    private readonly Stopwatch _wall = Stopwatch.StartNew();
    private double _lastFrameWall = double.NaN;

    /// <summary>Loads the sheet a hierarchical block points at; without it blocks are left out.</summary>
    public Func<string, SchematicDocument?>? SheetLoader { get; set; }

    /// <summary>The circuit being solved, for analyses that reuse its devices and node map.</summary>
    public MnaSolver? Solver => _solver;

    /// <summary>The schematic as simulated: hierarchical sheets flattened into one.</summary>
    public SchematicDocument? FlatSchematic => _flat;

    public double CurrentTime => _solver?.Time ?? 0.0;

    /// <summary>The transient step: the document's step scaled by the speed, so every speed takes the same number of steps per frame, capped by <see cref="MaxStepSeconds"/>.</summary>
    public double TimeStepSeconds { get; private set; } = 1e-5;

    /// <summary>Upper bound on the step (0 = none); the App sets it for Linux boards, then calls <see cref="SetSpeed"/>.</summary>
    public double MaxStepSeconds { get; set; }

    public double WallBudgetMilliseconds { get; set; } = 14.0;

    /// <summary>Simulated seconds per wall-clock second over the last frame.</summary>
    public double AchievedSpeed { get; private set; }

    /// <summary>Requested simulated seconds per wall-clock second.</summary>
    public double Speed => _speed;

    /// <summary>Read from the document each time, since the App edits it without reloading.</summary>
    public double AmbientTemperatureC => _doc?.Settings?.Simulation?.AmbientTemperatureC ?? 25.0;

    /// <summary>Replay the power-on transient: once the circuit has settled and been shown settled a while, time wraps to 0.</summary>
    public bool LoopTransient { get; set; }

    public MnaSolution? LastSolution { get; private set; }

    public AudioEngine AudioEngine { get; } = new();

    /// <summary>A line a microcontroller printed on its serial port: (component id, line).</summary>
    public event Action<string, string>? McuSerialLine;

    /// <summary>A byte a microcontroller sent on one of its UARTs: (component id, UART index, byte).</summary>
    public event Action<string, int, byte>? McuUartByte;

    public void LoadSchematic(SchematicDocument doc)
    {
        _doc = doc;
        var messages = new List<string>();
        _flat = SheetHierarchy.NeedsFlattening(doc) ? SheetHierarchy.Flatten(doc, SheetLoader ?? (_ => null), messages) : doc;
        foreach (var m in messages) AppLogService.Instance.LogWarning(m, "Simulation");
        UpdateStep();
        Restart();
        LastSolution = null;
        ResetOutputs();
    }

    /// <summary>Sets simulated seconds per wall-clock second (the App's presets run 1/80× to 100×).</summary>
    public void SetSpeed(double speed)
    {
        _speed = speed > 0 && double.IsFinite(speed) ? speed : 1.0;
        UpdateStep();
    }

    private void UpdateStep()
    {
        double baseStep = _doc?.Settings?.Simulation?.TimeStepSeconds is > 0 and var s ? s : 1e-5;
        double step = baseStep * _speed;
        TimeStepSeconds = MaxStepSeconds > 0 ? Math.Min(step, MaxStepSeconds) : step;
    }

    /// <summary>Starts the circuit over at time 0 from a fresh solver.</summary>
    private void Restart()
    {
        if (_flat is null) return;
        StopMcus();
        _solver = new MnaSolver(_flat) { AmbientC = AmbientTemperatureC };
        StartMcus(_solver);
        StartPluginParts(_solver);
        foreach (var w in _solver.Warnings) AppLogService.Instance.LogWarning(w, "Simulation");
        AudioEngine.SetSources(_solver.Devices.OfType<IAudioEmitter>());
        ResetTrace();
    }

    public void StepFrame()
    {
        var solver = _solver;
        if (solver is null || _flat is null) return;
        double now = _wall.Elapsed.TotalSeconds;
        double wallSpan = double.IsNaN(_lastFrameWall) || now - _lastFrameWall > 0.25 ? FrameSeconds : now - _lastFrameWall;
        _lastFrameWall = now;

        double ambient = AmbientTemperatureC;
        solver.AmbientC = ambient;
        foreach (var d in solver.Devices)
        {
            d.BeginFrame();
            if (d is LinearRegulatorDevice reg) reg.AmbientC = ambient;
        }

        double target = _speed * FrameSeconds, start = solver.Time;
        int steps = Math.Max(1, (int)Math.Round(target / TimeStepSeconds));
        double h = target / steps;
        double[] settleRef = solver.Solution;
        var budget = Stopwatch.StartNew();
        for (int i = 0; i < steps; i++)
        {
            // Stop once one more step (at the average cost so far) would overrun the budget; the
            // last step taken is the one measured for the published currents.
            double ms = budget.Elapsed.TotalMilliseconds;
            bool last = i == steps - 1 || (i > 0 && ms + ms / i >= WallBudgetMilliseconds);
            foreach (var mcu in _mcus) mcu.RunFirmware(solver.Time, h);
            foreach (var part in _pluginParts) part.Step(solver, h);
            solver.Step(h, last);
            RecordProbes(solver);
            if (i == 0) settleRef = (double[])solver.Solution.Clone();
            if (last) break;
        }
        double advanced = solver.Time - start;
        foreach (var d in solver.Devices) d.EndFrame();
        RaiseMcuOutput();

        Publish(solver, advanced, ambient);
        AchievedSpeed = advanced / wallSpan;
        AudioEngine.Render(start, solver.Time, FrameSeconds);
        LoopIfSettled(solver, settleRef, start);
    }
}
