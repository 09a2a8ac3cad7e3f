using Bastion.Core.Models;
using Bastion.Core.Patch;
using Bastion.Simulation.Engine;

namespace Bastion.Tests.Simulation;

/// <summary>Builds schematics the way the program does: catalog parts and CONNECT_NET patches.</summary>
internal static class CircuitBuilder
{
    public static PatchOperation Part(string id, string definitionId, string? value = null, Dictionary<string, object>? parameters = null)
        => new() { Op = "ADD_COMPONENT", Id = id, DefinitionId = definitionId, Value = value, Parameters = parameters };

    /// <summary>One CONNECT_NET per pin ("R1.2") onto the named net.</summary>
    public static IEnumerable<PatchOperation> Net(string name, params string[] pins)
        => pins.Select(p => new PatchOperation { Op = "CONNECT_NET", NetName = name, ComponentId = p[..p.IndexOf('.')], PinId = p[(p.IndexOf('.') + 1)..] });

    public static SchematicDocument Apply(SchematicDocument doc, IEnumerable<PatchOperation> ops)
    {
        var result = PatchApplier.Apply(doc, new SchematicPatchDocument { Operations = ops.ToList() });
        Assert.True(result.Success, result.Message);
        return doc;
    }

    public static SchematicDocument Build(params IEnumerable<PatchOperation>[] groups)
        => Apply(new SchematicDocument(), groups.SelectMany(g => g));

    public static IEnumerable<PatchOperation> Parts(params PatchOperation[] parts) => parts;

    /// <summary>An Uno (powered by its USB) running a sketch, plus the parts and nets given.</summary>
    public static SchematicDocument Uno(string sketch, params IEnumerable<PatchOperation>[] rest)
        => Build([Part("U1", "std:arduino_uno", parameters: new() { ["firmware"] = sketch })], Net("GND", "U1.GND"), rest.SelectMany(r => r));

    /// <summary>Steps frames until the simulated time passes the mark (time that wraps back never gets there).</summary>
    public static void RunUntil(SimulationEngine engine, double seconds)
    {
        for (int frames = 0; engine.CurrentTime < seconds && frames < 5000; frames++) engine.StepFrame();
    }

    /// <summary>The times a net crossed the threshold, seen at the end of each frame, until the mark.</summary>
    public static List<double> Edges(SimulationEngine engine, string net, double seconds, double threshold = 1.65)
    {
        var edges = new List<double>();
        bool? high = null;
        while (engine.CurrentTime < seconds)
        {
            engine.StepFrame();
            bool now = engine.LastSolution!.NetVoltages[net] > threshold;
            if (high is { } was && was != now) edges.Add(engine.CurrentTime);
            high = now;
        }
        return edges;
    }

    /// <summary>
    /// A board whose firmware is a USB CDC device: the host enumerates it and raises DTR, and the firmware
    /// greets on that. Text typed before the port opens waits for it and goes out in the frame the greeting
    /// is read; text typed after comes back at once.
    /// </summary>
    public static void UsbSerialGreetsAndEchoes(SchematicDocument doc, string greeting)
    {
        var engine = Load(doc, speed: 10);
        var lines = new List<string>();
        engine.McuSerialLine += (_, line) => lines.Add(line);
        foreach (byte b in "early\n"u8) engine.Mcus[0].UartReceive(0, b);
        RunUntil(engine, 0.5);
        Assert.Equal([greeting, "early"], lines);
        foreach (byte b in "usb\n"u8) engine.Mcus[0].UartReceive(0, b);
        RunUntil(engine, engine.CurrentTime + 0.05);

        Assert.Null(engine.Mcus.Single().FirmwareError);
        Assert.Equal([greeting, "early", "usb"], lines);
    }

    /// <summary>An engine as the App drives it, with a budget no test machine runs out of.</summary>
    public static SimulationEngine Load(SchematicDocument doc, double speed = 1.0)
    {
        var engine = new SimulationEngine { WallBudgetMilliseconds = 5000 };
        engine.SetSpeed(speed);
        engine.LoadSchematic(doc);
        return engine;
    }
}
