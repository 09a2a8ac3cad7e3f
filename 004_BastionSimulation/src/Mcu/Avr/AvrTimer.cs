namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// An 8- or 16-bit timer/counter: the waveform modes of WGM (normal, CTC, fast PWM, phase-correct
/// PWM with a fixed TOP, OCRnA or ICRn), the prescaler on the core clock (Timer2's own table), the
/// overflow, compare and capture-at-TOP flags with their interrupts, 16-bit access through the TEMP
/// byte, and the compare outputs on their pins: PWM as a duty cycle, toggling as a tone, clear/set
/// as a level. The count is worked out from the cycles elapsed, so millis(), delay() and PWM cost
/// nothing while the code runs.
/// </summary>
internal class AvrTimer : AvrChip.Block
{
    protected enum Kind { Normal, Ctc, Fast, Phase }

    private static readonly int[] Prescales = [0, 1, 8, 64, 256, 1024, 0, 0];
    private static readonly int[] AsyncPrescales = [0, 1, 8, 32, 64, 128, 256, 1024];

    protected readonly int[] Ocr;
    protected readonly int Max;
    protected int Tcnt, Icr, TccrA, TccrB, TccrC, TccrD, Timsk, Tifr, Temp;
    /// <summary>TIFR bits: overflow, capture and each compare channel.</summary>
    protected int OverflowFlag = 0, CaptureFlag = 5;
    protected int[] ChannelFlags = [1, 2, 3];
    private readonly bool _asyncPrescaler;
    private readonly (char Port, int Bit)?[] _pins;
    private readonly double[] _driven;
    private bool _down;
    private ulong _tick;
    private int _prescale;

    protected AvrTimer(AvrChip soc, int bits, (char, int)?[] pins) : base(soc)
    {
        Max = (1 << bits) - 1;
        _pins = pins;
        Ocr = new int[pins.Length];
        _driven = new double[pins.Length];
    }

    /// <summary>
    /// Timer 0–5 laid out from its TCCRnA address; the vectors follow in the datasheet's order from
    /// the first (capture on a 16-bit timer, then one per compare channel, then overflow). The pins
    /// are the OCnA/B/C outputs.
    /// </summary>
    public AvrTimer(AvrChip soc, int baseAddress, int timsk, int tifr, int firstVector, bool wide, (char, int)?[] pins, bool asyncPrescaler = false)
        : this(soc, wide ? 16 : 8, pins)
    {
        _asyncPrescaler = asyncPrescaler;
        int channels = pins.Length, vector = firstVector;
        soc.Map(baseAddress, () => (byte)TccrA, v => Configure(() => TccrA = v));
        soc.Map(baseAddress + 1, () => (byte)TccrB, v => Configure(() => TccrB = v));
        if (wide)
        {
            soc.Map(baseAddress + 2, () => (byte)TccrC, v => TccrC = v);
            Map16(baseAddress + 4, baseAddress + 5, () => Count(), SetCount);
            Map16(baseAddress + 6, baseAddress + 7, () => Icr, v => Configure(() => Icr = v));
            for (int ch = 0; ch < channels; ch++)
            {
                int c = ch;
                Map16(baseAddress + 8 + 2 * ch, baseAddress + 9 + 2 * ch, () => Ocr[c], v => Configure(() => Ocr[c] = v));
            }
            Interrupt(vector++, CaptureFlag);
        }
        else
        {
            soc.Map(baseAddress + 2, () => (byte)Count(), v => SetCount(v));
            for (int ch = 0; ch < channels; ch++)
            {
                int c = ch;
                soc.Map(baseAddress + 3 + ch, () => (byte)Ocr[c], v => Configure(() => Ocr[c] = v));
            }
        }
        for (int ch = 0; ch < channels; ch++) Interrupt(vector++, ChannelFlags[ch]);
        Interrupt(vector, OverflowFlag);
        MapFlags(timsk, tifr);
    }

    protected void MapFlags(int timsk, int tifr)
    {
        Soc.Map(timsk, () => (byte)Timsk, v => { Sync(Cycles); Timsk = v; Soc.Changed(); });
        Soc.Map(tifr, () => { Sync(Cycles); return (byte)Tifr; }, v => { Sync(Cycles); Tifr &= ~v; Soc.Changed(); });
        Soc.OneBitWrites(tifr);
    }

    protected void Interrupt(int vector, int bit) =>
        Soc.Source(vector, () => ((Timsk & Tifr) >> bit & 1) != 0, () => Tifr &= ~(1 << bit));

    /// <summary>A 16-bit register: reading the low byte latches the high one into TEMP, writing the low byte writes both.</summary>
    protected void Map16(int low, int high, Func<int> get, Action<int> set)
    {
        Soc.Map(low, () => { int v = get(); Temp = v >> 8; return (byte)v; }, v => set(Temp << 8 | v));
        Soc.Map(high, () => (byte)Temp, v => Temp = v);
    }

    protected int Count()
    {
        Sync(Cycles);
        return Tcnt;
    }

    protected void SetCount(int v)
    {
        Sync(Cycles);
        Tcnt = v & Max;
        Soc.Changed();
    }

    /// <summary>A control or compare register changes: the count so far runs under the old settings.</summary>
    protected void Configure(Action change)
    {
        Sync(Cycles);
        change();
        int prescale = Prescale();
        if (prescale != _prescale)
        {
            _prescale = prescale;
            _tick = prescale == 0 ? 0 : Cycles / (ulong)prescale;
        }
        UpdateOutputs();
        Soc.Changed();
    }

    public override void Reset()
    {
        Tcnt = Icr = TccrA = TccrB = TccrC = TccrD = Timsk = Tifr = Temp = 0;
        Array.Clear(Ocr);
        Array.Fill(_driven, double.NaN);
        _down = false;
        _prescale = 0;
        _tick = 0;
    }

    protected virtual int Prescale() => (_asyncPrescaler ? AsyncPrescales : Prescales)[TccrB & 7];

    protected virtual int Com(int channel) => (TccrA >> (6 - 2 * channel)) & 3;

    /// <summary>The waveform mode, its TOP, and the flag (capture) raised at TOP when ICRn is TOP.</summary>
    protected virtual (Kind Kind, int Top, int TopFlag) Mode()
    {
        if (Max == 0xFF)
            return ((TccrA & 3) | ((TccrB >> 1) & 4)) switch
            {
                1 => (Kind.Phase, 0xFF, -1),
                2 => (Kind.Ctc, Ocr[0], -1),
                3 => (Kind.Fast, 0xFF, -1),
                5 => (Kind.Phase, Ocr[0], -1),
                7 => (Kind.Fast, Ocr[0], -1),
                _ => (Kind.Normal, 0xFF, -1),
            };
        return ((TccrA & 3) | ((TccrB >> 1) & 0x0C)) switch
        {
            1 => (Kind.Phase, 0xFF, -1),
            2 => (Kind.Phase, 0x1FF, -1),
            3 => (Kind.Phase, 0x3FF, -1),
            4 => (Kind.Ctc, Ocr[0], -1),
            5 => (Kind.Fast, 0xFF, -1),
            6 => (Kind.Fast, 0x1FF, -1),
            7 => (Kind.Fast, 0x3FF, -1),
            8 or 10 => (Kind.Phase, Icr, CaptureFlag),
            9 or 11 => (Kind.Phase, Ocr[0], -1),
            12 => (Kind.Ctc, Icr, CaptureFlag),
            14 => (Kind.Fast, Icr, CaptureFlag),
            15 => (Kind.Fast, Ocr[0], -1),
            _ => (Kind.Normal, 0xFFFF, -1),
        };
    }

    /// <summary>Ticks from position <paramref name="from"/> until <paramref name="target"/> comes round (1 to period).</summary>
    private static long Distance(long from, long target, long period)
    {
        long d = ((target - from) % period + period) % period;
        return d == 0 ? period : d;
    }

    public override void Sync(ulong now)
    {
        if (_prescale == 0) return;
        ulong tick = now / (ulong)_prescale;
        if (tick <= _tick) return;
        long n = (long)(tick - _tick);
        _tick = tick;
        Tifr |= Advance(n, out _);
    }

    /// <summary>
    /// Moves the count on by n ticks and returns the flags raised on the way; with n = long.MaxValue
    /// it moves nothing and gives instead, in <paramref name="firstTick"/>, the ticks until the first
    /// enabled flag that is not yet set.
    /// </summary>
    private int Advance(long n, out long firstTick)
    {
        var (kind, top, topFlag) = Mode();
        bool measure = n == long.MaxValue;
        int wanted = Timsk & ~Tifr;
        long first = long.MaxValue;
        int flags = 0;
        void Pass(int bit, long d)
        {
            if (measure) { if ((wanted >> bit & 1) != 0) first = Math.Min(first, d); }
            else if (d <= n) flags |= 1 << bit;
        }
        if (kind == Kind.Phase)
        {
            top = Math.Max(top, 1);
            long period = 2L * top;
            long p = _down ? period - Math.Min(Tcnt, top) : Math.Min(Tcnt, top);
            for (int ch = 0; ch < Ocr.Length; ch++)
                if (Ocr[ch] <= top) Pass(ChannelFlags[ch], Math.Min(Distance(p, Ocr[ch], period), Distance(p, period - Ocr[ch], period)));
            if (topFlag >= 0) Pass(topFlag, Distance(p, top, period));
            Pass(OverflowFlag, Distance(p, 0, period));
            firstTick = first;
            if (measure) return 0;
            p = (p + n) % period;
            _down = p > top;
            Tcnt = (int)(p <= top ? p : period - p);
            return flags;
        }
        if (Tcnt > top)
        {
            // Past TOP (lowered under the count): on to MAX, then round from BOTTOM.
            long toWrap = Max + 1L - Tcnt;
            if (measure) { firstTick = toWrap; return 0; }
            firstTick = long.MaxValue;
            if (n < toWrap) { Tcnt += (int)n; return 0; }
            n -= toWrap;
            Tcnt = 0;
            flags |= 1 << OverflowFlag;
        }
        // A compare flag rises on the tick after the match; the overflow (and, with ICRn as TOP, the
        // capture flag) as the count goes from TOP to BOTTOM, which in CTC happens only at MAX.
        long length = top + 1L;
        for (int ch = 0; ch < Ocr.Length; ch++)
            if (Ocr[ch] <= top) Pass(ChannelFlags[ch], Distance(Tcnt, (Ocr[ch] + 1) % length, length));
        if (topFlag >= 0) Pass(topFlag, Distance(Tcnt, 0, length));
        if (kind != Kind.Ctc || top == Max) Pass(OverflowFlag, Distance(Tcnt, 0, length));
        firstTick = first;
        if (measure) return 0;
        Tcnt = (int)((Tcnt + n) % length);
        return flags;
    }

    public override ulong NextEvent
    {
        get
        {
            if (_prescale == 0 || (Timsk & ~Tifr) == 0) return ulong.MaxValue;
            Advance(long.MaxValue, out long ticks);
            return ticks == long.MaxValue ? ulong.MaxValue : (_tick + (ulong)ticks) * (ulong)_prescale;
        }
    }

    public override void DirectionsChanged() => UpdateOutputs();

    /// <summary>
    /// Drives the compare outputs whose COM bits are set on output pins: PWM as its duty cycle,
    /// a toggle as a tone, clear/set as the level; with COM 0 (or an input pin) the port drives.
    /// </summary>
    protected void UpdateOutputs()
    {
        var (kind, top, _) = Mode();
        double tickHz = _prescale == 0 ? 0 : Soc.CoreHz / _prescale;
        for (int ch = 0; ch < _pins.Length; ch++)
        {
            if (_pins[ch] is not { } pin) continue;
            var port = Soc.Port(pin.Port);
            int com = Com(ch);
            double want = double.NaN;   // the port drives; ≥ 0 a duty cycle; < 0 a tone of −want Hz
            if (com != 0 && (port.Ddr >> pin.Bit & 1) != 0)
            {
                bool pwm = kind is Kind.Fast or Kind.Phase;
                double period = kind == Kind.Phase ? 2.0 * Math.Max(1, top) : top + 1.0;
                if (com == 1)
                {
                    // Toggle on compare: a square wave at half the counter's rate (in PWM modes only OCnA with OCRnA as TOP).
                    if (tickHz > 0 && (!pwm || (ch == 0 && top == Ocr[0]))) want = -tickHz / period / 2;
                }
                else if (!pwm) want = com == 3 ? 1 : 0;
                else
                {
                    double duty = kind == Kind.Fast ? (Ocr[ch] + 1.0) / (top + 1.0) : (double)Ocr[ch] / Math.Max(1, top);
                    duty = Math.Clamp(duty, 0, 1);
                    want = com == 3 ? 1 - duty : duty;
                }
            }
            if (want.Equals(_driven[ch])) continue;
            _driven[ch] = want;
            if (double.IsNaN(want)) { port.Override(pin.Bit, false); continue; }
            port.Override(pin.Bit, true);
            int pad = port.PadOf(pin.Bit);
            if (pad < 0) continue;
            if (want < 0) Soc.Host.Tone(pad, -want);
            else Soc.Host.AnalogWrite(pad, want);
        }
    }
}
