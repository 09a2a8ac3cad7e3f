/*
 * Turns the schematic's components into solver devices on numbered circuit nodes. Build first maps
 * each component pin to a net, with a pin's own net id overriding the nets' node lists. It then
 * decides which nets are ground and gives every net a node number, with all ground nets sharing
 * node 0. Only after that does it hand each component to AddDevices. AddDevices tries the
 * microcontroller and peripheral path first, then a SPICE subcircuit, then the catalog symbol, and
 * finally substrings of the definition id, taking the first that applies. Pins are found by id or
 * by name, and a pin on no net gets a floating node of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bastion.Core.Library;
using Bastion.Core.Models;

namespace Bastion.Simulation.Mna;

/// <summary>
/// The device library: which <see cref="CircuitDevice"/>s each schematic part becomes, with values
/// from its catalog parameters. Parts that are not analog (microcontrollers, displays, logic,
/// sensors, connectors) add nothing here.
/// </summary>
public sealed partial class MnaSolver
{
    /// <summary>
    /// Pin-to-net map, keyed by component id and pin id; Build fills it and NetOf, Node and the
    /// ground search read it.
    /// </summary>
    private readonly Dictionary<(string Component, string Pin), string> _pinNets = new();

    /// <summary>
    /// The order of steps matters: Node needs both maps filled, so the maps and every net's node
    /// number are settled before any device is created.
    /// </summary>
    private void Build()
    {
        var doc = Document;
        // A pin's own ConnectedNetId wins over the node lists of the nets.
        foreach (var net in doc.Nets)
            foreach (var node in net.Nodes) _pinNets[(node.ComponentId, node.PinId)] = net.Id;
        // This loop runs second, so a pin's ConnectedNetId overwrites whatever a net's node list
        // said for the same pin.
        foreach (var c in doc.Components)
            foreach (var p in c.Pins)
                if (!string.IsNullOrEmpty(p.ConnectedNetId)) _pinNets[(c.Id, p.PinId)] = p.ConnectedNetId;

        var ground = new HashSet<string>(StringComparer.Ordinal);
        foreach (var net in doc.Nets)
        {
            var name = net.Name.Trim();
            // A net counts as ground when its trimmed name is "GND" in any case, or is "0", or
            // when its nominal voltage is exactly 0.0. For example, " gnd " trims to "gnd" and
            // matches.
            if (name.Equals("GND", StringComparison.OrdinalIgnoreCase) || name == "0" || net.NominalVoltage is 0.0) ground.Add(net.Id);
        }
        // Every net touched by a pin of a ground-symbol component also joins the ground set.
        foreach (var c in doc.Components)
            if (Definition(c)?.Symbol == SymbolType.Ground)
                foreach (var p in c.Pins) if (_pinNets.TryGetValue((c.Id, p.PinId), out var g)) ground.Add(g);
        // A circuit drawn without ground is referenced to the − terminal of its first source.
        if (ground.Count == 0)
            foreach (var c in doc.Components)
                if (Definition(c)?.Symbol is SymbolType.DcSource or SymbolType.AcSource
                    && FindPin(c, "-") is { } minus && _pinNets.TryGetValue((c.Id, minus.PinId), out var g))
                { ground.Add(g); break; }

        // Net ids from the document and net ids reached only through pins both get nodes. The
        // ContainsKey check gives a repeated id one node, ground ids all land on node 0, and every
        // other id gets a fresh node.
        foreach (var id in doc.Nets.Select(n => n.Id).Concat(_pinNets.Values))
            if (!_netNodes.ContainsKey(id)) _netNodes[id] = ground.Contains(id) ? 0 : AddNode();

        foreach (var c in doc.Components)
        {
            // A component that throws while building becomes a warning prefixed with its id, and
            // the remaining components are still built.
            try { AddDevices(c); }
            catch (Exception ex) { Warnings.Add($"{c.Id}: {ex.Message}"); }
        }
    }

    /// <summary>The net a component's pin sits on, or null when it is unconnected.</summary>
    public string? NetOf(string componentId, string pinId) => _pinNets.GetValueOrDefault((componentId, pinId));

    /// <summary>
    /// A component with no definition id gets a null definition, so the symbol switch matches
    /// nothing and only the id-substring checks remain.
    /// </summary>
    private static ComponentDefinition? Definition(ComponentInstance c)
        => string.IsNullOrEmpty(c.DefinitionId) ? null : StandardLibraryCatalog.FindById(c.DefinitionId);

    /// <summary>A pin by id, else by the first word of its name, trying the names in order.</summary>
    private static PinInstance? FindPin(ComponentInstance c, params string[] names)
    {
        // The first pass tries every name as an exact pin id before any name-based match. With
        // names ("CW", "1"), a pin whose id is "1" wins over a pin whose name is "CW (clockwise)".
        foreach (var n in names)
            foreach (var p in c.Pins)
                if (p.PinId.Equals(n, StringComparison.OrdinalIgnoreCase)) return p;
        // The second pass compares the first word of the pin name, cut at a space or '(', so "IN+
        // (non-inverting)" matches "IN+".
        foreach (var n in names)
            foreach (var p in c.Pins)
                if (p.Name.Split(' ', '(')[0].Equals(n, StringComparison.OrdinalIgnoreCase)) return p;
        // A null result here makes Node hand out a new floating node.
        return null;
    }

    /// <summary>The node a pin sits on; an unconnected pin gets a floating node of its own.</summary>
    private int Node(ComponentInstance c, PinInstance? pin)
        => pin is not null && _pinNets.TryGetValue((c.Id, pin.PinId), out var net) && _netNodes.TryGetValue(net, out int node)
            ? node : AddNode();

    private int Node(ComponentInstance c, params string[] names) => Node(c, FindPin(c, names));

    /// <summary>
    /// Positional lookup; an index past the last pin gives a floating node.
    /// </summary>
    private int NodeAt(ComponentInstance c, int index) => Node(c, index < c.Pins.Count ? c.Pins[index] : null);

    /// <summary>
    /// A number given both as a parameter and in the value text ("voltage" = 5 and "5V"): whichever
    /// of the two was changed from the catalog default counts, the value first, as it is what the
    /// canvas shows and what the Value box, patches and fixes change.
    /// </summary>
    private static double Setting(ComponentInstance c, ComponentDefinition? def, string key, double fallback)
    {
        // Example: the catalog default is 5 and the value text parses to 12, so 12 is returned.
        // With the value left at 5 and the parameter set to 9, the result is 9. If the catalog has
        // no default value text, vDefault is NaN and any parsed value counts as changed.
        double p = Param(c, key, double.NaN), v = ParseValue(c.Value, double.NaN);
        // The catalog default is turned into invariant text and parsed the same way as the value,
        // so a stored 5 and a stored "5" compare equal.
        double pDefault = def is not null && def.DefaultParameters.TryGetValue(key, out var dp)
            ? ParseValue(Convert.ToString(dp, CultureInfo.InvariantCulture), double.NaN) : double.NaN;
        double vDefault = ParseValue(def?.DefaultValue, double.NaN);
        if (!double.IsNaN(v) && !v.Equals(vDefault)) return v;
        if (!double.IsNaN(p) && !p.Equals(pDefault)) return p;
        // When neither was changed, the parameter comes first, then the value, then the hard-coded
        // fallback.
        return !double.IsNaN(p) ? p : !double.IsNaN(v) ? v : fallback;
    }

    /// <summary>
    /// The value text is parsed first; if it does not parse, the catalog's default value text is
    /// tried, and only then the fallback.
    /// </summary>
    private static double ValueOr(ComponentInstance c, ComponentDefinition? def, double fallback)
        => ParseValue(c.Value, ParseValue(def?.DefaultValue, fallback));

    /// <summary>The number in the first word of the value ("+5V 1.5A" → 5).</summary>
    private static double FirstWord(ComponentInstance c, double fallback)
        => ParseValue(c.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), fallback);

    private void AddDevices(ComponentInstance c)
    {
        var def = Definition(c);
        // The lowercased id is used only for the substring checks after the switch. It comes from
        // the catalog definition when one was found, otherwise from the raw DefinitionId.
        string id = (def?.Id ?? c.DefinitionId).ToLowerInvariant();
        // Dev stamps the owning component id, registers the device and returns it with its own
        // type, so callers can chain BeginFrame or StartAt onto it.
        T Dev<T>(T d) where T : CircuitDevice { d.ComponentId = c.Id; Add(d); return d; }
        if (AddMcuOrPeripheral(c, def, id)) return;

        // A SPICE model from the catalog, or else a "spice_subcircuit" parameter, takes precedence
        // over the symbol, so the part is built only from its subcircuit.
        var spice = def?.SpiceModel ?? (c.Parameters.TryGetValue("spice_subcircuit", out var sp) ? Convert.ToString(sp, CultureInfo.InvariantCulture) : null);
        if (!string.IsNullOrWhiteSpace(spice)) { AddSubcircuit(c, spice); return; }

        switch (def?.Symbol)
        {
            case SymbolType.Resistor:
                Dev(new ResistorDevice { NodeA = NodeAt(c, 0), NodeB = NodeAt(c, 1), Resistance = ValueOr(c, def, 10e3) });
                return;
            case SymbolType.Potentiometer:
                // BeginFrame is called on the new potentiometer straight away at build time;
                // switches below do the same.
                Dev(new PotentiometerDevice
                {
                    NodeCw = Node(c, "CW", "1"), NodeWiper = Node(c, "WIPER", "W", "2"), NodeCcw = Node(c, "CCW", "3"),
                    Resistance = ValueOr(c, def, 10e3), Component = c,
                }).BeginFrame();
                return;
            case SymbolType.Capacitor:
            case SymbolType.CapacitorPolarized:
                // A polarised capacitor is wired by its "+" and "-" pins, a plain one by pin
                // position. Their defaults are 100 µF and 100 nF.
                bool polar = def.Symbol == SymbolType.CapacitorPolarized;
                Dev(new CapacitorDevice
                {
                    NodeA = polar ? Node(c, "+") : NodeAt(c, 0), NodeB = polar ? Node(c, "-") : NodeAt(c, 1),
                    Capacitance = ValueOr(c, def, polar ? 100e-6 : 100e-9), Polarised = polar,
                });
                return;
            case SymbolType.Crystal:
                // The crystal's capacitance is fixed at 5 pF. Its frequency goes through Setting,
                // so either the value text or the parameter can change it from 16 MHz.
                Dev(new CrystalDevice { NodeA = NodeAt(c, 0), NodeB = NodeAt(c, 1), Capacitance = 5e-12, FrequencyHz = Setting(c, def, "frequency", 16e6) });
                return;
            case SymbolType.Inductor:
                // An inductor needs a branch-current unknown from AddBranch, as voltage sources
                // and VCVS lines do below.
                Dev(new InductorDevice { NodeA = NodeAt(c, 0), NodeB = NodeAt(c, 1), Branch = AddBranch(), Inductance = ValueOr(c, def, 10e-6) });
                return;
            case SymbolType.Diode:
                // The saturation current is derived so that the diode drops the forward voltage at
                // 10 mA with emission 2.
                Dev(Diode(Node(c, "A"), Node(c, "K"), Param(c, "forwardVoltage", 0.7), 10e-3, 2.0));
                return;
            case SymbolType.ZenerDiode:
                // A zener is a diode with a breakdown voltage. It uses the same forward model,
                // with the breakdown read through Setting and a default of 5.1 V.
                Dev(new DiodeDevice
                {
                    NodeAnode = Node(c, "A"), NodeCathode = Node(c, "K"), Emission = 2.0,
                    SaturationCurrent = DiodeDevice.SaturationFor(Param(c, "forwardVoltage", 0.7), 10e-3, 2.0),
                    BreakdownVoltage = Setting(c, def, "zenerVoltage", 5.1),
                });
                return;
            case SymbolType.Led:
                // An LED defaults to a 2.0 V drop at 20 mA and is flagged IsLed.
                Dev(new DiodeDevice
                {
                    NodeAnode = Node(c, "A"), NodeCathode = Node(c, "K"), Emission = 2.0, IsLed = true,
                    SaturationCurrent = DiodeDevice.SaturationFor(Param(c, "forwardVoltage", 2.0), 20e-3, 2.0),
                });
                return;
            case SymbolType.BjtNpn:
            case SymbolType.BjtPnp:
                Dev(new BjtDevice
                {
                    NodeBase = Node(c, "B"), NodeCollector = Node(c, "C"), NodeEmitter = Node(c, "E"),
                    Pnp = def.Symbol == SymbolType.BjtPnp, BetaF = Param(c, "hFE", 100),
                });
                return;
            case SymbolType.Nmos:
            case SymbolType.Pmos:
            case SymbolType.MosfetPch:
                // P-channel covers both Pmos and MosfetPch. The threshold's absolute value is
                // taken, so a P-channel entry of −3 becomes 3.
                bool p = def.Symbol != SymbolType.Nmos;
                double vth = Math.Abs(Param(c, "vgsTh", p ? 3.0 : 2.1));
                // K is derived from the on-resistance and the threshold. Defaults are 0.117 Ω at
                // 3.0 V for P-channel and 5.3 Ω at 2.1 V for N-channel.
                Dev(new MosfetDevice
                {
                    NodeGate = Node(c, "G"), NodeDrain = Node(c, "D"), NodeSource = Node(c, "S"), PChannel = p,
                    Threshold = vth, K = MosfetDevice.KFromRdsOn(Param(c, "rdsOn", p ? 0.117 : 5.3), vth),
                });
                return;
            case SymbolType.SwitchSpst:
            case SymbolType.Pushbutton:
                Dev(new SwitchDevice { NodeA = NodeAt(c, 0), NodeB = NodeAt(c, 1), Component = c }).BeginFrame();
                return;
            case SymbolType.Fuse:
                Dev(new FuseDevice
                {
                    NodeA = NodeAt(c, 0), NodeB = NodeAt(c, 1),
                    HoldCurrent = Setting(c, def, "holdCurrent", 0.5), TripCurrent = Param(c, "tripCurrent", 1.0),
                });
                return;
            case SymbolType.Relay:
                Dev(new RelayDevice
                {
                    NodeCoilPlus = Node(c, "COIL+"), NodeCoilMinus = Node(c, "COIL-"), NodeCommon = Node(c, "COM"),
                    NodeNormallyOpen = Node(c, "NO"), NodeNormallyClosed = Node(c, "NC"),
                    CoilVolts = Param(c, "coilVoltage", 5.0), CoilOhms = Param(c, "coilResistance", 70.0),
                });
                return;
            case SymbolType.DcSource:
            case SymbolType.AcSource:
                // A DC source reads its voltage through Setting and has zero amplitude and
                // frequency. An AC source takes its offset and frequency (default 1 kHz) from
                // parameters and its amplitude through Setting.
                bool ac = def.Symbol == SymbolType.AcSource;
                Dev(new VoltageSourceDevice
                {
                    NodePlus = Node(c, "+"), NodeMinus = Node(c, "-"), Branch = AddBranch(),
                    Offset = ac ? Param(c, "offset", 0) : Setting(c, def, "voltage", 5.0),
                    Amplitude = ac ? Setting(c, def, "amplitude", 5.0) : 0, FrequencyHz = ac ? Param(c, "frequencyHz", 1000) : 0,
                });
                return;
            case SymbolType.Optocoupler:
                // The LED is not passed through Dev, so its component id is set by hand. It is
                // held by the OptocouplerDevice instead of being added on its own.
                var led = new DiodeDevice
                {
                    NodeAnode = Node(c, "1", "ANODE"), NodeCathode = Node(c, "2", "CATHODE"), Emission = 2.0,
                    SaturationCurrent = DiodeDevice.SaturationFor(1.2, 20e-3, 2.0), ComponentId = c.Id,
                };
                // photoBase is an internal node on no net. It joins the coupler to the
                // phototransistor's base, and that transistor keeps BjtDevice's default gain.
                int collector = Node(c, "4", "COLLECTOR"), photoBase = AddNode();
                Dev(new OptocouplerDevice { Led = led, NodeCollector = collector, NodeBase = photoBase, Ctr = Param(c, "ctr", 1.0) });
                Dev(new BjtDevice { NodeBase = photoBase, NodeCollector = collector, NodeEmitter = Node(c, "3", "EMITTER") });
                return;
            case SymbolType.OpAmp:
                // If the op amp has no "V-" or "VEE" pin, its negative supply falls back to a pin
                // named GND.
                Dev(new OpAmpDevice
                {
                    NodeNonInverting = Node(c, "IN+", "+"), NodeInverting = Node(c, "IN-", "-"), NodeOutput = Node(c, "OUT"),
                    NodePositiveSupply = Node(c, "V+", "VCC"), NodeNegativeSupply = Node(c, "V-", "VEE", "GND"),
                    GainBandwidthHz = Param(c, "gainBandwidth", 1e6),
                });
                return;
            case SymbolType.Timer555:
                Add555(c);
                return;
            case SymbolType.VoltageRegulator:
                // Having an ADJ pin makes the regulator adjustable. It then regulates to vref
                // (1.25 V) against the ADJ node, with a 1.7 V dropout and 50 µA quiescent current.
                bool adjustable = FindPin(c, "ADJ") is not null;
                // A fixed regulator takes its voltage from the value's first word ("+5V 1.5A" →
                // 5), with a 2 V dropout and 5 mA quiescent current. Thermal resistance is 62.5
                // only when the package text contains "TO-220", and 0 otherwise.
                Dev(new LinearRegulatorDevice
                {
                    NodeIn = Node(c, "IN", "VIN"), NodeOut = Node(c, "OUT", "VOUT"), NodeGnd = Node(c, "ADJ", "GND"),
                    SetVoltage = adjustable ? Param(c, "vref", 1.25) : FirstWord(c, 5.0),
                    Dropout = adjustable ? 1.7 : 2.0, QuiescentCurrent = adjustable ? 50e-6 : 5e-3,
                    MaxCurrent = Param(c, "maxCurrent", 1.5), AmbientC = AmbientC,
                    ThermalResistance = Convert.ToString(c.Parameters.GetValueOrDefault("package"), CultureInfo.InvariantCulture)?.Contains("TO-220") == true ? 62.5 : 0,
                });
                return;
            case SymbolType.Buzzer:
                // The buzzer's resistance is set so it draws 25 mA at its nominal voltage: 5 V /
                // 0.025 = 200 Ω.
                bool explicitTone = c.Parameters.ContainsKey("buzzerFrequency");
                // The tone comes from the component's BuzzerFrequency property only when a
                // buzzerFrequency parameter exists. Otherwise it comes from resonantFrequency,
                // with a default of 2400.
                Dev(new BuzzerDevice
                {
                    NodePlus = Node(c, "POS", "+"), NodeMinus = Node(c, "NEG", "-"),
                    Ohms = Param(c, "nominalVoltage", 5.0) / 0.025,
                    ResonantFrequencyHz = explicitTone ? c.BuzzerFrequency : Param(c, "resonantFrequency", 2400),
                    Volume = c.BuzzerVolume,
                });
                return;
            case SymbolType.ServoMotor:
                // The servo starts at the component's stored angle.
                Dev(new ServoDevice { NodeSignal = Node(c, "PWM", "SIG"), NodeSupply = Node(c, "VCC", "V+"), NodeGnd = Node(c, "GND"), Component = c })
                    .StartAt(c.ServoAngle);
                return;
            case SymbolType.DcMotor:
                Dev(new DcMotorDevice
                {
                    NodeA = NodeAt(c, 0), NodeB = NodeAt(c, 1), Component = c, RatedVolts = FirstWord(c, 5.0),
                    ArmatureOhms = Param(c, "resistanceOhms", 5.0), NoLoadRpm = Param(c, "noLoadRpm", 9000), NoLoadAmps = Param(c, "noLoadAmps", 0.08),
                });
                return;
            // Only A4988 or stepper ids take this case. Another motor driver, such as one whose id
            // contains "l293", leaves the switch and is matched by the id checks below.
            case SymbolType.MotorDriver when id.Contains("a4988") || id.Contains("stepper"):
                Dev(new StepperDriverDevice
                {
                    NodeEnable = Node(c, "EN"), NodeMicrostep = [Node(c, "MS1"), Node(c, "MS2"), Node(c, "MS3")],
                    NodeReset = Node(c, "RST"), NodeSleep = Node(c, "SLP"), NodeStep = Node(c, "STEP"), NodeDirection = Node(c, "DIR"),
                    NodeMotorSupply = Node(c, "VMOT"), NodeMotorGnd = Node(c, "GND_M"), NodeLogicSupply = Node(c, "VDD"), NodeLogicGnd = Node(c, "GND_L"),
                    CoilA = [Node(c, "1A"), Node(c, "2A")], CoilB = [Node(c, "1B"), Node(c, "2B")],
                    CurrentLimit = Param(c, "currentLimit", 1.0),
                });
                return;
        }

        // Parts whose symbol matched no case fall back to id substrings, and the first substring
        // that matches wins. An id matching none of them adds no device.
        if (id.Contains("555")) Add555(c);
        else if (id.Contains("l293")) AddL293(c);
        else if (id.Contains("tp4056"))
            Dev(new LipoChargerDevice
            {
                NodeInPlus = Node(c, "IN+"), NodeInMinus = Node(c, "IN-"), NodeBatteryPlus = Node(c, "B+"), NodeBatteryMinus = Node(c, "B-"),
                NodeOutPlus = Node(c, "OUT+"), NodeOutMinus = Node(c, "OUT-"),
                ChargeCurrent = Param(c, "chargeCurrent", 1.0), FloatVoltage = Param(c, "cutOffVoltage", 4.2),
            });
        else if (id.Contains("lipo"))
            Dev(new LipoCellDevice
            {
                NodePlus = Node(c, "+"), NodeMinus = Node(c, "-"), Cells = (int)Math.Max(1, Param(c, "cells", 1)),
                CapacityMah = Param(c, "capacityMah", 2200), CellResistanceOhms = Param(c, "cellResistanceMilliohm", 15) / 1000,
                TimeAcceleration = Param(c, "timeAcceleration", 1), StateOfCharge = Math.Clamp(Param(c, "soc", 1), 0, 1),
            });
        else if (id.Contains("current_source"))
            Dev(new CurrentSourceDevice { NodePlus = Node(c, "+"), NodeMinus = Node(c, "-"), Current = Setting(c, def, "current", 1e-3) });
    }

    /// <summary>
    /// This helper does not set ComponentId. Callers either pass it through Dev or assign the id
    /// themselves.
    /// </summary>
    private DiodeDevice Diode(int anode, int cathode, double forwardVolts, double referenceAmps, double emission) => new()
    {
        NodeAnode = anode, NodeCathode = cathode, Emission = emission,
        SaturationCurrent = DiodeDevice.SaturationFor(forwardVolts, referenceAmps, emission),
    };

    /// <summary>
    /// The 555's pins are found by name or by their DIP pin number, "1" to "8".
    /// </summary>
    private void Add555(ComponentInstance c)
        => Add(new Timer555Device
        {
            ComponentId = c.Id,
            NodeGnd = Node(c, "GND", "1"), NodeTrigger = Node(c, "TRIG", "2"), NodeOutput = Node(c, "OUT", "3"),
            NodeReset = Node(c, "RST", "RESET", "4"), NodeControl = Node(c, "CV", "CTRL", "5"),
            NodeThreshold = Node(c, "THRES", "THR", "6"), NodeDischarge = Node(c, "DISCH", "DIS", "7"), NodeVcc = Node(c, "VCC", "8"),
        });

    private void AddL293(ComponentInstance c)
    {
        // Ground is the first pin found among GND1 to GND4, then GND, in FindPin's two-pass order.
        int vs = Node(c, "VS"), gnd = Node(c, "GND1", "GND2", "GND3", "GND4", "GND");
        int[] outs = [Node(c, "OUT1"), Node(c, "OUT2"), Node(c, "OUT3"), Node(c, "OUT4")];
        Add(new MotorDriverDevice
        {
            ComponentId = c.Id, Inputs = [Node(c, "IN1"), Node(c, "IN2"), Node(c, "IN3"), Node(c, "IN4")], Outputs = outs,
            Enables = [Node(c, "EN1"), Node(c, "EN2")], NodeMotorSupply = vs, NodeLogicSupply = Node(c, "VCC"), NodeGnd = gnd,
        });
        // The clamp diodes that return an inductive load's current to the supplies.
        foreach (int o in outs)
        {
            // Each output gets one diode from the output up to VS and one from ground up to the
            // output. Both drop 1.0 V at 0.6 A with emission 2.
            var up = Diode(o, vs, 1.0, 0.6, 2.0);
            var down = Diode(gnd, o, 1.0, 0.6, 2.0);
            // Both diodes are credited to the driver, so their power and current are reported
            // under its id.
            up.ComponentId = down.ComponentId = c.Id;
            Add(up);
            Add(down);
        }
    }

    /// <summary>
    /// A part imported from a .subckt: its ports are the component's pins in order, "0" and "GND"
    /// are ground, other node names become internal nodes, and each R, C, L, D, V, I, E and G line
    /// becomes the matching device.
    /// </summary>
    private void AddSubcircuit(ComponentInstance c, string spiceText)
    {
        // A missing .SUBCKT throws, and Build's catch turns that into a warning for this
        // component.
        var model = SpiceSubcircuitParser.ParseSubcircuit(spiceText) ?? throw new InvalidOperationException("no .SUBCKT in its SPICE model");
        // Names are compared without regard to case, so "0", "GND" and "gnd" all sit on node 0.
        var nodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["0"] = 0, ["GND"] = 0 };
        // Port i maps to the pin whose id is i+1, or else to the pin named like the port. TryAdd
        // keeps the first mapping for a repeated port name, and a port with no pin gets a floating
        // node.
        for (int i = 0; i < model.Ports.Count; i++)
            nodes.TryAdd(model.Ports[i], Node(c, FindPin(c, (i + 1).ToString(CultureInfo.InvariantCulture)) ?? FindPin(c, model.Ports[i])));
        // A name not seen before gets one new internal node, and every later line using that name
        // reuses it.
        int N(string name) => nodes.TryGetValue(name, out int n) ? n : nodes[name] = AddNode();

        foreach (var e in model.Elements)
        {
            // Known element types with fewer than two nodes are skipped without a word, while
            // unknown lines go on to the warning.
            if (e.Type != SpiceElementType.Unknown && e.Nodes.Count < 2) continue;
            // Of the two controlled sources, only the VCVS gets a branch unknown. Each takes its
            // gain from SecondaryValue, and a diode line's value is used as its forward voltage at
            // 10 mA.
            CircuitDevice? d = e.Type switch
            {
                SpiceElementType.Resistor => new ResistorDevice { NodeA = N(e.Nodes[0]), NodeB = N(e.Nodes[1]), Resistance = e.Value },
                SpiceElementType.Capacitor => new CapacitorDevice { NodeA = N(e.Nodes[0]), NodeB = N(e.Nodes[1]), Capacitance = e.Value },
                SpiceElementType.Inductor => new InductorDevice { NodeA = N(e.Nodes[0]), NodeB = N(e.Nodes[1]), Branch = AddBranch(), Inductance = e.Value },
                SpiceElementType.Diode => Diode(N(e.Nodes[0]), N(e.Nodes[1]), e.Value, 10e-3, 2.0),
                SpiceElementType.VoltageSource => new VoltageSourceDevice { NodePlus = N(e.Nodes[0]), NodeMinus = N(e.Nodes[1]), Branch = AddBranch(), Offset = e.Value },
                SpiceElementType.CurrentSource => new CurrentSourceDevice { NodePlus = N(e.Nodes[0]), NodeMinus = N(e.Nodes[1]), Current = e.Value },
                SpiceElementType.VCVS => new ControlledSourceDevice
                {
                    NodePlus = N(e.Nodes[0]), NodeMinus = N(e.Nodes[1]), ControlPlus = N(e.Nodes[2]), ControlMinus = N(e.Nodes[3]),
                    Gain = e.SecondaryValue, Branch = AddBranch(),
                },
                SpiceElementType.VCCS => new ControlledSourceDevice
                {
                    NodePlus = N(e.Nodes[0]), NodeMinus = N(e.Nodes[1]), ControlPlus = N(e.Nodes[2]), ControlMinus = N(e.Nodes[3]),
                    Gain = e.SecondaryValue,
                },
                _ => null,
            };
            // An element with no matching device is reported with its raw line, and the rest of
            // the subcircuit is still built.
            if (d is null) { Warnings.Add($"{c.Id}: SPICE line '{e.RawLine}' has no model here"); continue; }
            d.ComponentId = c.Id;
            Add(d);
        }
    }
}
