namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// One loaded firmware instance: a RISC-V core attached to a typed system on chip
/// (<see cref="IRvSoc"/>), loaded from an <see cref="RvImage"/>. Handles reset re-loading
/// and the cycle budget per scheduler step; the model behaviour lives in the system on chip.
/// </summary>
public sealed class RiscVProgram : IFirmwareProgram {
    public RvCpu Cpu { get; }
    public IRvSoc Soc { get; }
    public RvImage Image { get; }
    /// Fault description when the image doesn't fit the memory map.
    public string? Error { get; private set; }

    public bool Halted => Cpu.Halted || Error != null;
    public long Instructions => (long)Cpu.InstructionsRetired;
    private double _coreTime;
    public double CoreTime => _coreTime;

    private const long MaxChunk = 8192;                 // instructions per scheduler step at most

    // Segments that landed in reloadable RAM (e.g. an ELF's .data): re-stamped on reset so a
    // second run starts from the loaded initialised state (.bss is already wiped by ClearRam).
    private readonly List<RvSegment> _ramSegments = new();

    public RiscVProgram(IRvSoc soc, RvImage image, IRvHost host) {
        Soc = soc; Image = image; Cpu = new RvCpu(soc.Bus);
        soc.Attach(Cpu, host);
        foreach (var seg in image.Segments) {
            if (seg.Data.Length == 0) continue;
            // A segment that does not fit is recorded as an error, and the rest are still loaded.
            if (!soc.Bus.Load(seg.Address, seg.Data)) {
                Error = $"the program has a segment at 0x{seg.Address:X8} ({seg.Data.Length} bytes) that does not fit " +
                        $"the memory map of the {soc.Name}";
            } else if (soc.Bus.IsWritableMemory(seg.Address)) {
                // Segments in writable memory are kept so Reset can write them again after
                // clearing RAM.
                _ramSegments.Add(seg);
            }
        }
    }

    public void Reset(double startTime) {
        // A map-fit error survives reset; any other error is cleared below so the program can run
        // again.
        if (Error != null && Error.StartsWith("the program has a segment")) return;   // doesn't fit the map
        Soc.Bus.ClearRam();
        // This restore must follow ClearRam, or the wipe would erase the initialised data.
        foreach (var seg in _ramSegments) Soc.Bus.Load(seg.Address, seg.Data);        // restore initialised .data
        // Without an entry point, execution starts at the flash base.
        Cpu.Reset(Image.HasEntry ? Image.Entry : Soc.FlashBase);
        Soc.Reset(startTime);
        _coreTime = startTime; Error = null; _stuck = 0;
    }

    private int _stuck;

    public void Run(double now, double dt) {
        if (Halted) return;
        double end = now + dt;
        // The core never lags the scheduler; time lost while halted or stalled is skipped, not
        // caught up.
        if (_coreTime < now) _coreTime = now;
        Soc.Rebase(_coreTime);
        Soc.BeginStep(_coreTime);                       // write MCU I/O back to components before running

        while (_coreTime < end - 1e-13 && !Cpu.Halted) {
            double hz = Soc.CoreHz;
            // Ceiling means a partial cycle before the step end still runs one instruction.
            long cyclesToEnd = (long)Math.Ceiling((end - _coreTime) * hz);
            if (cyclesToEnd < 1) break;
            // Chunk boundaries align to the next SoC timer event so millis()/delay() have
            // < 1 ms jitter on multi-thousand-cycle steps. SecondsToNextEvent is read here from
            // the *current* SoC state, and the +1 absorbs rounding at the boundary.
            double secsToTimerIrq = Soc.SecondsToNextEvent(_coreTime);
            long cyclesToTimerIrq = double.IsInfinity(secsToTimerIrq)
                ? long.MaxValue
                : (long)Math.Ceiling(secsToTimerIrq * hz) + 1;
            // The budget is always at least one cycle, so the loop keeps moving when an event is
            // due now.
            long budget = Math.Max(1, Math.Min(Math.Min(cyclesToEnd, cyclesToTimerIrq), MaxChunk));

            Soc.Rebase(_coreTime);
            ulong before = Cpu.InstructionsRetired;
            var stop = Cpu.Run(budget, out long used);
            // Core time is read back from the system on chip, which converts the cycles used into
            // seconds.
            _coreTime = Soc.Now;
            Soc.Advance(_coreTime);                     // drives the SoC's memory peripherals

            // A stall (taking exceptions without retiring) eats the budget; catch a stuck handler.
            if (Cpu.InstructionsRetired == before && used > 0 && stop == RvStop.Budget) _stuck += (int)used;
            else _stuck = 0;
            // At 20000 cycles without progress, the program is marked faulted, and Halted stops
            // further runs.
            if (_stuck > 20000) {
                Error = "the processor is stuck taking exceptions: " + (Cpu.LastTrapDescription ?? "unknown cause") +
                        " (check the vector table / mtvec and the stack pointer)";
                return;
            }

            switch (stop) {
                case RvStop.Sleeping: {
                    // Skip the dead time until something can wake us
                    // (a timer-compare match or a UART byte), never past the step end.
                    double toWake = Soc.SecondsToNextEvent(_coreTime);
                    if (double.IsInfinity(toWake) || _coreTime + toWake >= end) { _coreTime = end; Soc.Rebase(_coreTime); Soc.Advance(_coreTime); return; }
                    // The extra nanosecond moves past the event time so the wake-up source is seen
                    // as due.
                    _coreTime += toWake + 1e-9; Soc.Rebase(_coreTime); Soc.Advance(_coreTime);
                    break;
                }
                // A stall gives up the rest of this step without advancing the peripherals.
                case RvStop.Stalled: _coreTime = end; Soc.Rebase(_coreTime); return;
                case RvStop.Halted: return;
            }
        }
    }

    public string Describe() => Error != null ? Error
        : Cpu.Halted ? $"halted at pc=0x{Cpu.Pc:X8}"
        : Cpu.Sleeping ? $"{Soc.Name} {Soc.Isa} @ {Soc.CoreHz / 1e6:0.#} MHz, waiting for an interrupt (wfi)"
        : $"{Soc.Name} {Soc.Isa} @ {Soc.CoreHz / 1e6:0.#} MHz, pc=0x{Cpu.Pc:X8}, {Cpu.InstructionsRetired:N0} instructions";
}
