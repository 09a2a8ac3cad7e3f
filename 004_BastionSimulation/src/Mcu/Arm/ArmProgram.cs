using Bastion.Simulation.Mcu.RiscV;
using Bastion.Simulation.Usb;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// One loaded firmware instance on a Cortex-M: an <see cref="ArmCpu"/> attached to a system on chip
/// (<see cref="IArmSoc"/>), loaded from an <see cref="RvImage"/> and started from the vector table
/// the chip finds in it. Handles resets (power-on, the watchdog's, AIRCR's) and the cycle budget per
/// scheduler step; the model behaviour lives in the system on chip. A chip's USB device controller is
/// plugged into a <see cref="UsbCore"/> standing for the PC, framed every simulated millisecond: what
/// the device sends on its CDC port reaches the serial monitor, and what is typed there goes to it
/// once the port is open.
/// </summary>
public sealed class ArmProgram : IFirmwareProgram
{
    private const long MaxChunk = 8192;  // cycles per scheduler step at most
    private const double UsbFrameSeconds = 1e-3;

    public ArmCpu Cpu { get; }
    public IArmSoc Soc { get; }
    public RvImage Image { get; }
    private string? _loadError;

    /// <summary>Why the program stopped: the image does not fit, or the core hit a breakpoint or locked up.</summary>
    public string? Error => _loadError ?? (Cpu.StopReason is { } stop ? (Cpu.LastFault is { } fault ? fault + "; " + stop : stop) : null);

    public bool Halted => Cpu.Halted || Error != null;
    public long Instructions => (long)Cpu.InstructionsRetired;
    private double _coreTime;
    private readonly uint _vectorTable;
    // Segments in RAM, stamped again on a power-on reset after RAM is cleared.
    private readonly List<RvSegment> _ramSegments = new();
    private readonly IRvHost _host;
    private readonly UsbCore? _usb;
    private double _nextUsbFrame;

    public ArmProgram(IArmSoc soc, RvImage image, IRvHost host)
    {
        Soc = soc; Image = image; _host = host;
        Cpu = new ArmCpu(soc);
        soc.Attach(Cpu, host);
        if (soc.UsbPort is { } port)
        {
            _usb = new UsbCore();
            _usb.Attach(port);
            _usb.Received += data =>
            {
                foreach (byte b in data) host.UartWrite(0, b);
                host.SerialPrint(System.Text.Encoding.Latin1.GetString(data));
            };
        }
        foreach (var seg in image.Segments)
        {
            if (seg.Data.Length == 0) continue;
            if (!soc.Bus.Load(seg.Address, seg.Data))
                _loadError = $"the program has a segment at 0x{seg.Address:X8} ({seg.Data.Length} bytes) that does not fit " +
                             $"the memory map of the {soc.Name}";
            else if (soc.Bus.IsWritableMemory(seg.Address)) _ramSegments.Add(seg);
        }
        _vectorTable = soc.VectorTableOf(image);
    }

    public void Reset(double startTime)
    {
        if (_loadError != null) return;
        Soc.Bus.ClearRam();
        foreach (var seg in _ramSegments) Soc.Bus.Load(seg.Address, seg.Data);
        Restart(startTime);
    }

    /// <summary>A chip reset: the core starts again from the vector table; RAM and flash keep what they hold.</summary>
    private void Restart(double time)
    {
        Cpu.Reset(_vectorTable);
        Soc.Reset(time);
        _coreTime = time;
        _usb?.Reset();
        _nextUsbFrame = time + UsbFrameSeconds;
    }

    /// <summary>The host's frames up to now: typed bytes go out once the CDC port is open, then the frame runs.</summary>
    private void FrameUsb(double now)
    {
        for (; _usb != null && _nextUsbFrame <= now; _nextUsbFrame += UsbFrameSeconds)
        {
            if (_usb.State == UsbHostState.Configured)
            {
                var typed = new List<byte>();
                while (_host.UartAvailable(0) > 0) typed.Add((byte)_host.UartRead(0));
                _usb.Send(typed.ToArray());
            }
            _usb.Frame();
        }
    }

    /// <summary>Seconds to the next USB frame while a device is plugged in; the core wakes for it.</summary>
    private double SecondsToNextEvent(double now)
    {
        double d = Soc.SecondsToNextEvent(now);
        return _usb != null && Soc.UsbPort!.Attached ? Math.Min(d, Math.Max(0, _nextUsbFrame - now)) : d;
    }

    public void Run(double now, double dt)
    {
        if (Halted) return;
        double end = now + dt;
        if (_coreTime < now) _coreTime = now;
        Soc.Rebase(_coreTime);
        Soc.BeginStep(_coreTime);

        while (_coreTime < end - 1e-13 && !Cpu.Halted)
        {
            double hz = Soc.CoreHz;
            long cyclesToEnd = (long)Math.Ceiling((end - _coreTime) * hz);
            if (cyclesToEnd < 1) break;
            // Chunks end at the next peripheral event, so an alarm or a UART byte is seen on time.
            double toEvent = SecondsToNextEvent(_coreTime);
            long cyclesToEvent = double.IsInfinity(toEvent) ? long.MaxValue : (long)Math.Ceiling(toEvent * hz) + 1;
            long budget = Math.Max(1, Math.Min(Math.Min(cyclesToEnd, cyclesToEvent), MaxChunk));

            Soc.Rebase(_coreTime);
            var stop = Cpu.Run(budget, out long used);
            // A core that was already asleep changed nothing the last advance has not seen.
            if (used > 0)
            {
                _coreTime = Soc.Now;
                Soc.Advance(_coreTime);
                FrameUsb(_coreTime);
            }

            if (Soc.ResetRequested || Cpu.Sys.ResetRequested) { Restart(_coreTime); continue; }
            switch (stop)
            {
                case RvStop.Sleeping:
                {
                    // The clock runs on while the core sleeps, up to what can wake it: a peripheral
                    // event, SysTick, or the end of the step.
                    double toWake = SecondsToNextEvent(_coreTime);
                    ulong toTick = Cpu.Sys.SysTickDue - Math.Min(Cpu.Sys.SysTickDue, Cpu.Cycles);
                    double wake = Math.Min(toWake + 1e-9, toTick / hz);
                    double until = Math.Min(end, _coreTime + wake);
                    Cpu.Idle((ulong)Math.Max(1, Math.Ceiling((until - _coreTime) * hz)));
                    _coreTime = Soc.Now;
                    Soc.Advance(_coreTime);
                    FrameUsb(_coreTime);
                    break;
                }
                // A load waits for the board to settle: the rest of this step is given up.
                case RvStop.Stalled: _coreTime = end; Soc.Rebase(_coreTime); return;
                case RvStop.Halted: return;
            }
        }
    }

    public string Describe() => Error ?? (Cpu.Halted ? $"halted at pc=0x{Cpu.R[15]:X8}"
        : Cpu.Ipsr == 3 && Cpu.LastFault != null ? $"{Soc.Name} in its HardFault handler after {Cpu.LastFault}"
        : Cpu.Sleeping ? $"{Soc.Name} {Soc.Isa} @ {Soc.CoreHz / 1e6:0.#} MHz, waiting for an interrupt (wfi)"
        : $"{Soc.Name} {Soc.Isa} @ {Soc.CoreHz / 1e6:0.#} MHz, pc=0x{Cpu.R[15]:X8}, {Cpu.InstructionsRetired:N0} instructions");
}
