/*
 * Implements the Serial, Wire, SPI and Servo objects that a sketch's method calls reach by name
 * through Call, which either returns a Val or throws a SketchException for an unknown method. Each
 * object keeps its own settings, such as baud rate, bus clock, bit order or pulse range, and
 * forwards bytes, frames and pulses to the host. Device time is advanced with It.WaitUntil so that
 * a sketch is held for as long as the real transfer would take. Serial and Wire derive from
 * LibraryObject, so the print family goes through TryPrint and comes back into their PrintBytes.
 * SPI and Servo implement ISketchObject directly.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bastion.Simulation.Mcu.Sketch;

/// <summary>
/// Serial, Serial1..Serial3. Output leaves through the host as it is printed, paced by the baud
/// rate behind the core's 64-byte transmit buffer, so a loop that prints without pause is held
/// the way a real board holds it. Serial is the host's serial monitor (and UART0 where the board's
/// Serial is UART0); Serial1..3 are UARTs 1..3.
/// </summary>
internal sealed class SerialObject(SketchProgram it, int index) : LibraryObject(it)
{
    /// <summary>
    /// Bytes the core can queue before a print blocks; also the base of availableForWrite.
    /// </summary>
    private const int TxBuffer = 64;

    private double _baud = 115200;
    /// <summary>
    /// Device time at which the last queued byte has fully left; it is never moved back, only
    /// extended by prints.
    /// </summary>
    private double _busyUntil;
    /// <summary>
    /// Read timeout in seconds; setTimeout takes milliseconds and divides by 1000.
    /// </summary>
    private double _timeout = 1.0;

    /// <summary>
    /// Serial (index 0) reaches the UART only when the board profile says Serial is UART0;
    /// Serial1..3 always do.
    /// </summary>
    private bool OnUart => index > 0 || It.Profile.SerialIsUart0;

    private string Name => index == 0 ? "Serial" : "Serial" + index;

    protected override void PrintBytes(List<byte> bytes)
    {
        if (bytes.Count == 0) return;
        // Only Serial echoes to the host's monitor, decoding each byte as one Latin-1 character so
        // byte values pass through unchanged.
        if (index == 0) Host.SerialPrint(Encoding.Latin1.GetString(bytes.ToArray()));
        if (OnUart)
        {
            foreach (byte b in bytes) Host.UartWrite(index, b);
        }

        // Ten bit times per byte (start, eight data, stop). At 115200 baud a byte takes about 86.8
        // µs.
        double byteTime = 10.0 / _baud;
        // New bytes queue behind whatever is still sending; if the line went idle earlier, the
        // queue starts from now.
        _busyUntil = Math.Max(_busyUntil, It.Now) + bytes.Count * byteTime;
        // The sketch waits only for what does not fit in the 64-byte buffer. At 9600 baud (about
        // 1.04 ms a byte), 100 bytes printed on an idle line give busyUntil = now + 104.2 ms and
        // free = now + 37.5 ms, so the print returns 37.5 ms later.
        double free = _busyUntil - TxBuffer * byteTime;
        if (free > It.Now) It.WaitUntil(free);
    }

    public override Val Call(string method, SketchCall c)
    {
        if (TryPrint(method, c, out var printed)) return printed;
        switch (method)
        {
            case "begin":
                // With no argument the rate is 9600, and any rate is raised to at least 300 so
                // that byteTime stays finite.
                _baud = Math.Max(300, c.L(0, 9600));
                // The third and fourth arguments go to the host as they are, or -1 when absent.
                if (OnUart) Host.UartBegin(index, (long)_baud, c.L(2, -1), c.L(3, -1));
                return Val.Zero;
            case "end" or "setRxBufferSize" or "setDebugOutput":
                return Val.Zero;
            case "available":
                return Val.Int(Host.UartAvailable(index));
            case "availableForWrite":
                // Bytes still queued are ceil((busyUntil − now) · baud / 10); the free count is 63
                // minus that, floored at 0. An idle port reports 63.
                return Val.Int(Math.Max(0, TxBuffer - 1 - (int)Math.Ceiling((_busyUntil - It.Now) * _baud / 10.0)));
            case "read":
                // Plain read and peek do not wait: they return -1 at once when nothing is
                // buffered.
                return Val.Int(Host.UartAvailable(index) > 0 ? Host.UartRead(index) : -1);
            case "peek":
                return Val.Int(Host.UartAvailable(index) > 0 ? Host.UartPeek(index) : -1);
            case "flush":
                // Blocks until every queued byte has gone out.
                if (_busyUntil > It.Now) It.WaitUntil(_busyUntil);
                return Val.Zero;
            case "setTimeout":
                // With no argument the timeout is reset to 1000 ms.
                _timeout = c.L(0, 1000) / 1000.0;
                return Val.Zero;
            case "readString" or "readStringUntil":
            {
                // For readString the stop value -1 never equals a byte, so only the timeout ends
                // the read. readStringUntil compares against the low 8 bits of its argument; the
                // terminator is consumed but not appended.
                int stop = method == "readString" ? -1 : (int)(c.L(0) & 0xFF);
                var sb = new StringBuilder();
                // Each byte gets a fresh timeout, so a slow but steady stream keeps the read
                // going.
                for (int b = TimedRead(); b >= 0 && b != stop; b = TimedRead()) sb.Append((char)b);
                return Val.String(sb.ToString());
            }
            case "readBytes" or "readBytesUntil":
            {
                // readBytes(buffer, length) takes the buffer first; readBytesUntil(terminator,
                // buffer, length) takes it second.
                int arg = method == "readBytes" ? 0 : 1;
                int stop = method == "readBytes" ? -1 : (int)(c.L(0) & 0xFF);
                var buf = c.Array(arg) ?? throw new SketchException(c.Line, $"{method}() needs a buffer");
                // The count is capped at the buffer's length, so nothing is written past it.
                int n = (int)Math.Min(c.L(arg + 1), buf.Length), count = 0;
                while (count < n)
                {
                    int b = TimedRead();
                    if (b < 0 || b == stop) break;
                    // Stored bytes take buf[0]'s integer type, or char when the buffer does not
                    // hold integers; buf[0] exists here because count < n ≤ buf.Length.
                    buf[count++] = Val.Typed(b, buf[0].Kind == ValKind.Int ? buf[0].T : IntT.Char);
                }

                return Val.Int(count);
            }
            case "parseInt" or "parseFloat":
                return Parse(method == "parseFloat");
            case "find":
            {
                // With no argument the target is empty, so the loop never runs and find returns 1
                // at once.
                var target = c.Has(0) ? c.Args[0].S : "";
                int matched = 0;
                while (matched < target.Length)
                {
                    int b = TimedRead();
                    if (b < 0) return Val.Int(0);
                    // On a mismatch the match restarts at 1 if the byte equals the target's first
                    // character, otherwise at 0; a timeout before the whole target matches returns
                    // 0.
                    matched = b == target[matched] ? matched + 1 : b == target[0] ? 1 : 0;
                }

                return Val.Int(1);
            }
            case "printf":
            {
                c.Need(method, 1);
                // Formats with the first argument as the format string and the rest, from index 1,
                // as values.
                var text = It.Printf(c.Args[0].S, c.Args, 1, c.Line);
                var bytes = new List<byte>(text.Length);
                // Each character is turned into one byte through ToByte, so the paced output path
                // is the same as for print.
                foreach (char ch in text) bytes.Add(ToByte(ch));
                PrintBytes(bytes);
                // Returns the number of formatted characters, which matches the byte count because
                // each character gives one byte.
                return Val.Int(text.Length);
            }
        }

        throw Unknown(Name, method, c);
    }

    /// <summary>Stream::timedRead: the next byte, waiting up to the timeout in device time; -1 when none comes.</summary>
    private int TimedRead()
    {
        // Polls in steps of at most 1 ms of device time, so other simulated activity can deliver
        // bytes during the wait.
        double deadline = It.Now + _timeout;
        while (Host.UartAvailable(index) <= 0)
        {
            if (It.Now >= deadline) return -1;
            It.WaitUntil(Math.Min(deadline, It.Now + 1e-3));
        }

        return Host.UartRead(index);
    }

    /// <summary>
    /// Waits like TimedRead but leaves the byte in the receive buffer.
    /// </summary>
    private int TimedPeek()
    {
        double deadline = It.Now + _timeout;
        while (Host.UartAvailable(index) <= 0)
        {
            if (It.Now >= deadline) return -1;
            It.WaitUntil(Math.Min(deadline, It.Now + 1e-3));
        }

        return Host.UartPeek(index);
    }

    /// <summary>Stream::parseInt / parseFloat: skips to the first digit or sign, then reads the number.</summary>
    private Val Parse(bool isFloat)
    {
        // Bytes before the number, including letters, spaces and a lone '+', are read and dropped;
        // a '.' also starts the number for parseFloat.
        int b;
        while ((b = TimedPeek()) >= 0 && !(char.IsDigit((char)b) || b == '-' || (isFloat && b == '.'))) Host.UartRead(index);
        // If the timeout expires before a number starts, the result is 0 (float or 32-bit int).
        if (b < 0) return isFloat ? Val.Float(0, 32) : Val.Typed(0, IntT.I32);
        var sb = new StringBuilder();
        // A '-' is taken only as the first character, and the character that ends the number is
        // peeked, not read, so it stays in the buffer for the next call.
        while ((b = TimedPeek()) >= 0 && (char.IsDigit((char)b) || (b == '-' && sb.Length == 0) || (isFloat && b == '.')))
        {
            sb.Append((char)Host.UartRead(index));
        }

        return isFloat
            ? Val.Float(SketchProgram.ParseDouble(sb.ToString()), 32)
            : Val.Typed(SketchProgram.ParseLong(sb.ToString(), 10, out _), IntT.I32);
    }
}

/// <summary>
/// Wire, the I2C master. Writes go straight to the host, which frames the transaction; the sketch
/// is held for the transaction's bus time (nine clocks a byte plus start and stop) at endTransmission
/// and requestFrom, as the blocking Arduino calls hold it.
/// </summary>
internal sealed class WireObject(SketchProgram it) : LibraryObject(it)
{
    /// <summary>
    /// Bus clock in Hz, 100 kHz by default; it is used only for the hold time.
    /// </summary>
    private double _clock = 100_000;
    /// <summary>
    /// Bytes written since the last beginTransmission, used to time endTransmission.
    /// </summary>
    private int _count;

    protected override void PrintBytes(List<byte> bytes)
    {
        foreach (byte b in bytes) Host.WireWrite(b);
        _count += bytes.Count;
    }

    /// <summary>
    /// Nine clocks for each data byte plus the address byte, plus 4 µs for start and stop. Two
    /// bytes at 100 kHz hold the sketch for 3 · 9 / 100000 s + 4 µs = 274 µs.
    /// </summary>
    private void Hold(long bytes) => It.WaitUntil(It.Now + (bytes + 1) * 9.0 / _clock + 4e-6);

    public override Val Call(string method, SketchCall c)
    {
        if (TryPrint(method, c, out var written)) return written;
        switch (method)
        {
            case "begin":
                // begin(sda, scl) picks the pins on boards that route I2C anywhere; begin(address) would be slave mode.
                Host.WireBegin(c.Args.Length >= 2 ? c.L(0) : -1, c.Args.Length >= 2 ? c.L(1) : -1);
                // Records on the program that Wire has been started.
                It.WireStarted = true;
                return Val.Zero;
            case "beginTransmission":
                c.Need(method, 1);
                Host.WireBeginTransmission((int)c.L(0));
                // Starts a new count for this transaction.
                _count = 0;
                return Val.Zero;
            case "endTransmission":
            {
                // With no argument a stop is sent; otherwise the argument's truth decides.
                int status = Host.WireEndTransmission(!c.Has(0) || c.Args[0].Truthy);
                Hold(_count);
                return Val.Int(status);
            }
            case "requestFrom":
            {
                c.Need(method, 2);
                int n = Host.WireRequestFrom((int)c.L(0), (int)c.L(1));
                // The hold is sized by the number of bytes requested, not by the number the host
                // returned.
                Hold(c.L(1));
                return Val.Int(n);
            }
            case "available":
                return Val.Int(Host.WireAvailable());
            case "read":
                return Val.Int(Host.WireAvailable() > 0 ? Host.WireRead() : -1);
            case "setClock":
                // With no argument the clock returns to 100 kHz; it is never set below 1 kHz.
                _clock = Math.Max(1000, c.D(0, 100_000));
                return Val.Zero;
            case "end" or "setWireTimeout" or "setTimeout":
                return Val.Zero;
            case "onReceive" or "onRequest":
                // Slave callbacks are rejected while the sketch runs, not when it is parsed.
                throw new SketchException(c.Line, "Wire slave mode (onReceive/onRequest) is not supported");
        }

        throw Unknown("Wire", method, c);
    }
}

/// <summary>SPISettings(clock, bitOrder, dataMode), handed to SPI.beginTransaction.</summary>
internal sealed class SpiSettingsObject(Val[] a) : ISketchObject
{
    /// <summary>
    /// Missing constructor arguments default to 4 MHz, MSB first (1) and mode 0.
    /// </summary>
    public long ClockHz { get; } = a.Length > 0 ? a[0].L : 4_000_000;

    public int MsbFirst { get; } = a.Length > 1 ? (int)a[1].L : 1;

    public int Mode { get; } = a.Length > 2 ? (int)a[2].L : 0;

    /// <summary>
    /// The settings object only carries values; any method called on it is an error.
    /// </summary>
    public Val Call(string method, SketchCall call) => throw new SketchException(call.Line, $"'SPISettings' has no member named '{method}'");
}

/// <summary>SPI, the hardware master: full-duplex frames through the host, each holding the sketch for its eight clocks.</summary>
internal sealed class SpiObject(SketchProgram it) : ISketchObject
{
    /// <summary>
    /// Clock, bit order and mode that Configure sends to the host; a SPISettings value replaces all
    /// three at once.
    /// </summary>
    private long _hz = 4_000_000;
    private int _msbFirst = 1;
    private int _mode;

    /// <summary>
    /// Every change to the settings is pushed to the host at once through this method.
    /// </summary>
    private void Configure() => it.Host.SpiConfigure(_hz, _msbFirst, _mode);

    private long Transfer(long b)
    {
        // Only the low 8 bits go out, and only the low 8 bits of the reply are kept.
        long r = it.Host.SpiTransfer((int)(b & 0xFF)) & 0xFF;
        // A clock reported by the host, when it is positive, takes precedence over the requested
        // one.
        long hz = it.Host.SpiClockHz > 0 ? it.Host.SpiClockHz : _hz;
        // Eight clock periods per byte: 2 µs at 4 MHz. The clock is treated as at least 1 Hz so
        // that the wait stays finite.
        it.WaitUntil(it.Now + 8.0 / Math.Max(1, hz));
        return r;
    }

    public Val Call(string method, SketchCall c)
    {
        switch (method)
        {
            case "begin":
                // Up to three pin arguments are passed on, each -1 when absent.
                it.Host.SpiBegin(c.L(0, -1), c.L(1, -1), c.L(2, -1));
                Configure();
                return Val.Zero;
            case "beginTransaction":
                // Without a SPISettings argument, the current settings are sent to the host again
                // unchanged.
                if (c.Has(0) && c.Args[0].AsObject is SpiSettingsObject s)
                {
                    (_hz, _msbFirst, _mode) = (s.ClockHz, s.MsbFirst, s.Mode);
                }

                Configure();
                return Val.Zero;
            case "endTransaction" or "end" or "usingInterrupt" or "notUsingInterrupt":
                return Val.Zero;
            case "transfer":
            {
                c.Need(method, 1);
                // Buffer form: at most count bytes are exchanged and never more than the buffer
                // holds; each element becomes a U8, and the call returns 0.
                if (c.Args.Length >= 2 && c.Array(0) is { } buf)
                {
                    // transfer(buffer, count) replaces each byte with the one shifted in.
                    for (int i = 0; i < c.L(1) && i < buf.Length; i++) buf[i] = Val.Typed(Transfer(buf[i].L), IntT.U8);
                    return Val.Zero;
                }

                return Val.Typed(Transfer(c.L(0)), IntT.U8);
            }
            case "transfer16":
            {
                // Sends the high byte first when MSB-first, otherwise the low byte first. With MSB
                // first, 0x1234 goes out as 0x12 then 0x34, and the replies are put back together
                // the same way.
                long w = c.L(0) & 0xFFFF;
                long hi, lo;
                if (_msbFirst != 0)
                {
                    hi = Transfer(w >> 8);
                    lo = Transfer(w);
                }
                else
                {
                    lo = Transfer(w);
                    hi = Transfer(w >> 8);
                }

                return Val.Typed(hi << 8 | lo, IntT.U16);
            }
            case "setBitOrder":
                // With no argument the order returns to MSB first.
                _msbFirst = (int)c.L(0, 1);
                Configure();
                return Val.Zero;
            case "setDataMode":
                // Only the low two bits are kept, so the mode is always 0 to 3.
                _mode = (int)c.L(0) & 3;
                Configure();
                return Val.Zero;
            case "setClockDivider":
            {
                // The AVR SPCR/SPSR encoding of SPI_CLOCK_DIVn.
                int[] divisors = [4, 16, 64, 128, 2, 8, 32, 64];
                // The low three bits of the argument index the table, and the profile's CPU clock
                // is divided by the entry. With a 16 MHz clock, code 0 gives 4 MHz.
                _hz = (long)(it.Profile.ClockHz / divisors[c.L(0) & 7]);
                Configure();
                return Val.Zero;
            }
        }

        throw new SketchException(c.Line, $"unknown function 'SPI.{method}'");
    }
}

/// <summary>
/// Servo: write() takes degrees (values under 544 count as degrees, as in the Arduino library) or
/// microseconds, and the host produces the pulse train.
/// </summary>
internal sealed class ServoObject(SketchProgram it) : ISketchObject
{
    /// <summary>
    /// The lowest default pulse width, and also the threshold below which write() reads its value
    /// as degrees.
    /// </summary>
    private const double MinPulse = 544;

    /// <summary>
    /// -1 while detached; pulses are then only remembered.
    /// </summary>
    private int _pin = -1;
    private double _min = MinPulse;
    private double _max = 2400;
    /// <summary>
    /// The last pulse width, already clamped; attach sends it, so a write before attach takes
    /// effect on attach.
    /// </summary>
    private double _us = 1500;

    private void Pulse(double us)
    {
        // Every pulse is clamped to the current min/max range before it is stored.
        _us = Math.Clamp(us, _min, _max);
        if (_pin >= 0) it.Host.ServoWrite(_pin, _us);
    }

    public Val Call(string method, SketchCall c)
    {
        switch (method)
        {
            case "attach":
            {
                c.Need(method, 1);
                // A negative result means the pin does not exist on the profile's board.
                int pin = it.Host.ResolvePin(c.L(0));
                if (pin < 0) throw new SketchException(c.Line, $"pin {c.L(0)} does not exist on this microcontroller");
                _pin = pin;
                if (c.Args.Length >= 3)
                {
                    _min = c.D(1);
                    // The maximum is kept at least 1 µs above the minimum, so the degree mapping
                    // in read never divides by zero.
                    _max = Math.Max(_min + 1, c.D(2));
                }

                // Sends the remembered position, 1500 µs unless something was written before.
                Pulse(_us);
                return Val.Int(0);
            }
            case "write":
            {
                c.Need(method, 1);
                double v = c.D(0);
                // Degrees are clamped to 0..180 and mapped linearly onto min..max. With 544..2400,
                // write(90) gives 544 + 90 · 1856 / 180 = 1472 µs.
                Pulse(v < MinPulse ? _min + Math.Clamp(v, 0, 180) * (_max - _min) / 180 : v);
                return Val.Zero;
            }
            case "writeMicroseconds":
                c.Need(method, 1);
                Pulse(c.D(0));
                return Val.Zero;
            case "read":
                // Inverts the write mapping and rounds: 1472 µs reads back as 90.
                return Val.Int((long)Math.Round((_us - _min) * 180 / (_max - _min)));
            case "readMicroseconds":
                return Val.Int((long)Math.Round(_us));
            case "attached":
                return Val.Int(_pin >= 0 ? 1 : 0);
            case "detach":
                // A pulse width of 0 is sent to the host on detach before the pin is released.
                if (_pin >= 0) it.Host.ServoWrite(_pin, 0);
                _pin = -1;
                return Val.Zero;
        }

        throw new SketchException(c.Line, $"unknown function 'Servo.{method}'");
    }
}
