namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The SPI master: SPCR (enable, master, bit order, mode, clock divider), SPSR (SPIF, WCOL, SPI2X)
/// and SPDR. A byte written to SPDR goes to the parts on the board's SCK/MOSI nets at once and the
/// byte they shift back is read from SPDR; SPIF rises eight SCK periods later. SPIF clears on its
/// vector or when SPDR is touched after SPSR was read with it set.
/// </summary>
internal sealed class AvrSpi : AvrChip.Block
{
    private readonly (char Port, int Bit) _sck, _miso, _mosi;
    private int _spcr, _spsr;
    private byte _received;
    private bool _spif, _wcol, _spifSeen, _busy;
    private ulong _done;

    public AvrSpi(AvrChip soc, int vector, (char, int) sck, (char, int) miso, (char, int) mosi) : base(soc)
    {
        _sck = sck;
        _miso = miso;
        _mosi = mosi;
        soc.Map(0x4C, () => (byte)_spcr, Control);
        soc.Map(0x4D, ReadStatus, v => { _spsr = v & 1; Configure(); });
        soc.Map(0x4E, ReadData, Transfer);
        soc.Source(vector, () => (_spcr & 0x80) != 0 && _spif, () => _spif = false);
    }

    private bool Master => (_spcr & 0x50) == 0x50;

    /// <summary>SCK = core clock / 4, 16, 64 or 128 (halved with SPI2X).</summary>
    private int Divider => new[] { 4, 16, 64, 128 }[_spcr & 3] >> (_spsr & 1);

    public override void Reset()
    {
        _spcr = _spsr = 0;
        _spif = _wcol = _spifSeen = _busy = false;
        _received = 0;
    }

    private void Control(byte v)
    {
        bool wasMaster = Master;
        _spcr = v;
        if (Master && !wasMaster)
            Soc.Host.SpiBegin(Soc.Pin(_sck.Port, _sck.Bit).Number, Soc.Pin(_miso.Port, _miso.Bit).Number, Soc.Pin(_mosi.Port, _mosi.Bit).Number);
        Configure();
        Soc.Changed();
    }

    private void Configure()
    {
        if (Master) Soc.Host.SpiConfigure((long)(Soc.CoreHz / Divider), (_spcr & 0x20) == 0 ? 1 : 0, (_spcr >> 2) & 3);
    }

    private byte ReadStatus()
    {
        Sync(Cycles);
        _spifSeen = _spif;
        return (byte)((_spif ? 0x80 : 0) | (_wcol ? 0x40 : 0) | _spsr);
    }

    /// <summary>An access to SPDR after SPSR was read with SPIF set clears SPIF and WCOL.</summary>
    private void Touch()
    {
        Sync(Cycles);
        if (!_spifSeen) return;
        _spif = _wcol = _spifSeen = false;
        Soc.Changed();
    }

    private byte ReadData()
    {
        Touch();
        return _received;
    }

    private void Transfer(byte v)
    {
        Touch();
        if (!Master) return;
        if (_busy) { _wcol = true; return; }
        _received = (byte)Soc.Host.SpiTransfer(v);
        _busy = true;
        _done = Cycles + (ulong)(8 * Divider);
        Soc.Changed();
    }

    public override void Sync(ulong now)
    {
        if (!_busy || now < _done) return;
        _busy = false;
        _spif = true;
    }

    public override ulong NextEvent => _busy ? _done : ulong.MaxValue;
}
