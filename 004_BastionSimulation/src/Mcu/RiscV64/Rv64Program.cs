using System;
using System.Collections.Generic;
using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Mcu.Sketch;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// RV64GC firmware on an <see cref="ISketchHost"/>, which is the one surface every board shares: uart for serial, digitalRead and
/// digitalWrite for gpio. Fixed clock, so behaviour does not depend on what else the host is doing.
/// </summary>
public sealed class Rv64Program : IFirmwareProgram
{
    private readonly Func<Rv64Machine> _create;
    private readonly ISketchHost _host;
    private readonly Func<int, int>? _numberOfLine;
    private VirtioConsole? _hvc;
    public Rv64Machine? Machine { get; private set; }
    /// <summary>Set when the machine could not be built.</summary>
    public string? Error { get; private set; }
    public bool Halted => Error is not null || (Machine?.Cpu.Halted ?? false);
    public long Instructions
    {
        get
        {
            long total = 0;
            if (Machine is not null) foreach (Rv64Cpu h in Machine.Harts) total += (long)h.InstructionsRetired;
            return total;
        }
    }

    public Rv64Program(Func<Rv64Machine> create, ISketchHost host, Func<int, int>? numberOfLine = null)
    {
        _create = create;
        _host = host;
        _numberOfLine = numberOfLine;
    }

    private int[] _pinOfLine = new int[32];
    private uint[] _inputs = new uint[1], _enable = new uint[1], _levels = new uint[1], _lastEnable = new uint[1], _lastLevels = new uint[1];
    private bool _first = true;
    private readonly List<byte> _held = new(); // an escape sequence still deciding what it is

    public void Reset(double startTime)
    {
        Error = null;
        // Only these build failures are turned into Error; any other exception propagates out of
        // Reset.
        try { Machine = _create(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException or System.IO.IOException)
        {
            Error = e.Message;
            Machine = null;
            return;
        }
        Machine.OnConsoleByte = Console;
        _hvc = null;
        foreach (VirtioMmio t in Machine.VirtioDevices)
            if (t.Device is VirtioConsole v)
            {
                _hvc = v;
                // console(4) goes to the second UART.
                v.OnOutput = bytes => { foreach (byte b in bytes) _host.UartWrite(1, b); };
            }
        _escape = 0;
        _column = 0;
        _pendingInput.Clear();

        // One host pin per GPIO line. -1 where the board has no pin for the chip's number, which reads low and swallows output.
        int lines = Machine.GpioLines;
        // Rounds up to whole 32-bit words, so 33 lines take 2 words.
        int words = (lines + 31) / 32;
        _pinOfLine = new int[lines];
        for (int l = 0; l < lines; l++)
        {
            int n = _numberOfLine is null ? l : _numberOfLine(l);
            _pinOfLine[l] = n >= 0 ? _host.ResolvePin(n) : -1;
        }
        _inputs = new uint[words];
        _enable = new uint[words];
        _levels = new uint[words];
        _lastEnable = new uint[words];
        _lastLevels = new uint[words];
        _first = true;

        _host.UartBegin(0, 115200, -1, -1);
        _coreTime = startTime;
    }

    // Bytes the terminal sends back to the guest, such as the reply to a cursor query: ESC [ 24 ; <column> R.
    private readonly Queue<byte> _pendingInput = new();

    private double _coreTime;
    private int _escape; // 0 plain, 1 esc, 2 csi
    private int _column;

    private void Console(byte b)
    {
        switch (_escape)
        {
            case 0:
                // ESC is held back until the sequence is known, so a cursor query is answered and
                // not printed.
                if (b == 0x1B) { _escape = 1; _held.Clear(); _held.Add(b); }
                else Print(b);
                break;
            case 1:
                if (b == '[') { _escape = 2; _held.Add(b); }
                else { _escape = 0; foreach (byte c in _held) Emit(c); Print(b); }
                break;
            default:
                _held.Add(b);
                if (b >= 0x20 && b <= 0x3F) break; // parameter bytes, keep reading
                _escape = 0;
                // Matches exactly ESC [ 6 n; any other CSI goes to the output unchanged.
                if (b == 'n' && _held.Count == 4 && _held[2] == '6')
                {
                    // DSR 6: report the cursor. A single-line terminal is reported as the bottom line, which is where
                    // scrolling output lives.
                    string reply = "\x1B[24;" + (_column + 1) + "R";
                    foreach (char r in reply) _pendingInput.Enqueue((byte)r);
                }
                else foreach (byte c in _held) Emit(c);
                break;
        }
    }

    private void Print(byte b)
    {
        if (b == '\n' || b == '\r') _column = 0;
        else if (b == 0x08) { if (_column > 0) _column--; }
        else if (b == '\t') _column = (_column | 7) + 1;
        else if (b >= 0x20) _column++;
        Emit(b);
    }

    private void Emit(byte b) { _host.SerialPrint(((char)b).ToString()); _host.UartWrite(0, b); }

    public void Run(double now, double dt)
    {
        if (Machine is null || Halted) return;
        // Resynchronise after a pause or a reset, so the guest is not run to catch up a clock that was stopped.
        if (_coreTime < now) _coreTime = now;

        // Report the pins before stepping, so a loop that polls a button sees the current state.
        Array.Clear(_inputs);
        for (int l = 0; l < _pinOfLine.Length; l++)
        {
            int pin = _pinOfLine[l];
            if (pin >= 0 && _host.DigitalRead(pin)) _inputs[l >> 5] |= 1u << (l & 31);
        }
        Machine.SetGpioInputs(_inputs);

        while (_host.UartAvailable(0) > 0) Machine.Input((byte)_host.UartRead(0));
        while (_pendingInput.Count > 0) Machine.Input(_pendingInput.Dequeue());
        if (_hvc is not null)
            while (_host.UartAvailable(1) > 0) _hvc.Input(new[] { (byte)_host.UartRead(1) });
        // Runs the span between the last stopped time and the end of this tick, e.g. now 1.0, dt
        // 0.01 and core time 1.0 give 0.01 s.
        Machine.Run(now + dt - _coreTime);
        _coreTime = now + dt;

        // Pushing on every tick would ask the board to redraw what did not change, and to swell the simulation file with
        // thousands of identical samples while the output is idle. Push on change only. Level is meaningful only while the
        // output bit is set, so a change in level with the bit still set is also a push.
        Machine.GetGpioOutputs(_enable, _levels);
        if (_first
            || !_enable.AsSpan().SequenceEqual(_lastEnable)
            || !_levels.AsSpan().SequenceEqual(_lastLevels))
        {
            for (int l = 0; l < _pinOfLine.Length; l++)
            {
                int pin = _pinOfLine[l];
                if (pin < 0) continue;
                int word = l >> 5;
                uint bit = 1u << (l & 31);
                if ((_enable[word] & bit) != 0)
                {
                    _host.PinMode(pin, SketchPinMode.Output);
                    _host.DigitalWrite(pin, (_levels[word] & bit) != 0);
                }
                else if (_first || (_lastEnable[word] & bit) != 0)
                    _host.PinMode(pin, SketchPinMode.Input); // release it, so other firmware on the board can drive it
            }
            Array.Copy(_enable, _lastEnable, _enable.Length);
            Array.Copy(_levels, _lastLevels, _levels.Length);
            _first = false;
        }
    }

    public string Describe()
    {
        if (Error is not null) return Error;
        if (Machine is null) return "not started";
        Rv64Cpu cpu = Machine.Cpu;
        string privilege = cpu.Priv switch { 1 => "S", 3 => "M", _ => "U" };
        string harts = Machine.Harts.Count > 1 ? $"{Machine.Harts.Count} harts, " : "";
        return cpu.Halted ? $"halted: {cpu.HaltReason}"
            : $"RV64GC {Machine.ClockHz / 1e6:0.#} MHz, {harts}{privilege}-mode, {Instructions:N0} instructions";
    }
}
