using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// An Arduino sketch interpreted on the device timeline. The sketch runs on its own thread but
/// never alongside the engine: <see cref="Run"/> hands it the window [now, now + dt) and waits until
/// its clock reaches the window's end, so delay() and library timing cost device time, not wall time,
/// and every run is deterministic. Each statement costs a few core clocks, so even a loop without
/// delay() moves the clock forward.
/// </summary>
public sealed partial class SketchProgram : IFirmwareProgram, IDisposable
{
    /// <summary>Core clocks charged per statement; an AVR spends roughly this on a simple C statement.</summary>
    private const double ClocksPerStep = 16;

    /// <summary>Calls nested deeper than this stop the sketch, where a real board would overrun its stack.</summary>
    private const int MaxDepth = 400;

    private readonly SketchFunction _setup;
    private readonly SketchFunction _loop;
    private readonly SketchFunction? _serialEvent;
    private readonly List<Stmt> _globalInits;
    private readonly int _globalCount;
    private readonly int _staticCount;
    private readonly double _stepSeconds;

    private readonly PriorityQueue<Action, (double Time, long Seq)> _queue = new();
    private long _seq;
    private double _start;
    private double _windowEnd;
    private bool[] _staticDone = [];
    private int _depth;
    private int _line;

    private Thread? _thread;
    private readonly SemaphoreSlim _toSketch = new(0, 1);
    private readonly SemaphoreSlim _toEngine = new(0, 1);
    private volatile bool _abort;
    private volatile bool _ended;

    /// <summary>The device time the parked sketch waits for (delay()); until then a window needs no hand-off.</summary>
    private double _parkedUntil = double.NegativeInfinity;

    /// <summary>Thrown into the sketch thread by <see cref="Reset"/> to abandon the run.</summary>
    private sealed class SketchAbort : Exception;

    /// <summary>Parses the sketch for a board; a sketch that does not compile throws <see cref="SketchException"/>.</summary>
    public SketchProgram(string source, ISketchHost host, McuProfile profile)
        : this(source, profile)
    {
        Host = host;
    }

    private SketchProgram(string source, McuProfile profile)
    {
        Profile = profile;
        Host = null!;
        _stepSeconds = ClocksPerStep / Math.Max(1e3, profile.ClockHz);
        var parser = new SketchParser(SketchLexer.Tokenize(source), this);
        parser.ParseProgram();
        _setup = Entry(parser, "setup") ?? throw new SketchException(0, "the sketch has no setup() function");
        _loop = Entry(parser, "loop") ?? throw new SketchException(0, "the sketch has no loop() function");
        _serialEvent = Entry(parser, "serialEvent");
        _globalInits = parser.GlobalInits;
        _globalCount = parser.GlobalCount;
        _staticCount = parser.StaticCount;
        Reset(0);
    }

    private static SketchFunction? Entry(SketchParser parser, string name) =>
        parser.Functions.TryGetValue(name, out var list) ? list.FirstOrDefault(f => f.Params.Count == 0) : null;

    /// <summary>The board the sketch drives.</summary>
    public ISketchHost Host { get; }

    public McuProfile Profile { get; }

    /// <summary>Device time in seconds: where the sketch's clock stands.</summary>
    public double Now { get; private set; }

    /// <summary>Set once the I2C master is up, so library objects sharing the bus begin it only once.</summary>
    public bool WireStarted { get; set; }

    public bool Halted => Error is not null || _ended;

    public long Instructions { get; private set; }

    public string? Error { get; private set; }

    internal Ref[] Globals { get; private set; } = [];

    /// <summary>The C <c>int</c> of this board: 16 bits on AVR, 32 elsewhere.</summary>
    internal byte IntCode => Profile.IntBits <= 16 ? IntT.I16 : IntT.I32;

    /// <summary>
    /// Checks that a sketch compiles: it lexes, parses, names only what exists, calls built-ins with
    /// a valid number of arguments and has setup() and loop(). Returns null when it does, else the
    /// first error as "line N: message".
    /// </summary>
    public static string? Validate(string source, McuProfile profile)
    {
        try
        {
            _ = new SketchProgram(source ?? "", profile);
            return null;
        }
        catch (SketchException e)
        {
            return e.Message;
        }
        catch (Exception e)
        {
            // Anything else is an interpreter fault, but the editor still gets a message, not a crash.
            return e.Message;
        }
    }

    public void Reset(double startTime)
    {
        Abandon();
        _abort = false;
        _ended = false;
        _parkedUntil = double.NegativeInfinity;
        Error = null;
        Instructions = 0;
        Now = _start = _windowEnd = startTime;
        _queue.Clear();
        WireStarted = false;
        _depth = 0;
        Globals = new Ref[_globalCount];
        for (int i = 0; i < Globals.Length; i++) Globals[i] = new Ref(new Val[1], 0);
        _staticDone = new bool[_staticCount];
        ResetBuiltins();
    }

    /// <summary>
    /// Ends the sketch thread for good. The thread is parked between windows, so a program that is
    /// dropped without Dispose (or a Reset) keeps one idle thread until the process ends.
    /// </summary>
    public void Dispose()
    {
        Abandon();
        _ended = true;
    }

    private void Abandon()
    {
        if (_thread is not null && !_ended)
        {
            _abort = true;
            _toSketch.Release();
            _toEngine.Wait();
        }

        _thread = null;
    }

    public void Run(double now, double dt)
    {
        if (Halted || Host is null) return;
        // Resynchronise after a pause, so the sketch does not run to catch up a clock that was stopped.
        if (Now < now) Now = now;
        _windowEnd = now + dt;
        if (Now >= _windowEnd) return;
        if (_thread is not null && _parkedUntil > _windowEnd && _isrs.Count == 0 && !(_queue.TryPeek(out _, out var next) && next.Time <= _windowEnd))
        {
            // Still inside a wait with nothing due: move the clock without waking the sketch.
            Now = _windowEnd;
            return;
        }
        if (_thread is null)
        {
            _thread = new Thread(SketchMain, 16 << 20) { IsBackground = true, Name = "sketch" };
            _thread.Start();
        }
        else
        {
            _toSketch.Release();
        }

        _toEngine.Wait();
    }

    public string Describe()
    {
        if (Error is not null) return Error;
        if (_ended) return "sketch stopped";
        return _thread is null
            ? "Arduino sketch loaded"
            : $"Arduino sketch running, {Instructions:N0} statements, {Now - _start:0.000} s";
    }

    private void SketchMain()
    {
        try
        {
            var top = new Frame(0, null);
            foreach (var s in _globalInits) s.Exec(this, top);
            Invoke(_setup, [], top, null, _setup.Line);
            while (true)
            {
                Invoke(_loop, [], top, null, _loop.Line);
                if (_serialEvent is not null && Host.UartAvailable(0) > 0) Invoke(_serialEvent, [], top, null, _serialEvent.Line);
            }
        }
        catch (SketchAbort)
        {
        }
        catch (SketchException e)
        {
            Error = e.Message;
        }
        catch (Exception e)
        {
            Error = $"line {_line}: {e.Message}";
        }
        finally
        {
            _ended = true;
            _toEngine.Release();
        }
    }

    /// <summary>Hands the clock back to the engine until the next window, then picks up pins that changed meanwhile.</summary>
    private void Yield()
    {
        _toEngine.Release();
        _toSketch.Wait();
        if (_abort) throw new SketchAbort();
        PollInterrupts();
    }

    /// <summary>Queues an effect for the moment the device timeline reaches t; effects at one time run in order.</summary>
    public void Schedule(double t, Action action) => _queue.Enqueue(action, (t, _seq++));

    /// <summary>Holds the sketch until device time t, running queued effects on the way and yielding at window ends.</summary>
    public void WaitUntil(double t)
    {
        while (true)
        {
            RunDue(Math.Min(t, _windowEnd));
            if (t <= _windowEnd)
            {
                if (t > Now) Now = t;
                return;
            }

            Now = _windowEnd;
            _parkedUntil = t;
            Yield();
            _parkedUntil = double.NegativeInfinity;
        }
    }

    private void RunDue(double upTo)
    {
        while (_queue.TryPeek(out var action, out var key) && key.Time <= upTo)
        {
            _queue.Dequeue();
            if (key.Time > Now) Now = key.Time;
            action();
        }
    }

    /// <summary>Device time the sketch spends in a built-in.</summary>
    internal void Spend(double seconds) => WaitUntil(Now + seconds);

    /// <summary>One statement: counts it, charges its clocks and gives attached interrupts a chance.</summary>
    internal void Step(int line)
    {
        _line = line;
        Instructions++;
        double t = Now + _stepSeconds;
        if (t >= _windowEnd || _queue.Count > 0) WaitUntil(t);
        else Now = t;
        if (_isrs.Count > 0) PollInterrupts();
    }

    internal Val Invoke(SketchFunction fn, Expr[] args, Frame caller, StructObj? self, int line)
    {
        if (fn.Body is null) throw new SketchException(line, $"undefined reference to '{fn.Name}'");
        var f = new Frame(fn.LocalCount, self);
        BindArgs(fn, args, caller, f, line);
        return Enter(fn, f, line);
    }

    private Val Enter(SketchFunction fn, Frame f, int line)
    {
        if (++_depth > MaxDepth)
        {
            _depth = 0;
            throw new SketchException(line, $"stack overflow: calls nested more than {MaxDepth} deep in '{fn.Name}'");
        }

        try
        {
            Step(line);
            fn.Body!.Exec(this, f);
        }
        finally
        {
            _depth--;
        }

        return fn.Returns.Kind == CKind.Void ? Val.Zero : f.Return;
    }

    /// <summary>Value parameters get a converted copy; reference parameters share the argument's cell.</summary>
    private void BindArgs(SketchFunction fn, Expr[] args, Frame caller, Frame f, int line)
    {
        if (args.Length > fn.Params.Count || args.Length < fn.Required)
        {
            throw new SketchException(line, $"'{fn.Name}' takes {fn.Params.Count} argument(s), not {args.Length}");
        }

        for (int i = 0; i < fn.Params.Count; i++)
        {
            var p = fn.Params[i];
            var a = i < args.Length ? args[i] : p.Default!;
            if (p.IsRef && a is LExpr target && target.Locatable)
            {
                f.Slots[i] = target.Locate(this, caller);
            }
            else
            {
                f.Slots[i] = new Ref([Convert(a.Eval(this, caller), p.Type, line)], 0);
            }
        }
    }

    /// <summary>
    /// Print's rendering of a value: integers in base <paramref name="format"/> (DEC when -1; other
    /// bases print the value as an unsigned long, as Arduino does), floats with that many decimals
    /// (2 when -1), a <c>char</c> as its character, strings as they are.
    /// </summary>
    public static string FormatForPrint(Val v, long format)
    {
        switch (v.Kind)
        {
            case ValKind.Str:
                return (string)v.O!;
            case ValKind.Ptr:
                return v.O is Val[] a ? Val.CString(a, (int)v.I) : "0";
            case ValKind.Float:
                return FormatFloat(v.F, format < 0 ? 2 : (int)Math.Min(format, 20));
            case ValKind.Int:
            {
                if ((format < 0 && v.T == IntT.Char) || format == 0) return ((char)(byte)v.I).ToString();
                int radix = format is < 2 or > 36 ? 10 : (int)format;
                if (radix == 10) return v.T == IntT.U64 ? ((ulong)v.I).ToString(CultureInfo.InvariantCulture) : v.I.ToString(CultureInfo.InvariantCulture);
                ulong u = (ulong)v.I;
                if (v.I is >= int.MinValue and <= uint.MaxValue) u &= 0xFFFFFFFF;
                if (u == 0) return "0";
                var sb = new StringBuilder();
                for (; u > 0; u /= (ulong)radix) sb.Insert(0, "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(int)(u % (ulong)radix)]);
                return sb.ToString();
            }
            default:
                return "";
        }
    }

    /// <summary>Arduino's printFloat: round half up at the last digit, then print digit by digit.</summary>
    internal static string FormatFloat(double x, int digits)
    {
        if (double.IsNaN(x)) return "nan";
        if (double.IsInfinity(x)) return "inf";
        if (x > 4294967040.0 || x < -4294967040.0) return "ovf";
        var sb = new StringBuilder();
        if (x < 0)
        {
            sb.Append('-');
            x = -x;
        }

        double rounding = 0.5;
        for (int i = 0; i < digits; i++) rounding /= 10.0;
        x += rounding;
        ulong whole = (ulong)x;
        double rest = x - whole;
        sb.Append(whole.ToString(CultureInfo.InvariantCulture));
        if (digits > 0) sb.Append('.');
        while (digits-- > 0)
        {
            rest *= 10.0;
            int d = Math.Min(9, (int)rest);
            sb.Append((char)('0' + d));
            rest -= d;
        }

        return sb.ToString();
    }

    // Library types (LCD, OLED, TFT, LED matrix) come from SketchLibraries, which joins the build
    // together with the display types its OLED and TFT objects draw into. Until then these hooks
    // have no body and a library type is simply not a type.
    static partial void FindLibraryType(string name, ref bool isType);

    static partial void FindLibraryConstant(string name, ref Val value, ref bool found);

    static partial void CreateLibraryObject(string type, Val[] args, SketchProgram it, int line, ref ISketchObject? created);

    internal bool IsLibraryType(string name)
    {
        bool isType = false;
        FindLibraryType(name, ref isType);
        return isType;
    }

    internal bool TryLibraryConstant(string name, out Val value)
    {
        value = Val.Zero;
        bool found = false;
        FindLibraryConstant(name, ref value, ref found);
        return found;
    }

    internal ISketchObject CreateObject(string type, Val[] args, int line)
    {
        switch (type)
        {
            case "Servo":
                return new ServoObject(this);
            case "SPISettings":
                return new SpiSettingsObject(args);
        }

        ISketchObject? created = null;
        CreateLibraryObject(type, args, this, line, ref created);
        return created ?? throw new SketchException(line, $"'{type}' does not name a type");
    }
}
