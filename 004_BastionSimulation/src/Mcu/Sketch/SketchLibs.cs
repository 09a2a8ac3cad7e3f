/*
 * Turns a sketch's calls on three display libraries (an I2C character LCD, a parallel character
 * LCD and a chain of LED-matrix drivers) into timed pin writes and wire transactions on the
 * simulated microcontroller. Each Call opens with Start, which copies the program's current time
 * into T. Every low-level write is then queued with Do at T, and T is pushed forward by that
 * write's cost, so the effects fire at their proper points inside the call. Finish makes the
 * program wait until T, which holds the sketch for the whole modeled transfer. The two LCD classes
 * share print, println and write through TryPrint, which hands the bytes to their PrintBytes
 * overrides.
 */
using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// Library types that must shape the firmware's own timeline rather than stand
/// at it. Fire-and-forget would be wrong for all of them: a bus transfer or a
/// display repaint has to hold the loop for as long as it really takes, because a
/// sketch's perfectly ordinary <c>lcd.print(x)</c> in <c>loop()</c> has to cost
/// loop time. Each one reduces its datasheet timing to control-transfer
/// granularity; none of them settles a waveform.
/// </summary>
internal abstract class LibraryObject(SketchProgram it) : ISketchObject
{
    protected readonly SketchProgram It = it;

    /// <summary>
    /// <c>millis()</c> inside a held-open library method is the time the method
    /// is still going to take rather than where the device is now, so
    /// <see cref="It"/>.<c>Now</c> alone reads early with a burst open. We track
    /// our own point on the device timeline going forward and pin it to the
    /// scheduler's afterwards.
    /// </summary>
    protected double T;

    /// <summary>
    /// Dispatches one sketch method by name. The subclasses here call Start first and, apart from
    /// calls that schedule nothing, end with Finish before returning.
    /// </summary>
    public abstract Val Call(string method, SketchCall call);

    /// <summary>
    /// Must run before any Do, Wait or pin or bus helper in a call; otherwise T keeps whatever
    /// value the previous call left in it.
    /// </summary>
    protected void Start() => T = It.Now;

    /// <summary>
    /// Holds the program's timeline until T, so the sketch's next statement sees Now at the end of
    /// everything this call scheduled. For example, one I2C LCD character costs about 1.2 ms.
    /// </summary>
    protected void Finish() => It.WaitUntil(T);

    /// <summary>Run an effect when the device timeline reaches <see cref="T"/>.</summary>
    protected void Do(Action action) => It.Schedule(T, action);

    /// <summary>
    /// Only moves T and schedules nothing, so it models a settle gap between effects without
    /// touching any pin.
    /// </summary>
    protected void Wait(double seconds) => T += seconds;

    protected ISketchHost Host => It.Host;

    /// <summary>
    /// The cost of one digital operation, taken from the device profile and never
    /// below 100 ns.
    /// </summary>
    protected double OpSeconds => Math.Max(It.Profile.DigitalOpSeconds, 1e-7);

    /// <summary>
    /// Bring the wire interface up at most once.
    /// </summary>
    protected void EnsureWire()
    {
        // The flag lives on the program rather than on this object, so two LCDs on the same bus
        // begin the wire interface only once.
        if (It.WireStarted)
        {
            return;
        }

        Host.WireBegin(-1, -1);
        It.WireStarted = true;
    }

    /// <summary>
    /// Clock a complete <c>beginTransmission</c>, one <c>write</c> per byte and an
    /// <c>endTransmission</c> through the device's own wire master, at
    /// <paramref name="clockHz"/> with its nine-clock byte framing and start/ack/stop
    /// overhead. <see cref="It"/>.<c>Now</c> pays for the whole thing.
    /// </summary>
    protected void I2cWrite(int address, byte[] data, double clockHz)
    {
        // The whole transaction is queued as a single effect at the current T, so the host sees it
        // at the start of its window. The bus time is charged after it.
        Do(() =>
        {
            Host.WireBeginTransmission(address);
            foreach (byte b in data)
            {
                Host.WireWrite(b);
            }
            Host.WireEndTransmission(true);
        });
        // Worked number: one data byte at 100 kHz is (1 + 1) × 9 / 100000 = 180 µs, plus 4 µs, for
        // 184 µs per call.
        T += (data.Length + 1) * 9.0 / clockHz + 4e-6;
    }

    protected void PinMode(int pin, SketchPinMode mode)
    {
        Do(() => Host.PinMode(pin, mode));
        T += OpSeconds;
    }

    /// <summary>
    /// Each pin change is queued at T and then costs one OpSeconds, so a run of Pin calls lands at
    /// evenly spaced instants.
    /// </summary>
    protected void Pin(int pin, bool level)
    {
        Do(() => Host.DigitalWrite(pin, level));
        T += OpSeconds;
    }

    protected int ResolvePin(Val v, int line)
    {
        // A negative answer from the host means the number names no pin. The error carries the
        // sketch line of the constructor call.
        int pin = Host.ResolvePin(v.L);
        return pin >= 0 ? pin
            : throw new SketchException(line, $"pin {v.L} does not exist on this microcontroller");
    }

    /// <summary>Where printed bytes go; the base class discards them.</summary>
    protected virtual void PrintBytes(List<byte> bytes) { }

    /// <summary>
    /// Codes 0 to 255 pass through unchanged and anything higher becomes '?', so a euro sign prints
    /// as a question mark.
    /// </summary>
    protected static byte ToByte(char c) => c < 256 ? (byte)c : (byte)'?';

    /// <summary>
    /// The Arduino-shared output methods. Returns how many bytes the call wrote,
    /// which is what Arduino's <c>Print</c> contract returns, so a sketch's
    /// <c>if (lcd.print(x) &lt; n)</c> keeps working.
    /// </summary>
    protected bool TryPrint(string method, SketchCall c, out Val result)
    {
        // The result stays zero when the method is outside the print family; returning false lets
        // the caller fall through to its own switch.
        result = Val.Zero;
        switch (method)
        {
            case "print" or "println":
            {
                // With no argument the text is empty, although println still sends its line
                // ending. A second argument is handed to FormatForPrint as given, and -1 is passed
                // when there is none.
                string text = c.Args.Length == 0 ? ""
                    : SketchProgram.FormatForPrint(c.Args[0],
                        c.Args.Length > 1 ? c.Args[1].L : -1);
                var bytes = new List<byte>(text.Length + 2);
                foreach (char ch in text)
                {
                    bytes.Add(ToByte(ch));
                }
                // The CR LF pair is sent to the device but is not counted in the result, which is
                // text.Length. So println("Hi") sends four bytes and returns 2.
                if (method == "println")
                {
                    bytes.Add((byte)'\r');
                    bytes.Add((byte)'\n');
                }
                PrintBytes(bytes);
                result = Val.Int(text.Length);
                return true;
            }
            case "write":
            {
                c.Need(method, 1);
                var bytes = new List<byte>();
                // Three argument shapes are accepted. A string sends each character through
                // ToByte, an array sends its elements, and any other value sends its low eight
                // bits, so write(0x141) sends 0x41.
                if (c.Args[0].IsString)
                {
                    foreach (char ch in c.Args[0].S)
                    {
                        bytes.Add(ToByte(ch));
                    }
                }
                else
                {
                    Val[]? array = c.Array(0);
                    if (array is not null)
                    {
                        // A length argument is capped at the array's size, so write(buf, 100) on a
                        // four-element array sends 4 bytes. A negative length sends none.
                        int len = c.Args.Length > 1
                            ? (int)Math.Min(c.Args[1].L, array.Length) : array.Length;
                        for (int i = 0; i < len; i++)
                        {
                            // The cast keeps only each element's low byte.
                            bytes.Add((byte)array[i].L);
                        }
                    }
                    else
                    {
                        bytes.Add((byte)(c.Args[0].L & 0xFF));
                    }
                }
                PrintBytes(bytes);
                // Here the result is the number of bytes actually produced, so write(buf, 3)
                // returns 3.
                result = Val.Int(bytes.Count);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so call sites write throw Unknown(...) and
    /// the switch arm visibly ends there.
    /// </summary>
    protected SketchException Unknown(string type, string method, SketchCall c) =>
        new(c.Line, $"unknown function '{type}.{method}'");
}

/// <summary>
/// <c>LiquidCrystal_I2C</c> and its renamed <c>LiquidCrystal_PCF8574</c>: an
/// HD44780 behind a PCF8574 backpack.
///
/// This library's methods take noticeable time. Every nibble crosses as separate
/// bus transactions, which at 100 kHz spends some hundreds of microseconds.
/// </summary>
internal sealed class LiquidCrystalI2cObject : LibraryObject
{
    /// <summary>The standard-mode bus clock.</summary>
    private const double Clock = 100_000;

    /// <summary>
    /// Expander port layout: bit 0 carries RS and bit 2 the enable strobe, while Send keeps each
    /// nibble in the top four bits.
    /// </summary>
    private const byte Rs = 0x01;
    private const byte En = 0x04;
    // The PCF8574 library starts with the backlight on, the older one with it off.
    private const byte BacklightBit = 0x08;

    private readonly int _address;
    private int _cols;
    private int _rows;
    private readonly bool _pcf8574Library;
    /// <summary>
    /// ORed into every expander write; it holds either 0 or BacklightBit.
    /// </summary>
    private byte _backlight;
    /// <summary>
    /// These three bytes mirror the last function-set, display-control and entry-mode values sent.
    /// That lets one flag be flipped and the whole instruction resent.
    /// </summary>
    private byte _displayFunction;
    private byte _displayControl;
    private byte _displayMode;

    public LiquidCrystalI2cObject(SketchProgram it, Val[] a, bool pcf8574Library, int line) : base(it)
    {
        _pcf8574Library = pcf8574Library;
        // Missing constructor arguments fall back to address 0x27 and a 16 × 2 display. A begin
        // call with two or more arguments can replace the size later.
        _address = a.Length > 0 ? (int)a[0].L : 0x27;
        _cols = a.Length > 1 ? (int)a[1].L : 16;
        _rows = a.Length > 2 ? (int)a[2].L : 2;
        _backlight = pcf8574Library ? BacklightBit : (byte)0;
    }

    /// <summary>One write of the whole port, backlight bit and all.</summary>
    private void Expander(byte data) => I2cWrite(_address, [(byte)(data | _backlight)], Clock);

    /// <summary>
    /// En goes high for 1 µs and then low, followed by 50 µs for the instruction to execute. At 100
    /// kHz this costs 184 + 1 + 184 + 50 = 419 µs.
    /// </summary>
    private void Pulse(byte data)
    {
        Expander((byte)(data | En));
        Wait(1e-6);
        Expander((byte)(data & ~En));
        Wait(50e-6);
    }

    /// <summary>
    /// One nibble: the expander write and both edges of En.
    /// </summary>
    private void Write4(byte value)
    {
        // The nibble is first put on the port with En low and then pulsed, so one nibble takes
        // three bus writes: 184 + 419 = 603 µs.
        Expander(value);
        Pulse(value);
    }

    /// <summary>Two nibbles, high first, with <paramref name="mode"/> naming command or character.</summary>
    private void Send(byte value, byte mode)
    {
        // The low nibble is shifted into the top four bits because the data lines sit there on the
        // port. As a character, 'A' (0x41) goes out as 0x41 and then 0x11, about 1.2 ms in all.
        Write4((byte)((value & 0xF0) | mode));
        Write4((byte)(((value << 4) & 0xF0) | mode));
    }

    /// <summary>
    /// Mode 0 leaves RS low, which marks an instruction rather than character data.
    /// </summary>
    private void Command(byte value) => Send(value, 0);

    private void BeginLcd(int cols, int rows, int charSize)
    {
        _cols = cols;
        _rows = rows;
        // The function flags are rebuilt from zero on each call, so a second begin with one row
        // drops the two-line flag. The 5x10 font is honoured only on one-row displays.
        _displayFunction = 0;
        if (rows > 1)
        {
            _displayFunction |= 0x08;     // LCD_2LINE
        }
        if (charSize != 0 && rows == 1)
        {
            _displayFunction |= 0x04;     // LCD_5x10DOTS
        }

        // The 50 ms power-up wait and the 1 s hold after clearing the port are both charged to the
        // sketch. In total, begin costs about 1.07 s of device time.
        Wait(50e-3);
        Expander(0);
        Wait(1.0);

        // These are the HD44780's reset-by-instruction nibbles, with 4.5 ms, 4.5 ms and 150 µs
        // gaps, ending in 0x20. Only after this can Command send full bytes as two nibbles.
        Write4(0x30);
        Wait(4.5e-3);
        Write4(0x30);
        Wait(4.5e-3);
        Write4(0x30);
        Wait(150e-6);
        Write4(0x20);                      // function set to 4-bit

        // From here every step is a full command: function set, display on with cursor and blink
        // off, clear, left-to-right entry, then home. Clear and home each get an extra 2 ms.
        Command((byte)(0x20 | _displayFunction));
        _displayControl = 0x04;
        Command((byte)(0x08 | _displayControl));
        Command(0x01);
        Wait(2e-3);
        _displayMode = 0x02;
        Command((byte)(0x04 | _displayMode));
        Command(0x02);
        Wait(2e-3);
    }

    /// <summary>One display/cursor/blink bit, without disturbing the other two.</summary>
    private void Update(byte controlBit, bool on)
    {
        // Only the named bit changes. With display and cursor on (0x06), noCursor leaves 0x04 and
        // sends 0x0C.
        _displayControl = on
            ? (byte)(_displayControl | controlBit)
            : (byte)(_displayControl & ~controlBit);
        Command((byte)(0x08 | _displayControl));
    }

    protected override void PrintBytes(List<byte> bytes)
    {
        // Each byte becomes its own two-nibble data write, so printing 16 characters takes about
        // 19 ms of device time.
        foreach (byte b in bytes)
        {
            Send(b, 1);                    // one character data write per byte
        }
    }

    public override Val Call(string method, SketchCall c)
    {
        Start();
        // print, println and write are handled and finished here, because the switch below never
        // sees them.
        if (TryPrint(method, c, out Val pr))
        {
            Finish();
            return pr;
        }
        switch (method)
        {
            // Both spellings set up the display at the constructor's size and start the wire
            // interface if it is not already running.
            case "init":                  // the PCF8574 library
            case "init_priv":             // the PCF8574 library
                EnsureWire();
                BeginLcd(_cols, _rows, 0);
                break;
            case "begin":
                EnsureWire();
                // With fewer than two arguments, the constructor's columns and rows are kept.
                if (c.Args.Length >= 2)
                {
                    BeginLcd((int)c.Args[0].L, (int)c.Args[1].L, (int)c.L(2, 0));
                }
                else
                {
                    BeginLcd(_cols, _rows, 0);
                }
                break;
            case "clear":
                // Clear and home get an extra 2 ms on top of the command itself.
                Command(0x01);
                Wait(2e-3);
                break;
            case "home":
                Command(0x02);
                Wait(2e-3);
                break;
            case "setCursor":
            {
                c.Need(method, 2);
                // Rows 0 and 1 start at 0x00 and 0x40; rows 2 and 3 follow each of them after one
                // row's width of columns. On a 20-column display, setCursor(3, 2) sends 0x80 | (3
                // + 20) = 0x97.
                int[] rowOffsets = [0x00, 0x40, _cols, 0x40 + _cols];
                int row = (int)c.Args[1].L;
                // Rows outside the display are clamped, so setCursor(0, 5) on a two-row display
                // goes to row 1 and a negative row goes to row 0.
                if (row >= _rows)
                {
                    row = _rows - 1;
                }
                if (row < 0)
                {
                    row = 0;
                }
                Command((byte)(0x80 | (c.Args[0].L + rowOffsets[row])));
                break;
            }
            case "noDisplay":
                Update(0x04, false);
                break;
            case "display":
                Update(0x04, true);
                break;
            case "noCursor" or "cursor_off":
                Update(0x02, false);
                break;
            case "cursor" or "cursor_on":
                Update(0x02, true);
                break;
            case "noBlink" or "blink_off":
                Update(0x01, false);
                break;
            case "blink" or "blink_on":
                Update(0x01, true);
                break;
            case "scrollDisplayLeft":
                Command(0x18);
                break;
            case "scrollDisplayRight":
                Command(0x1C);
                break;
            case "leftToRight":
                _displayMode |= 0x02;
                Command((byte)(0x04 | _displayMode));
                break;
            case "rightToLeft":
                _displayMode = (byte)(_displayMode & ~0x02);
                Command((byte)(0x04 | _displayMode));
                break;
            case "autoscroll":
                _displayMode |= 0x01;
                Command((byte)(0x04 | _displayMode));
                break;
            case "noAutoscroll":
                _displayMode = (byte)(_displayMode & ~0x01);
                Command((byte)(0x04 | _displayMode));
                break;
            case "backlight":
                // A new backlight bit only reaches the port with the next write, so each backlight
                // call writes a zero data byte to push it out at once.
                _backlight = BacklightBit;
                Expander(0);
                break;
            case "noBacklight":
                _backlight = 0;
                Expander(0);
                break;
            case "setBacklight":
                // Any nonzero level turns the backlight fully on; there is no dimming.
                _backlight = c.L(0, 255) != 0 ? BacklightBit : (byte)0;
                Expander(0);
                break;
            case "getBacklight":
                // Nothing was scheduled, so Finish returns without waiting.
                Finish();
                return Val.Int(_backlight != 0 ? 1 : 0);
            // These methods, like off and on below, are accepted and cost no device time.
            case "setDelay" or "status":
                break;
            case "createChar" or "load_custom_character":
            {
                c.Need(method, 2);
                Val[] glyph = c.Array(1)
                    ?? throw new SketchException(c.Line, "createChar() needs an array of 8 bytes");
                // The slot is masked to 0..7 and moved into bits 3 to 5 of the CGRAM-address
                // command, so slot 9 lands on slot 1 (0x48).
                Command((byte)(0x40 | ((c.Args[0].L & 7) << 3)));
                // At most eight rows are sent, and a shorter array sends only the rows it has.
                // Each row goes out with mode 0x01, which is RS, so it is written as data.
                for (int i = 0; i < 8 && i < glyph.Length; i++)
                {
                    Send((byte)glyph[i].L, 0x01);
                }
                break;
            }
            case "command":
                c.Need(method, 1);
                // Any byte is passed straight to the controller as an instruction.
                Command((byte)c.Args[0].L);
                break;
            case "off":
            case "on":
                break;
            default:
                // The error names whichever library the sketch declared.
                throw Unknown(_pcf8574Library ? "LiquidCrystal_PCF8574" : "LiquidCrystal_I2C", method, c);
        }
        Finish();
        return Val.Zero;
    }
}

/// <summary>
/// <c>LiquidCrystal</c> over six (or ten) GPIO lines. The RW pin, when present,
/// is only ever driven low and never read.
/// </summary>
internal sealed class LiquidCrystalParallelObject : LibraryObject
{
    private readonly int _rs;
    /// <summary>
    /// Set to -1 when no RW pin was given; every RW write checks for that.
    /// </summary>
    private readonly int _rw;
    private readonly int _enable;
    /// <summary>
    /// Holds D4..D7 in 4-bit mode or D0..D7 in 8-bit mode; bit i of each value goes to _data[i].
    /// </summary>
    private readonly int[] _data;
    private readonly bool _eightBit;

    private int _cols = 16;
    private int _rows = 2;
    private byte _displayFunction;
    private byte _displayControl;
    private byte _displayMode;

    public LiquidCrystalParallelObject(SketchProgram it, Val[] a, int line) : base(it)
    {
        int rw = -1;
        int d; // index of the first data pin
        int n = a.Length;
        // The argument count alone picks the wiring: 6 and 10 omit RW, 7 and 11 include it, and d
        // marks where the data pins begin. Any other count is rejected before any pin is resolved.
        if (n == 6)
        {
            _rs = ResolvePin(a[0], line); _enable = ResolvePin(a[1], line);
            d = 2; _eightBit = false;
        }
        else if (n == 7)
        {
            _rs = ResolvePin(a[0], line); rw = ResolvePin(a[1], line); _enable = ResolvePin(a[2], line);
            d = 3; _eightBit = false;
        }
        else if (n == 10)
        {
            _rs = ResolvePin(a[0], line); _enable = ResolvePin(a[1], line);
            d = 2; _eightBit = true;
        }
        else if (n == 11)
        {
            _rs = ResolvePin(a[0], line); rw = ResolvePin(a[1], line); _enable = ResolvePin(a[2], line);
            d = 3; _eightBit = true;
        }
        else
        {
            throw new SketchException(line,
                "LiquidCrystal needs (rs, enable, d4, d5, d6, d7), (rs, rw, enable, d4..d7) or the 8-bit forms");
        }

        _rw = rw;
        _data = new int[_eightBit ? 8 : 4];
        for (int i = 0; i < _data.Length; i++)
        {
            _data[i] = ResolvePin(a[d + i], line);
        }
        // BeginLcd only ORs further flags into this value, so the 8-bit flag set here survives it.
        _displayFunction = _eightBit ? (byte)0x10 : (byte)0;     // LCD_8BITMODE
    }

    /// <summary>
    /// The enable line goes low, high, then low with 1 µs steps, followed by 100 µs for the
    /// instruction: three pin operations plus 102 µs.
    /// </summary>
    private void PulseEnable()
    {
        Pin(_enable, false);
        Wait(1e-6);
        Pin(_enable, true);
        Wait(1e-6);
        Pin(_enable, false);
        Wait(100e-6);
    }

    /// <summary>One nibble out on D4..D7 and pulsed into the LCD.</summary>
    private void Write4(byte value)
    {
        // Only the low four bits are used, bit 0 on D4 through bit 3 on D7. One nibble costs seven
        // pin operations plus 102 µs.
        for (int i = 0; i < 4; i++)
        {
            Pin(_data[i], (value >> i & 1) != 0);
        }
        PulseEnable();
    }

    private void Write8(byte value)
    {
        for (int i = 0; i < 8; i++)
        {
            Pin(_data[i], (value >> i & 1) != 0);
        }
        PulseEnable();
    }

    private void Send(byte value, bool data)
    {
        // RS is set and RW pulled low before the data lines on every send. In 4-bit mode, 0x41
        // goes out as Write4(0x04) and then Write4(0x41), whose low nibble is 1.
        Pin(_rs, data);
        if (_rw >= 0)
        {
            Pin(_rw, false);
        }
        if (_eightBit)
        {
            Write8(value);
        }
        else
        {
            Write4((byte)(value >> 4));
            Write4(value);
        }
    }

    private void Command(byte value) => Send(value, false);

    private void BeginLcd(int cols, int rows, int dotSize)
    {
        _cols = cols;
        _rows = rows;
        if (rows > 1)
        {
            _displayFunction |= 0x08;     // LCD_2LINE
        }
        if (dotSize != 0 && rows == 1)
        {
            _displayFunction |= 0x04;     // LCD_5x10DOTS
        }

        // Every control and data pin is made an output before the 50 ms wait. That wait is charged
        // to the sketch, like the ones that follow.
        PinMode(_rs, SketchPinMode.Output);
        if (_rw >= 0)
        {
            PinMode(_rw, SketchPinMode.Output);
        }
        PinMode(_enable, SketchPinMode.Output);
        foreach (int p in _data)
        {
            PinMode(p, SketchPinMode.Output);
        }

        Wait(50e-3);
        Pin(_rs, false);
        Pin(_enable, false);
        if (_rw >= 0)
        {
            Pin(_rw, false);
        }

        // The reset nibbles are 0x03 and 0x02 rather than 0x30 and 0x20, because Write4 here sends
        // the low four bits.
        if (!_eightBit)
        {
            Write4(0x03);
            Wait(4.5e-3);
            Write4(0x03);
            Wait(4.5e-3);
            Write4(0x03);
            Wait(150e-6);
            Write4(0x02);
        }
        else
        {
            // In 8-bit mode the full function set is sent three times with the same gaps, and once
            // more after this branch.
            Command((byte)(0x20 | _displayFunction));
            Wait(4.5e-3);
            Command((byte)(0x20 | _displayFunction));
            Wait(150e-6);
            Command((byte)(0x20 | _displayFunction));
        }
        // The final function set, display on, clear with 2 ms, and left-to-right entry mode finish
        // the setup; no home command follows.
        Command((byte)(0x20 | _displayFunction));

        _displayControl = 0x04;       // LCD_DISPLAYON
        Command((byte)(0x08 | _displayControl));
        Command(0x01);
        Wait(2e-3);
        _displayMode = 0x02;          // LCD_ENTRYLEFT
        Command((byte)(0x04 | _displayMode));
    }

    private void Update(byte controlBit, bool on)
    {
        _displayControl = on
            ? (byte)(_displayControl | controlBit)
            : (byte)(_displayControl & ~controlBit);
        Command((byte)(0x08 | _displayControl));
    }

    /// <summary>One character data write per byte.</summary>
    protected override void PrintBytes(List<byte> bytes)
    {
        foreach (byte b in bytes)
        {
            Send(b, data: true);
        }
    }

    public override Val Call(string method, SketchCall c)
    {
        Start();
        if (TryPrint(method, c, out Val pr))
        {
            Finish();
            return pr;
        }
        switch (method)
        {
            case "begin":
                // Here begin requires columns and rows. The defaults of 16 and 2 only shape
                // setCursor until begin runs.
                c.Need(method, 2);
                BeginLcd((int)c.Args[0].L, (int)c.Args[1].L, (int)c.L(2, 0));
                break;
            case "clear":
                Command(0x01);
                Wait(2e-3);
                break;
            case "home":
                Command(0x02);
                Wait(2e-3);
                break;
            case "setCursor":
            {
                c.Need(method, 2);
                // Addressing and row clamping work as in the I2C class. After begin(16, 4), row 2
                // starts at 0x10, so setCursor(0, 2) sends 0x90.
                int[] rowOffsets = [0x00, 0x40, _cols, 0x40 + _cols];
                int row = (int)c.Args[1].L;
                if (row >= _rows)
                {
                    row = _rows - 1;
                }
                if (row < 0)
                {
                    row = 0;
                }
                Command((byte)(0x80 | (c.Args[0].L + rowOffsets[row])));
                break;
            }
            case "noDisplay":
                Update(0x04, false);
                break;
            case "display":
                Update(0x04, true);
                break;
            case "noCursor":
                Update(0x02, false);
                break;
            case "cursor":
                Update(0x02, true);
                break;
            case "noBlink":
                Update(0x01, false);
                break;
            case "blink":
                Update(0x01, true);
                break;
            case "scrollDisplayLeft":
                Command(0x18);
                break;
            case "scrollDisplayRight":
                Command(0x1C);
                break;
            case "leftToRight":
                _displayMode |= 0x02;
                Command((byte)(0x04 | _displayMode));
                break;
            case "rightToLeft":
                _displayMode = (byte)(_displayMode & ~0x02);
                Command((byte)(0x04 | _displayMode));
                break;
            case "autoscroll":
                _displayMode |= 0x01;
                Command((byte)(0x04 | _displayMode));
                break;
            case "noAutoscroll":
                _displayMode = (byte)(_displayMode & ~0x01);
                Command((byte)(0x04 | _displayMode));
                break;
            case "createChar":
            {
                c.Need(method, 2);
                Val[] glyph = c.Array(1)
                    ?? throw new SketchException(c.Line, "createChar() needs an array of 8 bytes");
                Command((byte)(0x40 | ((c.Args[0].L & 7) << 3)));
                for (int i = 0; i < 8 && i < glyph.Length; i++)
                {
                    // Glyph rows are sent as character data after the address command, at most
                    // eight of them.
                    Send((byte)glyph[i].L, data: true);
                }
                break;
            }
            case "command":
                c.Need(method, 1);
                Command((byte)c.Args[0].L);
                break;
            default:
                throw Unknown("LiquidCrystal", method, c);
        }
        Finish();
        return Val.Zero;
    }
}

/// <summary>
/// <c>LedControl</c> driving a chain of LED matrix drivers over software SPI. The
/// register image is kept here, as the library does, so single LEDs and columns
/// can be changed without disturbing the rest of a row.
/// </summary>
internal sealed class LedControlObject : LibraryObject
{
    private readonly int _data;
    private readonly int _clock;
    private readonly int _cs;
    private readonly int _devices;
    /// <summary>
    /// The register image covers up to eight chained drivers with eight row bytes each, indexed
    /// device × 8 + row; that size is why _devices is clamped to 8.
    /// </summary>
    private readonly byte[] _status = new byte[8 * 8];

    public LedControlObject(SketchProgram it, Val[] a, int line) : base(it)
    {
        if (a.Length < 3)
        {
            throw new SketchException(line, "LedControl needs (dataPin, clkPin, csPin[, numDevices])");
        }
        _data = ResolvePin(a[0], line);
        _clock = ResolvePin(a[1], line);
        _cs = ResolvePin(a[2], line);
        // The device count defaults to 1 and is clamped to 1..8, so a count of 12 drives eight
        // devices.
        _devices = Math.Clamp(a.Length > 3 ? (int)a[3].L : 1, 1, 8);

        // Setup runs between its own Start and Finish, so constructing the object holds the sketch
        // for the whole initial transfer sequence.
        Start();
        PinMode(_data, SketchPinMode.Output);
        PinMode(_clock, SketchPinMode.Output);
        PinMode(_cs, SketchPinMode.Output);
        // Chip select idles high; Transfer drops it only for the length of one frame.
        Pin(_cs, true);
        for (int d = 0; d < _devices; d++)
        {
            Transfer(d, 0x0F, 0);
            // 0x0B is the register setScanLimit writes; here it is set to 7, the top of that
            // method's accepted range.
            Transfer(d, 0x0B, 7);
            Transfer(d, 0x09, 0);
            Clear(d);
            // Writing 0 to 0x0C matches what shutdown(d, true) sends.
            Transfer(d, 0x0C, 0);
        }
        Finish();
    }

    public override Val Call(string method, SketchCall c)
    {
        Start();
        switch (method)
        {
            case "getDeviceCount":
                // Returns without Finish; nothing was scheduled, and T still equals the start
                // time.
                return Val.Int(_devices);
            case "shutdown":
            {
                c.Need(method, 2);
                int d = (int)c.Args[0].L;
                // Device numbers outside 0.._devices-1 are ignored without error. Out-of-range
                // values in the cases below are ignored the same way.
                if (d >= 0 && d < _devices)
                {
                    // A true second argument writes 0 to register 0x0C, and false writes 1.
                    Transfer(d, 0x0C, (byte)(c.Args[1].Truthy ? 0 : 1));
                }
                break;
            }
            case "setScanLimit":
            {
                c.Need(method, 2);
                int d = (int)c.Args[0].L;
                // Scan limits outside 0..7 are dropped here, as are intensities outside 0..15 in
                // the next case.
                if (d >= 0 && d < _devices && c.Args[1].L is >= 0 and < 8)
                {
                    Transfer(d, 0x0B, (byte)c.Args[1].L);
                }
                break;
            }
            case "setIntensity":
            {
                c.Need(method, 2);
                int d = (int)c.Args[0].L;
                if (d >= 0 && d < _devices && c.Args[1].L is >= 0 and < 16)
                {
                    Transfer(d, 0x0A, (byte)c.Args[1].L);
                }
                break;
            }
            case "clearDisplay":
            {
                c.Need(method, 1);
                int d = (int)c.Args[0].L;
                if (d >= 0 && d < _devices)
                {
                    Clear(d);
                }
                break;
            }
            case "setLed":
            {
                c.Need(method, 4);
                int d = (int)c.Args[0].L, row = (int)c.Args[1].L, col = (int)c.Args[2].L;
                if (d < 0 || d >= _devices || row is < 0 or > 7 || col is < 0 or > 7)
                {
                    break;
                }
                // Column 0 is the row byte's top bit: col 0 gives 0x80 and col 7 gives 0x01. The
                // row's register opcode is row + 1, and the whole updated row byte is resent.
                byte mask = (byte)(0x80 >> col);
                int i = d * 8 + row;
                _status[i] = c.Args[3].Truthy
                    ? (byte)(_status[i] | mask)
                    : (byte)(_status[i] & ~mask);
                Transfer(d, (byte)(row + 1), _status[i]);
                break;
            }
            case "setRow":
            {
                c.Need(method, 3);
                int d = (int)c.Args[0].L, row = (int)c.Args[1].L;
                if (d < 0 || d >= _devices || row is < 0 or > 7)
                {
                    break;
                }
                // The image is updated too, so later setLed and setColumn calls build on this row.
                _status[d * 8 + row] = (byte)c.Args[2].L;
                Transfer(d, (byte)(row + 1), (byte)c.Args[2].L);
                break;
            }
            case "setColumn":
            {
                c.Need(method, 3);
                int d = (int)c.Args[0].L, col = (int)c.Args[1].L;
                if (d < 0 || d >= _devices || col is < 0 or > 7)
                {
                    break;
                }
                for (int row = 0; row < 8; row++)
                {
                    // Row r takes bit 7 − r of the value, so 0x81 lights rows 0 and 7 in that
                    // column. Every row is resent, which makes eight transfers per call.
                    byte bit = (byte)((c.Args[2].L >> (7 - row)) & 1);
                    byte mask = (byte)(0x80 >> col);
                    int i = d * 8 + row;
                    _status[i] = bit != 0 ? (byte)(_status[i] | mask) : (byte)(_status[i] & ~mask);
                    Transfer(d, (byte)(row + 1), _status[i]);
                }
                break;
            }
            case "setDigit":
            {
                c.Need(method, 4);
                int d = (int)c.Args[0].L, row = (int)c.Args[1].L, digit = (int)c.Args[2].L;
                if (d < 0 || d >= _devices || row is < 0 or > 7 || digit is < 0 or > 15)
                {
                    break;
                }
                // Digits 0 to 15 index the segment table, and a true fourth argument adds 0x80.
                byte v = Chars[digit];
                if (c.Args[3].Truthy)
                {
                    v |= 0x80;
                }
                _status[d * 8 + row] = v;
                Transfer(d, (byte)(row + 1), v);
                break;
            }
            case "setChar":
            {
                c.Need(method, 4);
                int d = (int)c.Args[0].L, row = (int)c.Args[1].L;
                if (d < 0 || d >= _devices || row is < 0 or > 7)
                {
                    break;
                }
                // The character is cut to seven bits before lookup; characters not in the table
                // blank the digit.
                char ch = (char)(c.Args[2].L & 0x7F);
                byte v = ch switch
                {
                    >= '0' and <= '9' => Chars[ch - '0'],
                    ' ' => 0x00,
                    '-' => 0x01,
                    '_' => 0x08,
                    'A' => 0x77,
                    'C' => 0x4E,
                    'E' => 0x4F,
                    'F' => 0x47,
                    'H' => 0x37,
                    'L' => 0x0E,
                    'P' => 0x67,
                    'S' => 0x5B,
                    'U' => 0x3E,
                    'b' => 0x1F,
                    'c' => 0x0D,
                    'd' => 0x3D,
                    'h' => 0x17,
                    'i' => 0x10,
                    'n' => 0x15,
                    'o' => 0x1D,
                    'r' => 0x05,
                    't' => 0x0F,
                    'y' => 0x3B,
                    _ => 0x00,        // everything outside the table blanks
                };
                if (c.Args[3].Truthy)
                {
                    v |= 0x80;
                }
                _status[d * 8 + row] = v;
                Transfer(d, (byte)(row + 1), v);
                break;
            }
            default:
                throw Unknown("LedControl", method, c);
        }
        Finish();
        return Val.Zero;
    }

    /// <summary>
    /// One byte shifted out MSB-first, the data line set before each rising clock edge.
    /// </summary>
    private void ShiftOut(byte value)
    {
        // Each bit costs three pin operations, so one byte takes 24. A full Transfer on a chain of
        // n devices takes 48n + 2.
        for (int bit = 0; bit < 8; bit++)
        {
            Pin(_data, (value >> (7 - bit) & 1) != 0);
            Pin(_clock, true);
            Pin(_clock, false);
        }
    }

    private void Transfer(int device, byte opcode, byte data)
    {
        // The frame holds two bytes per device, all zero except the target's slot, and is shifted
        // out from the last byte to the first. With three devices and device 1, the order is
        // frame[5], frame[4], the opcode in frame[3], the data in frame[2], then frame[1] and
        // frame[0].
        int offset = device * 2;
        int n = _devices * 2;
        var frame = new byte[n];
        frame[offset + 1] = opcode;
        frame[offset] = data;
        Pin(_cs, false);
        for (int i = n; i > 0; i--)
        {
            ShiftOut(frame[i - 1]);
        }
        Pin(_cs, true);
    }

    private void Clear(int device)
    {
        // Zeroes both the register image and the hardware, one transfer per row.
        for (int row = 0; row < 8; row++)
        {
            _status[device * 8 + row] = 0;
            Transfer(device, (byte)(row + 1), 0);
        }
    }

    /// <summary>Segment patterns for the hex digits 0-F.</summary>
    private static readonly byte[] Chars =
    [
        0x7E, 0x30, 0x6D, 0x79, 0x33, 0x5B, 0x5F, 0x70, 0x7F, 0x7B, 0x77, 0x1F, 0x4E, 0x3D, 0x4F, 0x47,
    ];
}
