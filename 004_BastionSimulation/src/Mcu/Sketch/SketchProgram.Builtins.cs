/*
 * Implements the sketch's built-in functions, constants and objects, dispatching by name. The
 * static lookups (TryBuiltinArity, IsBuiltinObject, BuiltinObjectHas, TryBuiltinConstant) need no
 * instance; TryBuiltinConstant needs only a board profile. At run time CallBuiltin handles pin,
 * timing, interrupt, math and bit functions itself. It then tries MathFunction, and finally
 * CLibrary, which throws for any name it does not know. Pin I/O goes through Host, and simulated
 * time advances through Spend. Handlers registered by attachInterrupt are kept in _isrs and run
 * from PollInterrupts, and ResetBuiltins restores all of this per-run state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>The Arduino core: pins, time, interrupts, math and bit helpers, C string functions.</summary>
public sealed partial class SketchProgram
{
    /// <summary>
    /// Inclusive (Min, Max) argument counts for each built-in name. sprintf and snprintf accept up
    /// to 64 arguments in total, format included, and String accepts from zero to two.
    /// </summary>
    private static readonly Dictionary<string, (int Min, int Max)> Arity = new(StringComparer.Ordinal)
    {
        ["pinMode"] = (2, 2), ["digitalWrite"] = (2, 2), ["digitalRead"] = (1, 1), ["analogRead"] = (1, 1),
        ["analogWrite"] = (2, 2), ["analogReadResolution"] = (1, 1), ["analogWriteResolution"] = (1, 1),
        ["analogReference"] = (1, 1), ["tone"] = (2, 3), ["noTone"] = (1, 1), ["delay"] = (1, 1),
        ["delayMicroseconds"] = (1, 1), ["millis"] = (0, 0), ["micros"] = (0, 0), ["pulseIn"] = (2, 3),
        ["pulseInLong"] = (2, 3), ["shiftOut"] = (4, 4), ["shiftIn"] = (3, 3), ["attachInterrupt"] = (3, 3),
        ["detachInterrupt"] = (1, 1), ["digitalPinToInterrupt"] = (1, 1), ["interrupts"] = (0, 0),
        ["noInterrupts"] = (0, 0), ["sei"] = (0, 0), ["cli"] = (0, 0), ["map"] = (5, 5), ["constrain"] = (3, 3),
        ["min"] = (2, 2), ["max"] = (2, 2), ["abs"] = (1, 1), ["sq"] = (1, 1), ["sqrt"] = (1, 1), ["pow"] = (2, 2),
        ["sin"] = (1, 1), ["cos"] = (1, 1), ["tan"] = (1, 1), ["asin"] = (1, 1), ["acos"] = (1, 1), ["atan"] = (1, 1),
        ["atan2"] = (2, 2), ["exp"] = (1, 1), ["log"] = (1, 1), ["log10"] = (1, 1), ["floor"] = (1, 1),
        ["ceil"] = (1, 1), ["round"] = (1, 1), ["fabs"] = (1, 1), ["fmod"] = (2, 2), ["isnan"] = (1, 1),
        ["isinf"] = (1, 1), ["radians"] = (1, 1), ["degrees"] = (1, 1), ["random"] = (1, 2), ["randomSeed"] = (1, 1),
        ["bit"] = (1, 1), ["bitRead"] = (2, 2), ["bitWrite"] = (3, 3), ["bitSet"] = (2, 2), ["bitClear"] = (2, 2),
        ["lowByte"] = (1, 1), ["highByte"] = (1, 1), ["word"] = (1, 2), ["F"] = (1, 1), ["PSTR"] = (1, 1),
        ["yield"] = (0, 0), ["String"] = (0, 2), ["strlen"] = (1, 1), ["strcpy"] = (2, 2), ["strncpy"] = (3, 3),
        ["strcat"] = (2, 2), ["strncat"] = (3, 3), ["strcmp"] = (2, 2), ["strncmp"] = (3, 3), ["strcasecmp"] = (2, 2),
        ["strchr"] = (2, 2), ["strstr"] = (2, 2), ["sprintf"] = (2, 64), ["snprintf"] = (3, 64), ["dtostrf"] = (4, 4),
        ["itoa"] = (3, 3), ["ltoa"] = (3, 3), ["utoa"] = (3, 3), ["ultoa"] = (3, 3), ["atoi"] = (1, 1), ["atol"] = (1, 1),
        ["atof"] = (1, 1), ["strtol"] = (3, 3), ["memset"] = (3, 3), ["memcpy"] = (3, 3), ["memcmp"] = (3, 3),
        ["isDigit"] = (1, 1), ["isAlpha"] = (1, 1), ["isAlphaNumeric"] = (1, 1), ["isSpace"] = (1, 1),
        ["isWhitespace"] = (1, 1), ["isUpperCase"] = (1, 1), ["isLowerCase"] = (1, 1), ["isPunct"] = (1, 1),
        ["isHexadecimalDigit"] = (1, 1), ["isPrintable"] = (1, 1), ["isControl"] = (1, 1), ["isAscii"] = (1, 1),
        ["isdigit"] = (1, 1), ["isalpha"] = (1, 1), ["isalnum"] = (1, 1), ["isspace"] = (1, 1), ["isupper"] = (1, 1),
        ["islower"] = (1, 1), ["ispunct"] = (1, 1), ["isxdigit"] = (1, 1), ["isprint"] = (1, 1), ["toupper"] = (1, 1),
        ["tolower"] = (1, 1), ["toUpperCase"] = (1, 1), ["toLowerCase"] = (1, 1), ["pgm_read_byte"] = (1, 1),
        ["pgm_read_word"] = (1, 1), ["pgm_read_dword"] = (1, 1), ["pgm_read_float"] = (1, 1), ["pgm_read_ptr"] = (1, 1),
        ["strcpy_P"] = (2, 2), ["strlen_P"] = (1, 1), ["memcpy_P"] = (3, 3), ["strcmp_P"] = (2, 2),
    };

    /// <summary>External interrupt n's pin on the AVR boards, where interrupt numbers are not pin numbers.</summary>
    private static readonly Dictionary<string, int[]> InterruptPins = new(StringComparer.Ordinal)
    {
        ["atmega328p"] = [2, 3],
        ["atmega2560"] = [2, 3, 21, 20, 19, 18],
        ["atmega32u4"] = [3, 2, 0, 1, 7],
    };

    /// <summary>
    /// Methods accepted on Serial and Serial1 to Serial3. BuiltinObjectHas also checks this set for
    /// any object name other than Wire and SPI.
    /// </summary>
    private static readonly HashSet<string> SerialMethods =
    [
        "print", "println", "write", "begin", "end", "available", "availableForWrite", "read", "peek", "flush",
        "setTimeout", "readString", "readStringUntil", "readBytes", "readBytesUntil", "parseInt", "parseFloat",
        "find", "printf", "setRxBufferSize", "setDebugOutput",
    ];

    /// <summary>
    /// Methods accepted on the Wire object; BuiltinObjectHas consults this set only for the name
    /// "Wire".
    /// </summary>
    private static readonly HashSet<string> WireMethods =
    [
        "begin", "beginTransmission", "endTransmission", "requestFrom", "write", "print", "println", "available",
        "read", "setClock", "end", "setWireTimeout", "setTimeout", "onReceive", "onRequest",
    ];

    /// <summary>
    /// Methods accepted on the SPI object; BuiltinObjectHas consults this set only for the name
    /// "SPI".
    /// </summary>
    private static readonly HashSet<string> SpiMethods =
    [
        "begin", "end", "beginTransaction", "endTransaction", "transfer", "transfer16", "setBitOrder",
        "setDataMode", "setClockDivider", "usingInterrupt", "notUsingInterrupt",
    ];

    /// <summary>
    /// One attached interrupt handler. It stores the resolved board pin and a mode code using the
    /// same numbers TryBuiltinConstant gives LOW (0), CHANGE (1), FALLING (2) and RISING (3).
    /// </summary>
    private sealed class Isr(SketchFunction fn, int pin, long mode, bool level)
    {
        /// <summary>
        /// The sketch function to call, with no arguments, when the pin condition holds.
        /// </summary>
        public SketchFunction Fn { get; } = fn;
        /// <summary>
        /// Board pin already resolved through InterruptPin and Pin, so polling reads it directly.
        /// </summary>
        public int Pin { get; } = pin;
        /// <summary>
        /// Mode code as passed to attachInterrupt; PollInterrupts fires nothing for values outside
        /// 0 to 3.
        /// </summary>
        public long Mode { get; } = mode;
        /// <summary>
        /// Pin level seen at the previous poll, or at attach time. PollInterrupts rewrites it on
        /// every poll, so edges are measured between consecutive polls.
        /// </summary>
        public bool Level { get; set; } = level;
    }

    /// <summary>
    /// Keyed by the interrupt number the sketch passed, not by the pin. Attaching the same number
    /// again replaces the handler, and detachInterrupt removes it by that number.
    /// </summary>
    private readonly Dictionary<long, Isr> _isrs = [];
    /// <summary>
    /// Built-in objects created on first use by BuiltinObjectNamed, so every reference to "Serial"
    /// within a run gets the same instance.
    /// </summary>
    private readonly Dictionary<string, ISketchObject> _objects = new(StringComparer.Ordinal);
    /// <summary>
    /// Global enable toggled by interrupts()/sei() and noInterrupts()/cli(). While false,
    /// PollInterrupts dispatches nothing.
    /// </summary>
    private bool _interruptsOn = true;
    /// <summary>
    /// True while a handler runs, so a poll reached from inside a handler returns without nesting
    /// another one.
    /// </summary>
    private bool _inIsr;
    /// <summary>
    /// Fixed seed 1 until randomSeed() replaces it.
    /// </summary>
    private Random _random = new(1);
    /// <summary>
    /// Bit width analogRead results are scaled to. ResetBuiltins takes it from the profile, and
    /// analogReadResolution changes it.
    /// </summary>
    private int _adcReadBits;
    /// <summary>
    /// PWM resolution: analogWrite treats 2^bits - 1 as full duty, which is 255 at the default 8.
    /// </summary>
    private int _pwmBits = 8;

    /// <summary>
    /// Cost of one pin operation, floored at 0.1 µs so that every pin call advances simulated time,
    /// even when the profile gives zero.
    /// </summary>
    private double OpSeconds => Math.Max(Profile.DigitalOpSeconds, 1e-7);

    /// <summary>
    /// Floating width for double results: 32 bits on boards whose int is 16 bits or less, 64 bits
    /// otherwise.
    /// </summary>
    private byte DoubleBits => (byte)(Profile.IntBits <= 16 ? 32 : 64);

    /// <summary>
    /// Returns every field of this part to its start value, so state from one run cannot leak into
    /// the next.
    /// </summary>
    private void ResetBuiltins()
    {
        // Dropping the objects means each one is created fresh on its next use.
        _objects.Clear();
        _isrs.Clear();
        _interruptsOn = true;
        // Clears the in-handler flag in case a run stopped while a handler was executing.
        _inIsr = false;
        // Without randomSeed() the board repeats one sequence every boot; so does the simulation.
        _random = new Random(1);
        // The profile supplies the board's default read width, and analogReadResolution overrides
        // it later.
        _adcReadBits = Profile.EffectiveDefaultAdcReadBits;
        // PWM resolution returns to the 8-bit default.
        _pwmBits = 8;
    }

    /// <summary>
    /// Looks up the allowed argument counts for a name.
    /// </summary>
    internal static bool TryBuiltinArity(string name, out int min, out int max)
    {
        // When the name is absent, a is the default tuple, so min and max come out as 0. Callers
        // must use the return value to tell that apart from a zero-argument built-in.
        bool found = Arity.TryGetValue(name, out var a);
        (min, max) = a;
        return found;
    }

    /// <summary>
    /// Only these six names count as built-in objects; the digit suffix on Serial1 to Serial3 picks
    /// the port in BuiltinObjectNamed.
    /// </summary>
    internal static bool IsBuiltinObject(string name) => name is "Serial" or "Serial1" or "Serial2" or "Serial3" or "Wire" or "SPI";

    /// <summary>
    /// Any obj other than Wire and SPI is checked against SerialMethods, so this result is
    /// meaningful only for names accepted by IsBuiltinObject.
    /// </summary>
    internal static bool BuiltinObjectHas(string obj, string method) =>
        (obj switch { "Wire" => WireMethods, "SPI" => SpiMethods, _ => SerialMethods }).Contains(method);

    /// <summary>
    /// Returns the cached object, creating it on first request.
    /// </summary>
    internal ISketchObject BuiltinObjectNamed(string name)
    {
        if (!_objects.TryGetValue(name, out var o))
        {
            // The Serial port index comes from the last character: "Serial2" gives '2' - '0' = 2,
            // and plain "Serial" gives 0.
            _objects[name] = o = name switch
            {
                "Wire" => new WireObject(this),
                "SPI" => new SpiObject(this),
                _ => new SerialObject(this, name == "Serial" ? 0 : name[^1] - '0'),
            };
        }

        // The returned object stays in _objects until ResetBuiltins clears it.
        return o;
    }

    /// <summary>
    /// Resolves a named constant for the given profile. Integer constants get the board's int type,
    /// the unsigned maximums get unsigned types, and floating constants get the board's double
    /// width. Unknown names return false with Val.Zero.
    /// </summary>
    internal static bool TryBuiltinConstant(string name, McuProfile profile, out Val value)
    {
        // Boards with an int of 16 bits or less get 16-bit int and 32-bit float typing below.
        bool avr = profile.IntBits <= 16;
        byte i = avr ? IntT.I16 : IntT.I32;
        byte fb = (byte)(avr ? 32 : 64);
        // Several names share one code, for example HIGH, OUTPUT, CHANGE and DEFAULT are all 1.
        // pinMode and PollInterrupts decode these same numbers.
        long? n = name switch
        {
            "HIGH" or "OUTPUT" or "MSBFIRST" or "CHANGE" or "DEFAULT" => 1,
            "LOW" or "INPUT" or "LSBFIRST" or "EXTERNAL" or "SPI_MODE0" => 0,
            "INPUT_PULLUP" or "FALLING" or "SPI_MODE2" or "INTERNAL1V1" => 2,
            "INPUT_PULLDOWN" or "RISING" or "SPI_MODE3" or "INTERNAL" or "INTERNAL2V56" => 3,
            "SPI_MODE1" => 1,
            "DEC" => 10, "HEX" => 16, "OCT" => 8, "BIN" => 2,
            "SPI_CLOCK_DIV2" => 4, "SPI_CLOCK_DIV4" => 0, "SPI_CLOCK_DIV8" => 5, "SPI_CLOCK_DIV16" => 1,
            "SPI_CLOCK_DIV32" => 6, "SPI_CLOCK_DIV64" => 2, "SPI_CLOCK_DIV128" => 3,
            "SERIAL_8N1" => 0x06, "SERIAL_8N2" => 0x0E, "SERIAL_8E1" => 0x26, "SERIAL_8O1" => 0x36,
            "NOT_AN_INTERRUPT" => -1,
            "INT_MAX" => avr ? short.MaxValue : int.MaxValue,
            "INT_MIN" => avr ? short.MinValue : int.MinValue,
            "LONG_MAX" or "INT32_MAX" => int.MaxValue,
            "LONG_MIN" or "INT32_MIN" => int.MinValue,
            "UINT8_MAX" => 255, "INT8_MAX" => 127, "INT16_MAX" => short.MaxValue, "UINT16_MAX" => ushort.MaxValue,
            "RAND_MAX" => avr ? 0x7FFF : int.MaxValue,
            _ => null,
        };
        // Any integer constant matched above is returned with the board's int type.
        if (n is { } v)
        {
            value = Val.Typed(v, i);
            return true;
        }

        // These maximums are created with unsigned types so they keep their full value instead of
        // a signed reading.
        switch (name)
        {
            case "UINT_MAX":
                value = Val.Typed(avr ? ushort.MaxValue : uint.MaxValue, avr ? IntT.U16 : IntT.U32);
                return true;
            case "ULONG_MAX" or "UINT32_MAX":
                value = Val.Typed(uint.MaxValue, IntT.U32);
                return true;
        }

        // Floating constants are tried last; a name matching none of the three groups ends with
        // false.
        double? d = name switch
        {
            "PI" => Math.PI,
            "HALF_PI" => Math.PI / 2,
            "TWO_PI" => Math.PI * 2,
            "DEG_TO_RAD" => Math.PI / 180,
            "RAD_TO_DEG" => 180 / Math.PI,
            "EULER" => Math.E,
            _ => null,
        };
        // Val.Zero is only a placeholder on failure; callers decide by the returned bool.
        value = d is { } x ? Val.Float(x, fb) : Val.Zero;
        return d is not null;
    }

    /// <summary>
    /// Maps a sketch pin number to the board pin through Host. A negative result means the pin is
    /// not on this board, and the sketch stops with an error at the given line.
    /// </summary>
    private int Pin(Val v, int line)
    {
        int pin = Host.ResolvePin(v.L);
        return pin >= 0 ? pin : throw new SketchException(line, $"pin {v.L} does not exist on this microcontroller");
    }

    /// <summary>The board pin an interrupt number stands for: a table on AVR, the pin itself elsewhere.</summary>
    private long InterruptPin(long number, int line)
    {
        // On non-AVR profiles, or an AVR SoC missing from the table, the interrupt number is used
        // as the pin.
        if (Profile.AvrSoc is null || !InterruptPins.TryGetValue(Profile.AvrSoc, out var pins)) return number;
        // On atmega328p interrupt 1 gives pin 3, while interrupt 2 is outside the two-entry table
        // and stops the sketch.
        return number >= 0 && number < pins.Length ? pins[number] : throw new SketchException(line, $"interrupt {number} does not exist on this microcontroller");
    }

    /// <summary>
    /// Runs the handler of every attached interrupt whose condition holds.
    /// </summary>
    private void PollInterrupts()
    {
        // Host.ConsumePinChanged is evaluated last, so it is not called while there are no
        // handlers, interrupts are off or a handler is running.
        if (_isrs.Count == 0 || !_interruptsOn || _inIsr || !Host.ConsumePinChanged()) return;
        // Iterates over a copy because a handler may attach or detach interrupts, which would
        // modify _isrs during enumeration.
        foreach (var isr in _isrs.Values.ToArray())
        {
            // Every attached pin is reread, not only the pin that changed, and each gets its edge
            // checked.
            bool level = Host.DigitalRead(isr.Pin);
            // LOW (0) fires on every poll while the pin is low, and CHANGE (1) fires on any
            // difference. FALLING (2) needs high then low, and RISING (3) needs low then high.
            bool fire = isr.Mode switch
            {
                0 => !level,
                1 => level != isr.Level,
                2 => isr.Level && !level,
                3 => !isr.Level && level,
                _ => false,
            };
            // The level is stored before the fire check, so a non-firing poll still moves the edge
            // reference forward.
            isr.Level = level;
            if (!fire) continue;
            // Marks handler execution so nested polls return early; the finally clears the mark
            // even when the handler throws.
            _inIsr = true;
            try
            {
                // Handlers take no arguments and run in a new empty frame.
                Invoke(isr.Fn, [], new Frame(0, null), null, isr.Fn.Line);
            }
            finally
            {
                _inIsr = false;
            }
        }
    }

    /// <summary>
    /// Runs a built-in by name on unevaluated argument expressions. The bit macros are handled
    /// first because they write to their first argument, and everything else evaluates its
    /// arguments once, in order.
    /// </summary>
    internal Val CallBuiltin(string name, Expr[] args, Frame f, int line)
    {
        if (name is "bitSet" or "bitClear" or "bitWrite")
        {
            // These are macros in Arduino.h: they assign to their first argument.
            var target = args[0] as LExpr ?? throw new SketchException(line, $"{name}() needs a variable");
            // Reads the current value through the lvalue so the result keeps the variable's type.
            var cur = target.Get(this, f);
            // The bit number is masked to 0..63, so 65 acts as 1.
            long bitNo = args[1].Eval(this, f).L & 63;
            bool on = name == "bitSet" || (name == "bitWrite" && args[2].Eval(this, f).Truthy);
            // For example, x = 5 (binary 101) with bitClear(x, 0) gives 4, and bitSet(x, 1) gives
            // 7.
            var next = Val.Typed(on ? cur.I | (1L << (int)bitNo) : cur.I & ~(1L << (int)bitNo), cur.T);
            target.Set(this, f, next);
            return next;
        }

        // From here on the arguments are evaluated values.
        var v = EvalArgs(args, f);
        // The board's int type, used for results C declares as int.
        byte intT = IntCode;
        switch (name)
        {
            case "pinMode":
            {
                // Same numeric codes as the INPUT, OUTPUT, INPUT_PULLUP and INPUT_PULLDOWN
                // constants; any other value stops the sketch.
                var mode = v[1].L switch
                {
                    0 => SketchPinMode.Input,
                    1 => SketchPinMode.Output,
                    2 => SketchPinMode.InputPullUp,
                    3 => SketchPinMode.InputPullDown,
                    _ => throw new SketchException(line, $"pin mode {v[1].L} is not INPUT, OUTPUT, INPUT_PULLUP or INPUT_PULLDOWN"),
                };
                // The mode is applied before time is spent, so Host sees the mode change at the
                // current time.
                Host.PinMode(Pin(v[0], line), mode);
                Spend(OpSeconds);
                return Val.Zero;
            }
            case "digitalWrite":
                // Any truthy value drives the pin high.
                Host.DigitalWrite(Pin(v[0], line), v[1].Truthy);
                Spend(OpSeconds);
                return Val.Zero;
            case "digitalRead":
            {
                // Host reports a boolean, returned as 1 or 0 in the board's int type.
                bool high = Host.DigitalRead(Pin(v[0], line));
                Spend(OpSeconds);
                return Val.Typed(high ? 1 : 0, intT);
            }
            case "analogRead":
            {
                // Analog pins resolve separately from digital pins; a pin with no analog input
                // stops the sketch.
                int pin = Host.ResolveAnalogPin(v[0].L);
                if (pin < 0) throw new SketchException(line, $"pin {v[0].L} is not an analog input on this microcontroller");
                long raw = Host.AnalogRead(pin);
                Spend(Profile.AnalogReadSeconds);
                // Rescales from the hardware ADC width to the requested width. With a 10-bit ADC
                // and 12 requested bits the shift is 2, so 1023 becomes 4092; with 8 requested
                // bits it is -2, so 1023 becomes 255.
                int shift = _adcReadBits - Host.AdcBits;
                return Val.Typed(shift >= 0 ? raw << shift : raw >> -shift, intT);
            }
            case "analogWrite":
            {
                int pin = Pin(v[0], line);
                // Duty is value / (2^bits - 1), clamped to 0..1. At 8 bits, 128 gives about 0.502
                // and 300 gives 1.
                double duty = Math.Clamp(v[1].D / ((1L << _pwmBits) - 1), 0, 1);
                // The pin is put into output mode before the duty is applied.
                Host.PinMode(pin, SketchPinMode.Output);
                Host.AnalogWrite(pin, duty);
                Spend(OpSeconds);
                return Val.Zero;
            }
            case "analogReadResolution":
                // Clamping to 1..31 keeps the shifts and masks that use this width in range.
                _adcReadBits = (int)Math.Clamp(v[0].L, 1, 31);
                return Val.Zero;
            case "analogWriteResolution":
                // Clamped like the read width, so the full-scale value 2^bits - 1 stays within a
                // long.
                _pwmBits = (int)Math.Clamp(v[0].L, 1, 31);
                return Val.Zero;
            // Neither call changes pin or ADC state here; each only takes a Step at the calling
            // line.
            case "analogReference" or "yield":
                Step(line);
                return Val.Zero;
            case "tone":
            {
                int pin = Pin(v[0], line);
                // Negative frequencies are clamped to 0.
                Host.Tone(pin, Math.Max(0, v[1].D));
                // With a positive duration in milliseconds, silence is scheduled at Now plus
                // ms/1000, so 250 stops the tone 0.25 s later. Otherwise the tone lasts until
                // noTone.
                if (v.Length > 2 && v[2].L > 0) Schedule(Now + v[2].L / 1000.0, () => Host.Tone(pin, 0));
                Spend(OpSeconds);
                return Val.Zero;
            }
            case "noTone":
                // Frequency 0 is how this code silences a pin, the same as the scheduled stop in
                // tone.
                Host.Tone(Pin(v[0], line), 0);
                Spend(OpSeconds);
                return Val.Zero;
            case "delay":
                // Negative delays count as 0, and delay(1500) spends 1.5 s.
                Spend(Math.Max(0, v[0].D) / 1000.0);
                return Val.Zero;
            case "delayMicroseconds":
                // delayMicroseconds(250) spends 0.00025 s.
                Spend(Math.Max(0, v[0].D) / 1e6);
                return Val.Zero;
            case "millis":
                // Milliseconds since _start, typed as unsigned 32-bit. The 1e-9 nudge keeps a
                // floating result such as 1.9999999999 from flooring to 1.
                return Val.Typed((long)Math.Floor((Now - _start) * 1e3 + 1e-9), IntT.U32);
            case "micros":
                // Microseconds since _start, typed like millis as unsigned 32-bit, with a small
                // nudge against floating error.
                return Val.Typed((long)Math.Floor((Now - _start) * 1e6 + 1e-6), IntT.U32);
            case "pulseIn" or "pulseInLong":
                // The optional timeout is given in microseconds and converted to seconds; without
                // it the timeout is 1 s.
                return Val.Typed(PulseIn(Pin(v[0], line), v[1].Truthy, v.Length > 2 ? v[2].D / 1e6 : 1.0), IntT.U32);
            case "shiftOut":
            {
                // Bit order 0 (LSBFIRST) sends bit 0 first; any other value sends bit 7 first.
                int data = Pin(v[0], line), clock = Pin(v[1], line);
                for (int i = 0; i < 8; i++)
                {
                    // Picks the bit index for this step: i for LSB-first, 7 - i for MSB-first.
                    int bit = v[2].L == 0 ? i : 7 - i;
                    // Sets data, then pulses the clock high and low, each step costing OpSeconds,
                    // so a byte costs 24 operations.
                    Host.DigitalWrite(data, (v[3].L >> bit & 1) != 0);
                    Spend(OpSeconds);
                    Host.DigitalWrite(clock, true);
                    Spend(OpSeconds);
                    Host.DigitalWrite(clock, false);
                    Spend(OpSeconds);
                }

                return Val.Zero;
            }
            case "shiftIn":
            {
                int data = Pin(v[0], line), clock = Pin(v[1], line);
                long value = 0;
                for (int i = 0; i < 8; i++)
                {
                    // Data is sampled after the clock rises, and the bit lands in the position
                    // chosen by the order.
                    Host.DigitalWrite(clock, true);
                    Spend(OpSeconds);
                    if (Host.DigitalRead(data)) value |= 1L << (v[2].L == 0 ? i : 7 - i);
                    Host.DigitalWrite(clock, false);
                    Spend(OpSeconds);
                }

                // Eight sampled bits form a byte, typed unsigned 8-bit.
                return Val.Typed(value, IntT.U8);
            }
            case "attachInterrupt":
            {
                // The second argument must evaluate to a sketch function object.
                var fn = v[1].O as SketchFunction ?? throw new SketchException(line, "attachInterrupt() needs a function");
                // The interrupt number maps to a pin through the AVR table, and Pin then checks
                // that the pin exists.
                int pin = Pin(Val.Int(InterruptPin(v[0].L, line)), line);
                // The starting level is read now, so the first poll compares against the
                // attach-time state instead of reporting a spurious edge.
                _isrs[v[0].L] = new Isr(fn, pin, v[2].L, Host.DigitalRead(pin));
                return Val.Zero;
            }
            case "detachInterrupt":
                // Detaching a number that was never attached changes nothing.
                _isrs.Remove(v[0].L);
                return Val.Zero;
            case "digitalPinToInterrupt":
                // Inverse of the interrupt table: on atmega328p pin 3 gives 1, and a pin not in
                // the table gives -1, the value of NOT_AN_INTERRUPT. Elsewhere the pin number is
                // returned unchanged.
                return Val.Typed(Profile.AvrSoc is { } soc && InterruptPins.TryGetValue(soc, out var ip) ? Array.IndexOf(ip, (int)v[0].L) : v[0].L, intT);
            case "interrupts" or "sei":
                // Only PollInterrupts reads this flag.
                _interruptsOn = true;
                return Val.Zero;
            case "noInterrupts" or "cli":
                // While off, PollInterrupts returns before dispatching any handler.
                _interruptsOn = false;
                return Val.Zero;
            case "map":
            {
                // long arithmetic, as Arduino's map() does it: integer division truncates.
                long span = IntT.Wrap(v[2].L - v[1].L, IntT.I32);
                // Equal input bounds stop the sketch instead of dividing by zero.
                if (span == 0) throw new SketchException(line, "map() with in_min equal to in_max divides by zero");
                // map(512, 0, 1023, 0, 255): span 1023, scaled 512 * 255 = 130560, and 130560 /
                // 1023 truncates to 127, plus 0 gives 127.
                long scaled = IntT.Wrap(IntT.Wrap(v[0].L - v[1].L, IntT.I32) * IntT.Wrap(v[4].L - v[3].L, IntT.I32), IntT.I32);
                return Val.Typed(scaled / span + v[3].L, IntT.I32);
            }
            case "constrain":
                // Uses the sketch's own comparisons so promotions match. The low bound is tested
                // first, so with low > high a value below low returns low.
                return BinaryOp("<", v[0], v[1], line).Truthy ? v[1] : BinaryOp(">", v[0], v[2], line).Truthy ? v[2] : v[0];
            case "min" or "max":
            {
                // On a tie the comparison is false, so both min and max return the second
                // argument.
                bool first = BinaryOp(name == "min" ? "<" : ">", v[0], v[1], line).Truthy;
                var r = first ? v[0] : v[1];
                // If either side is floating, the result is floating at the wider width, with an
                // integer side counted as 32 bits.
                return v[0].Kind == ValKind.Float || v[1].Kind == ValKind.Float ? Val.Float(r.D, (byte)Math.Max(v[0].Kind == ValKind.Float ? v[0].T : 32, v[1].Kind == ValKind.Float ? v[1].T : 32)) : r;
            }
            case "abs":
                // Negates through the sketch's unary minus so its typing rules apply to the
                // result.
                return BinaryOp("<", v[0], Val.Typed(0, intT), line).Truthy ? UnaryOp("-", v[0], line) : v[0];
            case "sq":
                // Multiplies through the sketch's own multiplication, so sq follows the same
                // promotion rules as x * x.
                return BinaryOp("*", v[0], v[0], line);
            case "round":
                // Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3. Boards with
                // 16-bit int get a 32-bit integer, others get a double.
                return Profile.IntBits <= 16
                    ? Val.Typed((long)Math.Round(v[0].D, MidpointRounding.AwayFromZero), IntT.I32)
                    : Val.Float(Math.Round(v[0].D, MidpointRounding.AwayFromZero), DoubleBits);
            case "isnan":
                // Tests the argument as a double and returns the sketch's boolean value.
                return Bool(double.IsNaN(v[0].D));
            case "isinf":
                return Bool(double.IsInfinity(v[0].D));
            case "random":
            {
                long lo = v.Length > 1 ? v[0].L : 0, hi = v.Length > 1 ? v[1].L : v[0].L;
                // random(max) draws from [0, max), and random(min, max) from [min, max). An empty
                // or inverted range returns lo, so random(5, 5) gives 5.
                return Val.Typed(hi <= lo ? lo : lo + _random.NextInt64(hi - lo), IntT.I32);
            }
            case "randomSeed":
                // The seed is truncated to int, so seeds differing only above 32 bits give the
                // same sequence.
                _random = new Random((int)v[0].L);
                return Val.Zero;
            case "bit":
                // The bit number is masked to 0..63 and the mask typed as unsigned 32-bit.
                return Val.Typed(1L << (int)(v[0].L & 63), IntT.U32);
            case "bitRead":
                // Reads one bit, masked like bit(), and returns 0 or 1 in the board's int type.
                return Val.Typed(v[0].I >> (int)(v[1].L & 63) & 1, intT);
            case "lowByte":
                return Val.Typed(v[0].L & 0xFF, IntT.U8);
            case "highByte":
                // highByte(0x1234) gives 0x12, and lowByte gives 0x34.
                return Val.Typed(v[0].L >> 8 & 0xFF, IntT.U8);
            case "word":
                // word(0x12, 0x34) gives 0x1234; with one argument the value itself is typed
                // unsigned 16-bit.
                return Val.Typed(v.Length > 1 ? (v[0].L & 0xFF) << 8 | (v[1].L & 0xFF) : v[0].L, IntT.U16);
            case "F" or "PSTR":
                // F() and PSTR() return their argument unchanged.
                return v[0];
            case "String":
                return BuiltinString(v);
        }

        // Every MathFunction result is a floating value at the board's double width.
        if (MathFunction(name, v) is { } m) return Val.Float(m, DoubleBits);
        // Names not handled so far go to CLibrary, which throws for unknown names.
        return CLibrary(name, v, line);
    }

    /// <summary>
    /// Returns null for names that are not math functions. fmod uses C#'s %, whose result takes the
    /// sign of the dividend.
    /// </summary>
    private static double? MathFunction(string name, Val[] v) => name switch
    {
        "sqrt" => Math.Sqrt(v[0].D),
        "pow" => Math.Pow(v[0].D, v[1].D),
        "sin" => Math.Sin(v[0].D),
        "cos" => Math.Cos(v[0].D),
        "tan" => Math.Tan(v[0].D),
        "asin" => Math.Asin(v[0].D),
        "acos" => Math.Acos(v[0].D),
        "atan" => Math.Atan(v[0].D),
        "atan2" => Math.Atan2(v[0].D, v[1].D),
        "exp" => Math.Exp(v[0].D),
        "log" => Math.Log(v[0].D),
        "log10" => Math.Log10(v[0].D),
        "floor" => Math.Floor(v[0].D),
        "ceil" => Math.Ceiling(v[0].D),
        "fabs" => Math.Abs(v[0].D),
        "fmod" => v[0].D % v[1].D,
        "radians" => v[0].D * Math.PI / 180,
        "degrees" => v[0].D * 180 / Math.PI,
        _ => null,
    };

    /// <summary>Microseconds of the next pulse at the given level, or 0 when it does not come within the timeout.</summary>
    private long PulseIn(int pin, bool level, double timeout)
    {
        // The polling step is at least 1 µs, and a single deadline covers all three waits below.
        double deadline = Now + timeout, step = Math.Max(OpSeconds, 1e-6);
        // Spins until the pin reads the wanted level, spending one step per check; it gives false
        // once the deadline passes.
        bool Wait(bool until)
        {
            while (Host.DigitalRead(pin) != until)
            {
                if (Now >= deadline) return false;
                Spend(step);
            }

            return true;
        }

        // Waits for the pin to leave the level, so a pulse already in progress is skipped, then
        // for the pulse to start. If pulseIn(pin, HIGH) is called mid-high, it waits for low, then
        // high, then low.
        if (!Wait(!level) || !Wait(level)) return 0;
        double start = Now;
        // Measures until the level ends, rounded to whole microseconds, with accuracy limited by
        // the step.
        return Wait(!level) ? (long)Math.Round((Now - start) * 1e6) : 0;
    }

    /// <summary>String(value[, base or decimals]). Unlike Print, String spells hex digits in lower case.</summary>
    private Val BuiltinString(Val[] v)
    {
        // String() with no arguments is the empty string.
        if (v.Length == 0) return Val.String("");
        var x = v[0];
        // Non-numeric values, and any single argument, format through TextOf.
        if (v.Length == 1 || x.Kind is not (ValKind.Int or ValKind.Float)) return Val.String(TextOf(x));
        // For a floating value the second argument is the number of decimals, clamped to 0..20.
        if (x.Kind == ValKind.Float) return Val.String(FormatFloat(x.F, (int)Math.Clamp(v[1].L, 0, 20)));
        long radix = v[1].L;
        // Base 10 and 64-bit values keep their signedness. Clearing CharFlag makes char values
        // format as numbers.
        if (radix == 10 || IntT.Bits(x.T) >= 64) return Val.String(FormatForPrint(Val.Typed(x.I, (byte)(x.T & ~IntT.CharFlag)), radix).ToLowerInvariant());
        // Other bases read the value as unsigned of the same width, so String(-1, HEX) with a
        // 16-bit int gives "ffff".
        return Val.String(FormatForPrint(Val.Typed(x.I, (byte)(x.T & ~IntT.CharFlag | IntT.Unsigned)), radix).ToLowerInvariant());
    }

    /// <summary>
    /// Returns the text of any string-like value; any other value stops the sketch.
    /// </summary>
    private static string Text(Val v, int line) =>
        v.IsString ? v.S : throw new SketchException(line, "expected a string or char array");

    /// <summary>Writes text and its NUL into a char array; running past the array stops the sketch instead of corrupting memory.</summary>
    private static Val WriteText(Val dst, string s, int line)
    {
        // dst is a pointer into a Val array, and dst.I is the offset the text starts at.
        var buf = dst.O as Val[] ?? throw new SketchException(line, "expected a char array to write into");
        // Needs s.Length + 1 cells from the offset, so an 8-cell array at offset 0 holds at most 7
        // characters.
        if (dst.I + s.Length + 1 > buf.Length) throw new SketchException(line, $"{s.Length + 1} bytes written into an array of {buf.Length - dst.I}: buffer overflow");
        // Each character is stored as its low byte, typed as char.
        for (int i = 0; i < s.Length; i++) buf[dst.I + i] = Val.Typed((byte)s[i], IntT.Char);
        buf[dst.I + s.Length] = Val.Typed(0, IntT.Char);
        return dst;
    }

    private Val CLibrary(string name, Val[] v, int line)
    {
        // size_t is 16 bits on boards with 16-bit int, 32 bits otherwise.
        byte sizeT = Profile.IntBits <= 16 ? IntT.U16 : IntT.U32;
        switch (name)
        {
            case "strlen" or "strlen_P":
                // Length of the text as strlen reports it, typed as size_t.
                return Val.Typed(Text(v[0], line).Length, sizeT);
            case "strcpy" or "strcpy_P":
                return WriteText(v[0], Text(v[1], line), line);
            case "strncpy":
            {
                var s = Text(v[1], line);
                // Copies at most n - 1 characters, and WriteText adds the NUL: "hello" with n = 4
                // writes "hel".
                return WriteText(v[0], s[..(int)Math.Min(s.Length, Math.Max(0, v[2].L - 1))], line);
            }
            case "strcat":
                // Rebuilds the destination's text with the source appended and rewrites it from
                // the destination's offset.
                return WriteText(v[0], Text(v[0], line) + Text(v[1], line), line);
            case "strncat":
            {
                var s = Text(v[1], line);
                // Appends at most n characters of the source, with n clamped to 0..source length.
                return WriteText(v[0], Text(v[0], line) + s[..(int)Math.Clamp(v[2].L, 0, s.Length)], line);
            }
            case "strcmp" or "strcmp_P":
                // Ordinal comparison reduced to -1, 0 or 1.
                return Val.Typed(Math.Sign(string.CompareOrdinal(Text(v[0], line), Text(v[1], line))), IntCode);
            case "strcasecmp":
                // Same as strcmp but ignoring ASCII case, reduced to -1, 0 or 1.
                return Val.Typed(Math.Sign(string.Compare(Text(v[0], line), Text(v[1], line), StringComparison.OrdinalIgnoreCase)), IntCode);
            case "strncmp":
            {
                string a = Text(v[0], line), b = Text(v[1], line);
                int n = (int)Math.Max(0, v[2].L);
                // Compares only the first n characters of each side, or the whole string when it
                // is shorter.
                return Val.Typed(Math.Sign(string.CompareOrdinal(a[..Math.Min(n, a.Length)], b[..Math.Min(n, b.Length)])), IntCode);
            }
            case "strchr" or "strstr":
            {
                var s = Text(v[0], line);
                // strchr searches for the low byte of its argument; strstr searches ordinally for
                // a substring.
                int at = name == "strchr" ? s.IndexOf((char)(byte)v[1].L) : s.IndexOf(Text(v[1], line), StringComparison.Ordinal);
                // Not found gives a null char pointer.
                if (at < 0) return Val.Ptr(null, 0, IntT.Char);
                // A string literal gives the remaining substring; a char array gives a pointer
                // into the same array at the match.
                return v[0].Kind == ValKind.Str ? Val.Str(s[at..]) : Val.Ptr(v[0].O as Val[], v[0].I + at, IntT.Char);
            }
            case "sprintf":
            {
                // Formats from the third argument on; the return value is the character count,
                // excluding the NUL.
                var s = Printf(Text(v[1], line), v, 2, line);
                WriteText(v[0], s, line);
                return Val.Typed(s.Length, IntCode);
            }
            case "snprintf":
            {
                var s = Printf(Text(v[2], line), v, 3, line);
                // With size n, at most n - 1 characters are written, and n <= 0 writes nothing.
                // snprintf(buf, 4, "%d", 12345) writes "123" and returns 5.
                long room = Math.Max(0, v[1].L - 1);
                if (v[1].L > 0) WriteText(v[0], s.Length > room ? s[..(int)room] : s, line);
                return Val.Typed(s.Length, IntCode);
            }
            case "dtostrf":
            {
                // A positive width right-justifies and a negative width left-justifies, so
                // dtostrf(3.14159, 6, 2, buf) writes "  3.14".
                var s = FormatFloat(v[0].D, (int)Math.Clamp(v[2].L, 0, 20));
                int width = (int)v[1].L;
                s = width >= 0 ? s.PadLeft(width) : s.PadRight(-width);
                return WriteText(v[3], s, line);
            }
            case "itoa" or "ltoa" or "utoa" or "ultoa":
            {
                long radix = v[2].L;
                // itoa uses the board int, ltoa signed 32-bit, utoa the board's unsigned int and
                // ultoa unsigned 32-bit.
                byte t = name[0] == 'u' ? (name == "utoa" ? (byte)(IntCode | IntT.Unsigned) : IntT.U32) : name == "itoa" ? IntCode : IntT.I32;
                var x = Val.Typed(v[0].L, t);
                // Non-decimal bases print the value as unsigned, so itoa(-1, buf, 16) with a
                // 16-bit int gives "ffff".
                if (radix != 10) x = Val.Typed(x.I, (byte)(t | IntT.Unsigned));
                return WriteText(v[1], FormatForPrint(x, radix).ToLowerInvariant(), line);
            }
            case "atoi":
                // The parsed value is typed as the board's int.
                return Val.Typed(ParseLong(Text(v[0], line), 10, out _), IntCode);
            case "atol":
                return Val.Typed(ParseLong(Text(v[0], line), 10, out _), IntT.I32);
            case "strtol":
                // Bases outside 2..36 fall back to 10, and the end pointer argument is not
                // written.
                return Val.Typed(ParseLong(Text(v[0], line), v[2].L is >= 2 and <= 36 ? (int)v[2].L : 10, out _), IntT.I32);
            case "atof":
                // The parsed number is typed at the board's double width.
                return Val.Float(ParseDouble(Text(v[0], line)), DoubleBits);
            case "memset":
            {
                var buf = v[0].O as Val[] ?? throw new SketchException(line, "memset() needs an array");
                // Each cell takes the value typed as the cell's existing integer type, or unsigned
                // 8-bit when the cell is not an integer.
                for (long i = 0; i < v[2].L; i++) Element(v[0], i, line).A[v[0].I + i] = Val.Typed(v[1].L, buf[v[0].I + i].Kind == ValKind.Int ? buf[v[0].I + i].T : IntT.U8);
                return v[0];
            }
            case "memcpy" or "memcpy_P":
            {
                // One element per byte: copies between arrays of the same element type, as sketches use it.
                for (long i = 0; i < v[2].L; i++)
                {
                    // Element resolves the i-th cell of each operand, giving an array and an
                    // index.
                    var from = Element(v[1], i, line);
                    var to = Element(v[0], i, line);
                    // Whole cells are copied, so a non-integer value such as a pointer copies
                    // as-is.
                    to.A[to.I] = from.A[from.I];
                }

                return v[0];
            }
            case "memcmp":
            {
                for (long i = 0; i < v[2].L; i++)
                {
                    var a = Element(v[0], i, line);
                    var b = Element(v[1], i, line);
                    // Compares cell values as longs and returns the sign of the first difference.
                    int c = a.A[a.I].L.CompareTo(b.A[b.I].L);
                    if (c != 0) return Val.Typed(c, IntCode);
                }

                return Val.Typed(0, IntCode);
            }
            case "pgm_read_byte" or "pgm_read_word" or "pgm_read_dword" or "pgm_read_float" or "pgm_read_ptr":
            {
                // A string reads its first character, or 0 when empty; an array reads its first
                // cell.
                var cell = v[0].Kind == ValKind.Str ? Val.Typed(v[0].S.Length > 0 ? v[0].S[0] : 0, IntT.Char) : Element(v[0], 0, line) is var r ? r.A[r.I] : default;
                // A table of string pointers reads back the pointers themselves (pgm_read_word on AVR, pgm_read_ptr elsewhere).
                if (cell.Kind != ValKind.Int) return cell;
                // Integer cells narrow to the width the name implies; pgm_read_float and
                // pgm_read_ptr return the cell unchanged.
                return name switch
                {
                    "pgm_read_byte" => Val.Typed(cell.L, IntT.U8),
                    "pgm_read_word" => Val.Typed(cell.L, IntT.U16),
                    "pgm_read_dword" => Val.Typed(cell.L, IntT.U32),
                    _ => cell,
                };
            }
            case "toupper" or "toUpperCase":
                // Case mapping uses the low byte of the argument and returns the board's int type.
                return Val.Typed(char.ToUpperInvariant((char)(byte)v[0].L), IntCode);
            case "tolower" or "toLowerCase":
                // Maps the low byte to lower case with the invariant culture and returns it in the
                // board's int type.
                return Val.Typed(char.ToLowerInvariant((char)(byte)v[0].L), IntCode);
        }

        // The character tests use only the low byte of the value.
        char ch = (char)(v[0].L & 0xFF);
        // Only ASCII ranges count here, so bytes above 127 fail every test except the check on
        // isAscii's full value.
        bool? test = name switch
        {
            "isDigit" or "isdigit" => ch is >= '0' and <= '9',
            "isAlpha" or "isalpha" => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z',
            "isAlphaNumeric" or "isalnum" => ch is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z',
            "isSpace" or "isspace" => ch is ' ' or '\t' or '\n' or '\r' or '\f' or '\v',
            "isWhitespace" => ch is ' ' or '\t',
            "isUpperCase" or "isupper" => ch is >= 'A' and <= 'Z',
            "isLowerCase" or "islower" => ch is >= 'a' and <= 'z',
            "isPunct" or "ispunct" => ch is > ' ' and < (char)127 && !char.IsLetterOrDigit(ch),
            "isHexadecimalDigit" or "isxdigit" => Uri.IsHexDigit(ch),
            "isPrintable" or "isprint" => ch is >= ' ' and < (char)127,
            "isControl" => ch < ' ' || ch == (char)127,
            "isAscii" => v[0].L is >= 0 and < 128,
            _ => null,
        };
        // A name that matches no character test is reported as undeclared.
        return test is { } b2 ? Bool(b2) : throw new SketchException(line, $"'{name}' was not declared in this scope");
    }

    /// <summary>
    /// printf formatting as avr-libc or newlib does it. On AVR the default libc has no floating-point
    /// printf, so %f prints "?" there, the surprise a real Uno gives too.
    /// </summary>
    internal string Printf(string fmt, Val[] v, int first, int line)
    {
        // Arguments are consumed in order from index first.
        var sb = new StringBuilder();
        int next = first;
        // Each call to Arg takes the next argument and stops the sketch when none remain.
        Val Arg() => next < v.Length ? v[next++] : throw new SketchException(line, "too few arguments for the format string");
        for (int i = 0; i < fmt.Length; i++)
        {
            // A lone % at the end of the format is copied literally.
            if (fmt[i] != '%' || i + 1 >= fmt.Length)
            {
                sb.Append(fmt[i]);
                continue;
            }

            // Steps past the %, so that i points at the first flag or field.
            i++;
            bool left = false, plus = false, space = false, zero = false, alt = false;
            // Flags may appear in any order and combination.
            for (; i < fmt.Length && "-+ 0#".Contains(fmt[i]); i++)
            {
                left |= fmt[i] == '-';
                plus |= fmt[i] == '+';
                space |= fmt[i] == ' ';
                zero |= fmt[i] == '0';
                alt |= fmt[i] == '#';
            }

            int width = 0, precision = -1;
            // A '*' width takes its value from the next argument.
            if (i < fmt.Length && fmt[i] == '*')
            {
                width = (int)Arg().L;
                i++;
            }

            for (; i < fmt.Length && char.IsDigit(fmt[i]); i++) width = width * 10 + fmt[i] - '0';
            // A '.' with no digits sets the precision to 0.
            if (i < fmt.Length && fmt[i] == '.')
            {
                precision = 0;
                i++;
                if (i < fmt.Length && fmt[i] == '*')
                {
                    precision = (int)Arg().L;
                    i++;
                }

                for (; i < fmt.Length && char.IsDigit(fmt[i]); i++) precision = precision * 10 + fmt[i] - '0';
            }

            int longs = 0;
            // Only 'l' is counted, so %lu counts 1 and %llu counts 2; h, L, z, j and t are
            // skipped.
            for (; i < fmt.Length && "hlLzjt".Contains(fmt[i]); i++) longs += fmt[i] == 'l' ? 1 : 0;
            // A format ending in the middle of a specification drops that specification.
            if (i >= fmt.Length) break;
            char conv = fmt[i];
            string body;
            string sign = "";
            switch (conv)
            {
                case '%':
                    // %% prints one percent sign and consumes no argument.
                    sb.Append('%');
                    continue;
                case 'd' or 'i':
                {
                    long n = Arg().L;
                    // Without l the value wraps to the board's int, so 40000 prints as -25536 on
                    // 16-bit boards.
                    if (longs == 0) n = IntT.Wrap(n, IntCode);
                    // Taking the absolute value as decimal also handles long.MinValue.
                    body = Math.Abs((decimal)n).ToString(CultureInfo.InvariantCulture);
                    sign = n < 0 ? "-" : plus ? "+" : space ? " " : "";
                    break;
                }
                case 'u' or 'x' or 'X' or 'o':
                {
                    long n = Arg().L;
                    // With ll the raw 64 bits print, with l the value wraps to 32-bit unsigned,
                    // and with neither it wraps to the board's unsigned int, so %x of -1 gives
                    // "ffff" on 16-bit boards.
                    ulong u = longs >= 2 ? (ulong)n : (ulong)IntT.Wrap(n, longs == 1 ? IntT.U32 : (byte)(IntCode | IntT.Unsigned));
                    body = conv switch
                    {
                        'u' => u.ToString(CultureInfo.InvariantCulture),
                        'o' => System.Convert.ToString((long)u, 8),
                        'x' => u.ToString("x", CultureInfo.InvariantCulture),
                        _ => u.ToString("X", CultureInfo.InvariantCulture),
                    };
                    // The # prefix is added only for nonzero values.
                    if (alt && u != 0) sign = conv == 'o' ? "0" : conv == 'x' ? "0x" : conv == 'X' ? "0X" : "";
                    break;
                }
                case 'c':
                    // Prints the low byte of the argument as one character.
                    body = ((char)(byte)Arg().L).ToString();
                    // The 0 flag is ignored for %c and %s, which pad with spaces.
                    zero = false;
                    break;
                case 's':
                {
                    body = TextOf(Arg());
                    // A precision on %s limits how many characters print.
                    if (precision >= 0 && body.Length > precision) body = body[..precision];
                    zero = false;
                    break;
                }
                case 'p':
                    // %p prints the argument's integer field in hex with a "0x" prefix.
                    body = "0x" + Arg().I.ToString("x", CultureInfo.InvariantCulture);
                    break;
                case 'f' or 'F' or 'e' or 'E' or 'g' or 'G':
                {
                    var d = Arg().D;
                    // Boards with 16-bit int print "?" for every floating conversion, with no zero
                    // padding.
                    if (Profile.IntBits <= 16)
                    {
                        body = "?";
                        zero = false;
                        break;
                    }

                    // The default precision is 6, so %f of 1.5 gives "1.500000".
                    int p = precision < 0 ? 6 : precision;
                    body = char.ToLowerInvariant(conv) switch
                    {
                        'f' => Math.Abs(d).ToString("F" + p, CultureInfo.InvariantCulture),
                        'e' => Math.Abs(d).ToString((conv == 'e' ? "0." + new string('0', p) + "e+00" : "0." + new string('0', p) + "E+00"), CultureInfo.InvariantCulture),
                        _ => Math.Abs(d).ToString("G" + Math.Max(1, p), CultureInfo.InvariantCulture),
                    };
                    // Negative values get "-", while -0.0 gets no sign.
                    sign = d < 0 || double.IsNegative(d) && d != 0 ? "-" : plus ? "+" : space ? " " : "";
                    break;
                }
                default:
                    // An unknown conversion prints back as written, so %q gives "%q".
                    body = "%" + conv;
                    break;
            }

            // For integers, precision is a minimum digit count, so %.3d of 7 gives "007".
            if (precision >= 0 && conv is 'd' or 'i' or 'u' or 'x' or 'X' or 'o') body = body.PadLeft(precision, '0');
            // Width includes the sign or prefix. Zero padding goes after the sign and only applies
            // without a precision, so %05d of -42 gives "-0042" and %-5d gives "-42  ".
            int pad = width - sign.Length - body.Length;
            if (pad <= 0) sb.Append(sign).Append(body);
            else if (left) sb.Append(sign).Append(body).Append(' ', pad);
            else if (zero && precision < 0) sb.Append(sign).Append('0', pad).Append(body);
            else sb.Append(' ', pad).Append(sign).Append(body);
        }

        // Text outside format specifications is copied through unchanged, so the result is the
        // fully expanded string.
        return sb.ToString();
    }
}
