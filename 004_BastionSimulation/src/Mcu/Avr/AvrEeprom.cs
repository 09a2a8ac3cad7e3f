namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The data EEPROM: EEAR, EEDR and EECR. EERE reads a byte (the core stalls four cycles); EEPE
/// within four cycles of EEMPE starts an erase-and-write, erase or write (EEPM) that keeps EEPE set
/// for its 3.4 ms (1.8 ms for one of the halves); EE_READY is asserted while EEPE is clear and
/// EERIE set. The contents stay through resets, like the real cells.
/// </summary>
internal sealed class AvrEeprom : AvrChip.Block
{
    private readonly byte[] _cells;
    private int _address, _control;
    private byte _data;
    private ulong _masterUntil, _writeDone;
    private bool _writing;

    public AvrEeprom(AvrChip soc, int bytes) : base(soc)
    {
        _cells = new byte[bytes];
        Array.Fill(_cells, (byte)0xFF);
        soc.Map(0x3F, ReadControl, Control);
        soc.Map(0x40, () => _data, v => _data = v);
        soc.Map(0x41, () => (byte)_address, v => _address = (_address & 0xFF00) | v);
        soc.Map(0x42, () => (byte)(_address >> 8), v => _address = (_address & 0xFF) | v << 8);
    }

    public byte[] Cells => _cells;

    public void Ready(int vector) => Soc.Source(vector, () => (_control & 0x08) != 0 && !_writing);

    public override void Reset()
    {
        _address = _control = 0;
        _data = 0;
        _writing = false;
        _masterUntil = 0;
    }

    private byte ReadControl()
    {
        Sync(Cycles);
        int v = _control & 0x38;
        if (Cycles <= _masterUntil) v |= 0x04;
        if (_writing) v |= 0x02;
        return (byte)v;
    }

    private void Control(byte v)
    {
        Sync(Cycles);
        int at = _address % _cells.Length;
        _control = v & 0x38;
        bool armed = Cycles <= _masterUntil;
        if ((v & 0x04) != 0 && (v & 0x02) == 0) _masterUntil = Cycles + 4;
        if ((v & 0x02) != 0 && armed && !_writing)
        {
            int mode = (v >> 4) & 3;
            _cells[at] = mode switch { 1 => 0xFF, 2 => (byte)(_cells[at] & _data), _ => _data };
            _writing = true;
            _writeDone = Cycles + Soc.CyclesFor(mode == 0 ? 3.4e-3 : 1.8e-3);
            _masterUntil = 0;
        }
        if ((v & 0x01) != 0 && !_writing)
        {
            _data = _cells[at];
            Soc.Cpu.Cycles += 4;
        }
        Soc.Changed();
    }

    public override void Sync(ulong now)
    {
        if (_writing && now >= _writeDone) _writing = false;
    }

    public override ulong NextEvent => _writing ? _writeDone : ulong.MaxValue;
}
