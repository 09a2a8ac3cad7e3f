namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// The watchdog on its 128 kHz oscillator: WDTCSR with the timed WDCE sequence, a timeout of
/// 2048 × 2^WDP oscillator periods (16 ms to 8 s) restarted by WDR; at the timeout the interrupt
/// mode raises WDIF (and, with WDE also set, drops to reset mode), the reset mode resets the chip
/// with WDRF in MCUSR.
/// </summary>
internal sealed class AvrWatchdog : AvrChip.Block
{
    private int _control;
    private ulong _changeUntil, _timeout;

    public AvrWatchdog(AvrChip soc) : base(soc)
    {
        soc.Map(0x60, () => (byte)_control, Control);
        // MCUSR: WDRF set keeps the watchdog in reset mode.
        soc.Map(0x54, null, v => Soc.Cpu.Data[0x54] &= v);
    }

    public void Interrupt(int vector) =>
        Soc.Source(vector, () => (_control & 0xC0) == 0xC0, () =>
        {
            _control &= ~0x80;
            if ((_control & 0x08) != 0) _control &= ~0x40;
        });

    private bool Running => (_control & 0x48) != 0 || (Soc.Cpu.Data[0x54] & 0x08) != 0;

    private double Seconds => 2048.0 * (1 << Math.Min(9, (_control & 7) | (_control >> 2 & 8))) / 128000.0;

    public override void Reset()
    {
        // After a watchdog reset (WDRF) the watchdog stays on in reset mode at its shortest timeout.
        _control = (Soc.Cpu.Data[0x54] & 0x08) != 0 ? 0x08 : 0;
        _changeUntil = 0;
        Restart();
    }

    public void Restart() => _timeout = Cycles + Soc.CyclesFor(Seconds);

    private void Control(byte v)
    {
        Sync(Cycles);
        if ((v & 0x80) != 0) _control &= ~0x80;                  // WDIF clears by writing one
        int keep = _control & 0x80;
        if (Cycles <= _changeUntil) _control = keep | (v & 0x6F);
        else
        {
            // Outside the timed sequence only WDIE, and setting WDE, take effect.
            _control = keep | (_control & 0x2F) | (v & 0x48);
        }
        if ((v & 0x10) != 0 && (v & 0x08) != 0) _changeUntil = Cycles + 4;
        Restart();
        Soc.Changed();
    }

    public override void Sync(ulong now)
    {
        if (!Running || now < _timeout) return;
        if ((_control & 0x40) != 0 && (_control & 0x80) == 0)
        {
            _control |= 0x80;
            _timeout = now + Soc.CyclesFor(Seconds);
            return;
        }
        if ((_control & 0x08) != 0 || (Soc.Cpu.Data[0x54] & 0x08) != 0)
        {
            Soc.Reset(Soc.Now, 0x08);
            return;
        }
        _timeout = now + Soc.CyclesFor(Seconds);
    }

    public override ulong NextEvent => Running ? _timeout : ulong.MaxValue;
}
