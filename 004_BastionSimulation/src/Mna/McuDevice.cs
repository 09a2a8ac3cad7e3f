using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Simulation.Mcu;
using Bastion.Simulation.Mcu.Arm;
using Bastion.Simulation.Mcu.Avr;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.RiscV64;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mna;

/// <summary>
/// A microcontroller part in the live simulation: its pads in the circuit and the firmware in its
/// "firmware" parameter running on them. An output pad is a Thevenin driver (OutputHighOhms to the
/// supply, OutputLowOhms to ground), an input pad a pulled input read against the VIH/VIL
/// thresholds, and a pad pushed outside the rails conducts through its clamp diode. A board's own
/// regulator outputs (an Uno's 5V and 3V3 pins) are stiff sources, so a board powered by USB runs
/// without a supply drawn. The firmware is a sketch (interpreted), RISC-V machine code or assembly
/// (on the profile's system on chip) or, with os=linux, a Linux machine; it reaches the circuit
/// through this host, and its buses reach the peripheral models wired to the bus pins.
/// </summary>
public sealed partial class McuDevice : CircuitDevice, IRvHost, INonlinearDevice, IDisposable
{
    /// <summary>Pad ids of 100000 and above name a pad by index (100000 + index), beside Arduino numbers.</summary>
    public const int PinIdBase = 100000;

    private const double ClampDrop = 0.5, ClampOhms = 20.0, RailOhms = 0.05;

    private readonly McuPin[] _pins;
    private readonly Dictionary<long, int> _byNumber = new();
    private readonly List<(int Node, double Volts)> _rails = new();
    private readonly List<int> _supplyNodes = new();
    private readonly int[] _clamp;
    private IFirmwareProgram? _program;
    private string? _loadError;
    private bool _pinChanged, _brownOut, _powerOnDone;
    private double _vdd;

    public McuDevice(ComponentInstance component, ComponentDefinition? definition, McuProfile profile, Func<PinInstance, int> nodeOf)
    {
        Component = component;
        Profile = profile;
        ComponentId = component.Id;
        _vdd = profile.Vdd;
        var pins = new List<McuPin>();
        foreach (var p in component.Pins)
        {
            var role = profile.Classify(p.PinId);
            int node = nodeOf(p);
            var type = definition?.Pins.FirstOrDefault(d => d.PinId == p.PinId)?.ElectricalType;
            if (role == McuProfile.PinRole.Ground) { if (node >= 0 && NodeGnd == 0) NodeGnd = node; continue; }
            if (type == ElectricalType.PowerOut && RailVolts(p.PinId) is { } volts)
            {
                if (node > 0) _rails.Add((node, volts));
                continue;
            }
            if (role == McuProfile.PinRole.Supply) { if (node > 0) _supplyNodes.Add(node); continue; }
            if (role != McuProfile.PinRole.Gpio) continue;
            var pin = new McuPin { Index = pins.Count, Node = node, Role = role, PinId = p.PinId, Mode = SketchPinMode.Input };
            int number = profile.NumberOf(p.PinId);
            if (number >= 0) _byNumber.TryAdd(number, pin.Index);
            pins.Add(pin);
        }
        _pins = pins.ToArray();
        _clamp = new int[_pins.Length];
        _bus = new BusState();
    }

    public ComponentInstance Component { get; }
    public McuProfile Profile { get; }
    public int NodeGnd { get; }
    public IReadOnlyList<McuPin> Pins => _pins;

    public string Id => ComponentId;

    /// <summary>The running program, null when the part has no firmware or it did not load.</summary>
    public IFirmwareProgram? Program => _program;

    /// <summary>Why the firmware does not run: it failed to load, or stopped with an error.</summary>
    public string? FirmwareError => _loadError ?? _program?.Error;

    /// <summary>The Linux machine of a board booted with os=linux; null otherwise.</summary>
    public object? LinuxMachine => (_program as Rv64Program)?.Machine;

    public string Status =>
        _loadError is not null ? "firmware error: " + _loadError
        : _program is null ? "no firmware"
        : _brownOut ? $"brown-out: supply {_vdd:0.00} V is under {Profile.BrownOutVolts:0.0} V"
        : _program.Describe();

    /// <summary>"5V" → 5, "3V3" → 3.3, "3V3_OUT" → 3.3; null for a pin that names no rail.</summary>
    private static double? RailVolts(string pinId)
    {
        var m = System.Text.RegularExpressions.Regex.Match(pinId, @"^(\d+)V(\d*)");
        if (!m.Success) return null;
        return double.Parse(m.Groups[1].Value + (m.Groups[2].Value.Length > 0 ? "." + m.Groups[2].Value : ""), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Loads the firmware of the part's "firmware" parameter (or "firmware_code", where the
    /// automation server leaves it): a Linux machine for os=linux on a board that boots one, RISC-V
    /// machine code or assembly, or ARM machine code, on the profile's system on chip, AVR machine
    /// code on the profile's AVR chip, else a sketch.
    /// </summary>
    public void LoadFirmware()
    {
        string Text(string key) => Component.Parameters.TryGetValue(key, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
        string source = Text("firmware");
        if (source.Length == 0) source = Text("firmware_code");
        bool linux = Profile.SupportsLinux && Text("os").Equals("linux", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (linux)
            {
                bool duoS = Profile.Family.Contains("Duo S", StringComparison.Ordinal);
                bool vendor = Text("machine").Equals("vendor", StringComparison.OrdinalIgnoreCase);
                _program = new Rv64Program(() => LinuxRig.Build(Component.Parameters, duoS), this, vendor ? MilkVPins.For(duoS) : null);
            }
            else if (source.Length == 0) return;
            else
            {
                var kind = FirmwareLoader.Detect(source, Profile);
                if (kind == FirmwareKind.Sketch) _program = new SketchProgram(source, this, Profile);
                else if (Profile.RiscVSoc is { } soc)
                {
                    var (flash, ram, text) = RvSocFactory.MemoryMap(soc);
                    var image = FirmwareLoader.BuildImage(source, kind, flash, ram, text, out var error, out _);
                    if (image is null) { _loadError = error ?? "the firmware image is empty"; return; }
                    _program = new RiscVProgram(RvSocFactory.Create(soc, image), image, this);
                }
                else if (Profile.ArmSoc is { } arm && ArmSocFactory.FlashBase(arm) is uint armFlash)
                {
                    // Intel HEX, or base64 of an ARM ELF (e_machine 40) or of a binary at the flash base.
                    var image = FirmwareLoader.BuildImage(source, kind, armFlash, 0, 0, out var error, out _, elfMachine: 40);
                    if (image is null) { _loadError = error ?? "the firmware image is empty"; return; }
                    _program = new ArmProgram(ArmSocFactory.Create(arm, image), image, this);
                }
                else if (Profile.AvrSoc is { } avr)
                {
                    // Intel HEX, or base64 of an AVR ELF (e_machine 83) or a raw binary at flash address 0.
                    var image = FirmwareLoader.BuildImage(source, kind, 0, 0, 0, out var error, out _, elfMachine: 83);
                    if (image is null) { _loadError = error ?? "the firmware image is empty"; return; }
                    _program = new AvrProgram(avr, image, this, Profile.ClockHz);
                }
                else
                {
                    _loadError = $"{Profile.Family} machine code cannot run here: only sketches run on this microcontroller";
                    return;
                }
            }
            _program.Reset(Now);
        }
        catch (Exception e) when (e is SketchException or FormatException or ArgumentException or InvalidOperationException)
        {
            _loadError = e.Message;
            (_program as IDisposable)?.Dispose();
            _program = null;
        }
    }

    /// <summary>Runs the firmware over the window [now, now + dt), before the circuit is solved at its end.</summary>
    public void RunFirmware(double now, double dt)
    {
        // The core is held in reset until the circuit has been solved once, so its supply and the
        // parts it talks to in setup() are up (a board's power-on reset).
        if (_program is null || _program.Halted || _brownOut || !_powerOnDone) return;
        try { _program.Run(now, dt); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _loadError = e.Message;
        }
    }

    public void Dispose() => (_program as IDisposable)?.Dispose();

    // ---- The pads in the circuit ----------------------------------------------------------

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        foreach (var (node, volts) in _rails) StampSeriesDrop(A, b, node, NodeGnd, volts, 1 / RailOhms);
        // A part fed from a supply net draws its running current from it (as a load sized at its nominal supply).
        if (_supplyNodes.Count > 0) StampConductance(A, _supplyNodes[0], NodeGnd, Profile.ActiveCurrentAmps / Profile.Vdd);
        if (_brownOut) return;
        double t = Now;
        for (int i = 0; i < _pins.Length; i++)
        {
            var p = _pins[i];
            if (p.Node <= 0) continue;
            if (p.IsOutput)
            {
                double level = OutputLevel(p, t, dt);
                double ohms = level >= 0.5 ? Profile.OutputHighOhms : Profile.OutputLowOhms;
                StampSeriesDrop(A, b, p.Node, NodeGnd, level * _vdd, 1 / ohms);
            }
            else if (p.Mode == SketchPinMode.InputPullUp) StampSeriesDrop(A, b, p.Node, NodeGnd, _vdd, 1 / Profile.PullUpOhms);
            else if (p.Mode == SketchPinMode.InputPullDown) StampConductance(A, p.Node, NodeGnd, 1 / Profile.PullDownOhms);
            if (_clamp[i] > 0) StampSeriesDrop(A, b, p.Node, NodeGnd, _vdd + ClampDrop, 1 / ClampOhms);
            else if (_clamp[i] < 0) StampSeriesDrop(A, b, p.Node, NodeGnd, -ClampDrop, 1 / ClampOhms);
        }
    }

    /// <summary>
    /// What an output drives at time t as a fraction of the supply: its latch, or the PWM, tone or
    /// servo wave; a wave too fast for the step is driven as its average.
    /// </summary>
    private static double OutputLevel(McuPin p, double t, double dt)
    {
        if (p.ServoUs > 0) return (t % 0.020) < p.ServoUs * 1e-6 ? 1 : 0;
        if (p.ToneHz > 0) return dt * p.ToneHz > 0.25 ? 0.5 : (t * p.ToneHz % 1.0) < 0.5 ? 1 : 0;
        if (p.PwmDuty >= 0 && p.PwmHz > 0) return dt * p.PwmHz > 0.25 ? p.PwmDuty : (t * p.PwmHz % 1.0) < p.PwmDuty ? 1 : 0;
        return p.DriveHigh ? 1 : 0;
    }

    /// <summary>Turns a pad's clamp diode on or off as the pad goes past a rail; settled when none changed.</summary>
    public bool UpdateOperatingPoint(double[] x)
    {
        bool settled = true;
        double gnd = Volt(x, NodeGnd);
        for (int i = 0; i < _pins.Length; i++)
        {
            var p = _pins[i];
            if (p.Node <= 0 || _brownOut) continue;
            double v = Volt(x, p.Node) - gnd;
            int want = v > _vdd + ClampDrop + 1e-3 ? 1 : v < -ClampDrop - 1e-3 ? -1 : _clamp[i] != 0 && CurrentThroughClamp(i, v) * _clamp[i] > 0 ? _clamp[i] : 0;
            if (want != _clamp[i]) { _clamp[i] = want; settled = false; }
        }
        return settled;
    }

    private double CurrentThroughClamp(int i, double v) => _clamp[i] switch
    {
        > 0 => (v - _vdd - ClampDrop) / ClampOhms,
        < 0 => (v + ClampDrop) / ClampOhms,
        _ => 0,
    };

    /// <summary>After a step: pad voltages and currents, the input levels (with hysteresis) and the supply.</summary>
    public override void UpdateState(double[] x, double dt)
    {
        _powerOnDone = true;
        double gnd = Volt(x, NodeGnd);
        if (_supplyNodes.Count > 0) _vdd = _supplyNodes.Max(n => Volt(x, n)) - gnd;
        else _vdd = Profile.Vdd;
        bool brownOut = _vdd < Profile.BrownOutVolts;
        if (brownOut && !_brownOut)
            foreach (var p in _pins) { p.Mode = SketchPinMode.Input; p.PwmDuty = -1; p.ToneHz = p.ServoUs = 0; }
        else if (!brownOut && _brownOut) _program?.Reset(Now);
        _brownOut = brownOut;

        for (int i = 0; i < _pins.Length; i++)
        {
            var p = _pins[i];
            if (p.Node <= 0) continue;
            double v = Volt(x, p.Node) - gnd;
            p.Voltage = v;
            double level = p.IsOutput && !_brownOut ? OutputLevel(p, Now, dt) : -1;
            double sourced = level < 0 ? 0 : (level * _vdd - v) / (level >= 0.5 ? Profile.OutputHighOhms : Profile.OutputLowOhms);
            if (!p.IsOutput && p.Mode == SketchPinMode.InputPullUp) sourced = (_vdd - v) / Profile.PullUpOhms;
            else if (!p.IsOutput && p.Mode == SketchPinMode.InputPullDown) sourced = -v / Profile.PullDownOhms;
            p.Current = sourced;
            bool high = v > Profile.VihFraction * _vdd || (p.InputHigh && v >= Profile.VilFraction * _vdd);
            if (high != p.InputHigh && !p.IsOutput) _pinChanged = true;
            p.InputHigh = high;
        }
    }

    /// <summary>Pad currents ("U1/D13", positive when the pad sources current) and clamp currents ("U1#clamp_D13").</summary>
    public void PublishCurrents(MnaSolution solution)
    {
        for (int i = 0; i < _pins.Length; i++)
        {
            var p = _pins[i];
            if (p.Node <= 0) continue;
            solution.PinCurrents[$"{ComponentId}/{p.PinId}"] = p.Current;
            if (_clamp[i] != 0) solution.ComponentCurrents[$"{ComponentId}#clamp_{p.PinId}"] = Math.Abs(CurrentThroughClamp(i, p.Voltage));
        }
    }

    // ---- Pin numbering ---------------------------------------------------------------------

    public int ResolvePin(long number)
    {
        if (number >= PinIdBase && number - PinIdBase < _pins.Length) return (int)(number - PinIdBase);
        return _byNumber.TryGetValue(number, out int i) ? i : -1;
    }

    /// <summary>analogRead(0) means A0 on Arduino-numbered boards; elsewhere the number is the pin's own.</summary>
    public int ResolveAnalogPin(long number)
    {
        if (Profile.ArduinoAvrNumbering && number >= 0 && number < Profile.AnalogPinBase)
        {
            long a = ResolvePinName("A" + number.ToString(CultureInfo.InvariantCulture));
            if (a >= 0) return ResolvePin(a);
        }
        return ResolvePin(number);
    }

    /// <summary>
    /// A pin name in the sketch ("A0", "D13", "GP25") or from a system on chip ("IO5", "GPIO8"):
    /// the Arduino number on Arduino-numbered boards, else 100000 + the pad's index; −1 when the
    /// board has no such pin.
    /// </summary>
    public long ResolvePinName(string name)
    {
        int found = -1;
        for (int i = 0; i < _pins.Length && found < 0; i++)
            if (Profile.AliasesOf(_pins[i].PinId).Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase))) found = i;
        int number = Profile.NumberOf(name);
        if (found < 0 && number >= 0)
            for (int i = 0; i < _pins.Length && found < 0; i++)
                if (Profile.NumberOf(_pins[i].PinId) == number) found = i;
        if (found < 0) return -1;
        if (Profile.ArduinoAvrNumbering && Profile.NumberOf(_pins[found].PinId) is >= 0 and var n) return n;
        return PinIdBase + found;
    }

    public int LedBuiltinPin
    {
        get
        {
            foreach (var name in Profile.LedPins)
            {
                int i = Array.FindIndex(_pins, p => p.PinId.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) return Profile.NumberOf(_pins[i].PinId) is >= 0 and var n ? n : PinIdBase + i;
            }
            return -1;
        }
    }

    private McuPin? Pad(int pin) => pin >= 0 && pin < _pins.Length ? _pins[pin] : null;

    /// <summary>Pads an index or Arduino number names, for bus pins given by number; −1 for none.</summary>
    private int PadOf(long number) => number < 0 ? -1 : ResolvePin(number);

    /// <summary>The first pad whose id carries one of the names ("A4_SDA" carries "SDA").</summary>
    private int PadNamed(params string[] names)
    {
        foreach (var name in names)
            for (int i = 0; i < _pins.Length; i++)
                if (Profile.AliasesOf(_pins[i].PinId).Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase))) return i;
        return -1;
    }

    // ---- GPIO ------------------------------------------------------------------------------

    public void PinMode(int pin, SketchPinMode mode)
    {
        if (Pad(pin) is not { } p) return;
        bool wasDriving = p.IsOutput;
        p.Mode = mode;
        if (p.IsOutput && !wasDriving) Notify(p, p.Latch);
        else if (!p.IsOutput && wasDriving) Notify(p, mode == SketchPinMode.InputPullUp);
    }

    public void DigitalWrite(int pin, bool high)
    {
        if (Pad(pin) is not { } p) return;
        bool changed = p.Latch != high || p.PwmDuty >= 0 || p.ToneHz > 0 || p.ServoUs > 0;
        p.Latch = p.DriveHigh = high;
        p.PwmDuty = -1;
        p.ToneHz = 0;
        p.ServoUs = 0;
        if (changed && p.IsOutput) Notify(p, high);
    }

    /// <summary>An output reads back what it drives; an input its solved level; an unconnected input its pull.</summary>
    public bool DigitalRead(int pin)
    {
        if (Pad(pin) is not { } p) return false;
        if (p.Node <= 0) return p.IsOutput ? p.DriveHigh : p.Mode == SketchPinMode.InputPullUp;
        if (p.IsOutput && p.PwmDuty < 0 && p.ToneHz <= 0 && p.ServoUs <= 0) return p.DriveHigh;
        return p.InputHigh;
    }

    public int AdcBits => Profile.AdcBits;

    public int AnalogRead(int pin)
    {
        if (Pad(pin) is not { } p || p.Node <= 0) return 0;
        int max = (1 << Profile.AdcBits) - 1;
        double reference = Profile.AdcReference(_vdd);
        return (int)Math.Clamp(Math.Floor(p.Voltage / reference * (max + 1)), 0, max);
    }

    public void AnalogWrite(int pin, double duty01)
    {
        if (Pad(pin) is not { } p) return;
        p.Mode = SketchPinMode.Output;
        p.ToneHz = p.ServoUs = 0;
        if (duty01 <= 0 || duty01 >= 1) { DigitalWrite(pin, duty01 >= 1); return; }
        p.PwmHz = Profile.PwmHz;
        p.PwmDuty = duty01;
    }

    public void Tone(int pin, double hz)
    {
        if (Pad(pin) is not { } p) return;
        if (hz <= 0) { DigitalWrite(pin, false); return; }
        p.Mode = SketchPinMode.Output;
        p.ToneHz = hz;
    }

    public void ServoWrite(int pin, double microseconds)
    {
        if (Pad(pin) is not { } p) return;
        p.Mode = SketchPinMode.Output;
        p.ServoUs = Math.Max(0, microseconds);
    }

    public bool ConsumePinChanged()
    {
        bool changed = _pinChanged;
        _pinChanged = false;
        return changed;
    }

    /// <summary>Where the firmware's clock stands inside the window it runs, which times the edges it makes.</summary>
    private double FirmwareTime => _program switch
    {
        SketchProgram sketch => sketch.Now,
        RiscVProgram core => core.Soc.Now,
        AvrProgram avr => avr.Chip.Now,
        ArmProgram arm => arm.Soc.Now,
        _ => Now,
    };

    /// <summary>Tells the parts that watch a net (chip selects, D/C lines, bit-banged buses) the level a pad now drives on it.</summary>
    private void Notify(McuPin p, bool high)
    {
        if (p.Node <= 0 || Owner is null) return;
        foreach (var d in Owner.Devices)
        {
            if (d is ISpiWired spi && spi.NodeCs == p.Node && d is Protocols.ISPIDevice s && d is not IPinListener) s.Select(!high);
            if (d is IPinListener l) l.OnPinEdge(p.Node, high, p.IsOutput, FirmwareTime);
        }
    }
}
