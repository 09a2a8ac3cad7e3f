namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The 10-bit ADC: ADMUX picks the reference (AREF and AVCC as the board's 5 V, or the internal
/// 1.1 V / 2.56 V) and the channel (a pin, the 1.1 V bandgap or ground), ADCSRA starts a
/// conversion of 13 ADC clocks (25 for the first after enabling) at the core clock over the
/// ADPS divider, free-running with ADATE. The result is the voltage on the pin's net in the
/// circuit, read as ADCL/ADCH (left-adjusted with ADLAR).
/// </summary>
internal sealed class AvrAdc : AvrChip.Block
{
    private const double Avcc = 5.0;
    private readonly (char Port, int Bit)?[] _channels;
    private readonly int _bandgap;
    private readonly double _ref10, _ref11;
    private int _admux, _adcsra, _adcsrb, _result;
    private bool _converting, _first = true;
    private ulong _done;

    /// <param name="channels">The pin of each MUX value (MUX5:0 where the chip has MUX5).</param>
    /// <param name="ref10">The internal reference of REFS = 10, 0 where it is reserved.</param>
    public AvrAdc(AvrChip soc, int vector, (char, int)?[] channels, int bandgapMux, double ref10, double ref11) : base(soc)
    {
        _channels = channels;
        _bandgap = bandgapMux;
        _ref10 = ref10;
        _ref11 = ref11;
        soc.Map(0x78, () => { Sync(Cycles); return (byte)((_admux & 0x20) != 0 ? _result << 6 : _result); }, null);
        soc.Map(0x79, () => { Sync(Cycles); return (byte)((_admux & 0x20) != 0 ? _result >> 2 : _result >> 8); }, null);
        soc.Map(0x7A, () => { Sync(Cycles); return (byte)(_adcsra | (_converting ? 0x40 : 0)); }, Control);
        soc.Map(0x7B, () => (byte)_adcsrb, v => _adcsrb = v);
        soc.Map(0x7C, () => (byte)_admux, v => _admux = v);
        soc.Source(vector, () => (_adcsra & 0x18) == 0x18, () => _adcsra &= ~0x10);
    }

    private int Divider => (_adcsra & 7) == 0 ? 2 : 1 << (_adcsra & 7);

    public override void Reset()
    {
        _admux = _adcsra = _adcsrb = _result = 0;
        _converting = false;
        _first = true;
    }

    private void Control(byte v)
    {
        Sync(Cycles);
        int flag = (_adcsra & 0x10) != 0 && (v & 0x10) == 0 ? 0x10 : 0;   // ADIF clears by writing one
        _adcsra = (v & 0xAF) | flag;
        if ((v & 0x80) == 0) { _converting = false; _first = true; }
        else if ((v & 0x40) != 0 && !_converting) Start(Cycles);
        Soc.Changed();
    }

    private void Start(ulong at)
    {
        _converting = true;
        _done = at + (ulong)((_first ? 25 : 13) * Divider);
        _first = false;
    }

    public override void Sync(ulong now)
    {
        while (_converting && now >= _done)
        {
            _result = Sample();
            _adcsra |= 0x10;
            _converting = false;
            if ((_adcsra & 0x20) != 0 && (_adcsrb & 7) == 0) Start(_done);
        }
    }

    public override ulong NextEvent => _converting ? _done : ulong.MaxValue;

    private int Sample()
    {
        int mux = _admux & 0x1F | (_channels.Length > 32 && (_adcsrb & 0x08) != 0 ? 0x20 : 0);
        double reference = ((_admux >> 6) & 3) switch { 2 when _ref10 > 0 => _ref10, 3 => _ref11, _ => Avcc };
        double volts;
        if (mux == _bandgap) volts = 1.1;
        else if (mux < _channels.Length && _channels[mux] is { } pin && Soc.Port(pin.Port).PadOf(pin.Bit) is >= 0 and var pad)
            volts = Soc.Host.AnalogRead(pad) * Avcc / 1024.0;
        else return 0;
        return (int)Math.Clamp(Math.Floor(volts / reference * 1024 + 1e-9), 0, 1023);
    }
}
