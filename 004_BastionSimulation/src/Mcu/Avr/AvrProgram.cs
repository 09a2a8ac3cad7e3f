using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Avr;

/// <summary>
/// Machine code on an AVR chip (<see cref="McuProfile.AvrSoc"/>): the image's flash bytes (an ELF's
/// .eeprom section into the EEPROM) loaded once, as a programmer writes them, and the chip run in
/// device time. A reset starts the code over with the flash and EEPROM as they are.
/// </summary>
public sealed class AvrProgram : IFirmwareProgram
{
    private const long MaxChunk = 16384;   // cycles per run of the core at most
    private const uint EepromBase = 0x81_0000;
    private double _coreTime;

    public AvrProgram(string soc, RvImage image, IRvHost host, double clockHz)
    {
        Chip = soc switch
        {
            "atmega328p" => new Atmega328pSoc(clockHz),
            "atmega2560" => new Atmega2560Soc(clockHz),
            "atmega32u4" => new Atmega32u4Soc(clockHz),
            _ => throw new ArgumentException($"unknown AVR chip '{soc}'"),
        };
        Image = image;
        Chip.Attach(host);
        var flash = Chip.Cpu.Flash;
        foreach (var seg in image.Segments)
        {
            if (seg.Address >= EepromBase && seg.Address < EepromBase + 0x1_0000)
            {
                var cells = Chip.Eeprom.Cells;
                int at = (int)(seg.Address - EepromBase);
                if (at + seg.Data.Length <= cells.Length) seg.Data.CopyTo(cells, at);
                continue;
            }
            if (seg.Address >= 0x80_0000) continue;   // fuses, lock bits, signature
            if (seg.Address + (long)seg.Data.Length > flash.Length * 2L)
            {
                LoadError = $"the program has {seg.Data.Length} bytes at 0x{seg.Address:X} that do not fit the " +
                            $"{flash.Length * 2 / 1024} KiB flash of the {Chip.Name}";
                continue;
            }
            for (int i = 0; i < seg.Data.Length; i++)
            {
                long a = seg.Address + i;
                int w = (int)(a >> 1);
                flash[w] = (a & 1) == 0 ? (ushort)((flash[w] & 0xFF00) | seg.Data[i]) : (ushort)((flash[w] & 0x00FF) | seg.Data[i] << 8);
            }
        }
    }

    public AvrChip Chip { get; }
    public RvImage Image { get; }

    /// <summary>Set when the image does not fit the chip; it stays through resets.</summary>
    private string? LoadError { get; }

    public string? Error => LoadError ?? Chip.Cpu.Fault;
    public bool Halted => Error != null;
    public long Instructions => (long)Chip.Cpu.Instructions;

    public void Reset(double startTime)
    {
        Chip.Reset(startTime);
        _coreTime = startTime;
    }

    public void Run(double now, double dt)
    {
        if (Halted) return;
        double end = now + dt;
        // Time lost while the part was held (brown-out, not yet powered) is skipped, not caught up.
        if (_coreTime < now) _coreTime = now;
        Chip.Rebase(_coreTime);
        Chip.BeginStep();
        var cpu = Chip.Cpu;
        while (_coreTime < end - 1e-13 && !cpu.Halted)
        {
            long cycles = (long)Math.Ceiling((end - _coreTime) * Chip.CoreHz);
            if (cycles < 1) break;
            cpu.Run(cpu.Cycles + (ulong)Math.Min(cycles, MaxChunk));
            _coreTime = Chip.Now;
        }
    }

    public string Describe()
    {
        var cpu = Chip.Cpu;
        if (Error != null) return Error;
        string state = cpu.Sleeping ? "sleeping" : $"pc=0x{cpu.Pc * 2:X4}";
        return $"{Chip.Name} AVR @ {Chip.CoreHz / 1e6:0.#} MHz, {state}, {cpu.Instructions:N0} instructions";
    }
}
