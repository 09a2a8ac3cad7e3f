using System;

namespace Bastion.Simulation.Mcu.Avr;

/// <summary>Self-programming via SPMCSR. Once SPM is armed the operation commits
/// within a few cycles and the CPU stalls (Cycles advance) for the busy time.
/// Commit clamps to flash bounds, so a missing page erase can corrupt but can
/// never throw.</summary>
public sealed class AvrSelfProgramming
{
    private readonly IAvrChip _soc;
    private readonly int _pageWords;
    private readonly byte[] _signature;
    private readonly ushort[] _buffer;
    private readonly bool[] _filled;
    private bool _spmie, _rwwsb;
    private byte _armedOperation;
    private ulong _armedUntil;
    private ulong _sigrdUntil;

    public int BootStartWord { get; set; }
    public byte Calibration { get; set; } = 0x80;

    public AvrSelfProgramming(IAvrChip soc, int pageWords, int bootStartWord,
        byte[] signature)
    {
        _soc = soc;
        _pageWords = pageWords;
        BootStartWord = bootStartWord;
        _signature = signature;
        _buffer = new ushort[pageWords];
        _filled = new bool[pageWords];
    }

    public void Reset()
    {
        _spmie = false; _rwwsb = false; _armedOperation = 0;
        _armedUntil = 0; _sigrdUntil = 0;
        Array.Clear(_filled);
    }

    /// <summary>
    /// The window is inclusive, so the operation stays armed on its last cycle, cycle + 4.
    /// </summary>
    private bool Armed(ulong cycle) => _armedOperation != 0 && cycle <= _armedUntil;

    /// <summary>SPMCSR interrupt condition. Suppressed while an operation is armed.</summary>
    public bool Interrupt => _spmie && _armedOperation == 0;

    /// <summary>SPMCSR read. Self-clearing bits are computed on read while their
    /// window is still open rather than by scheduling an event.</summary>
    public byte Read(ulong cycle)
    {
        int v = _spmie ? 0x80 : 0;
        if (_rwwsb) v |= 0x40;
        if (cycle <= _sigrdUntil) v |= 0x20 | 0x01;
        if (Armed(cycle)) v |= _armedOperation & 0x1F;
        return (byte)v;
    }

    public void Write(byte v, ulong cycle)
    {
        _spmie = (v & 0x80) != 0;
        if ((v & 0x01) != 0)
        {
            // SIGRD with SPMEN opens a 3-cycle window for TryLpm instead of arming an SPM
            // operation.
            if ((v & 0x20) != 0) _sigrdUntil = cycle + 3;
            else { _armedOperation = (byte)(v & 0x1F); _armedUntil = cycle + 4; }
        }
        _soc.UpdatePending();
    }

    /// <summary>Commit an armed SPM operation while its cycle window is still open.
    /// The core stalls for the operation's busy time.</summary>
    public void Execute(AvrCpu cpu)
    {
        ulong c = cpu.Cycles;
        if (!Armed(c)) return;
        byte op = _armedOperation;
        // The armed operation is cleared before the boot-section check, so an SPM from outside the
        // boot section still uses up the window.
        _armedOperation = 0;
        _soc.UpdatePending();
        // SPM only takes effect when executed from the boot section.
        if (cpu.Pc - 1 < BootStartWord)
            return;
        // Z holds a byte address, and RAMPZ bits 0-1 extend it to 18 bits on extended parts. The
        // shift then gives a word address: Z=0x1F00 becomes word 0x0F80.
        int addr = (cpu.Z | (cpu.Extended ? (cpu.Rampz & 3) << 16 : 0)) >> 1;
        // This rounds down to the page start. With 64-word pages, word 0x0F85 gives page 0x0F80.
        int page = (addr / _pageWords) * _pageWords;
        double busySeconds = 0;
        switch (op)
        {
            case 0x01: // fill the temporary page buffer from r1:r0
                int offs = addr % _pageWords;
                _buffer[offs] = (ushort)(cpu.Data[0] | cpu.Data[1] << 8);
                _filled[offs] = true;
                break;
            case 0x03: // PGERS: erase the whole page
                if (page + _pageWords <= cpu.Flash.Length)
                {
                    for (int i = 0; i < _pageWords; i++) cpu.Flash[page + i] = 0xFFFF;
                    // Only a page below BootStartWord marks the RWW section busy.
                    if (page < BootStartWord) _rwwsb = true;
                    busySeconds = 0.0045;
                }
                break;
            case 0x05: // PGWRT: AND the buffered words into flash
                if (page + _pageWords <= cpu.Flash.Length)
                {
                    for (int i = 0; i < _pageWords; i++)
                        if (_filled[i]) cpu.Flash[page + i] &= _buffer[i];
                    if (page < BootStartWord) _rwwsb = true;
                    busySeconds = 0.0045;
                }
                // The fill flags are cleared even when the page is out of bounds, so the next
                // write starts from an empty buffer.
                Array.Clear(_filled);
                break;
            case 0x11: _rwwsb = false; break; // RWWSRE: RWW section readable again
            case 0x02: break;
            case 0x04: break;
        }
        // The CPU halts for the whole busy time of an erase or write.
        if (busySeconds > 0)
            cpu.Cycles += (ulong)(busySeconds * _soc.CoreHz);
    }

    /// <summary>LPM Z while a signature-read window is open: Z=0x00/0x02/0x04 give
    /// the signature bytes, Z=0x01 the calibration byte, anything else 0. With no
    /// open window, returns false so the CPU does an ordinary flash read.</summary>
    public bool TryLpm(int z, ulong cycle, out byte value)
    {
        value = 0;
        if (cycle > _sigrdUntil) return false;
        // A single LPM closes the window, so a second read in the same window goes to ordinary
        // flash.
        _sigrdUntil = 0; // consumed
        value = (z & 0xFF) switch
        {
            0x00 => _signature[0],
            0x02 => _signature[1],
            0x04 => _signature[2],
            0x01 => Calibration,
            _ => (byte)0,
        };
        return true;
    }
}
