using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// The SBI firmware: a kernel asks M-mode for time, for the console and for starting other harts, and this answers.
/// </summary>
public sealed class Rv64Sbi
{
    private const long Success = 0;
    private const long ErrFailed = -1;
    private const long ErrNotSupported = -2;
    private const long ErrInvalidParam = -3;
    private const long ErrDenied = -4;
    private const long ErrInvalidAddress = -5;
    private const long ErrAlreadyAvailable = -6;

    /// <summary>Guest output, for debug_console_write.</summary>
    public Action<byte>? OnConsoleOutput { get; set; }
    private readonly Queue<byte> _consoleInput = new();

    /// <summary>Every hart the hardware knows about. The caller installs these at machine build, so a call names a hart id.</summary>
    public IReadOnlyList<Rv64Cpu> Harts { get; set; } = Array.Empty<Rv64Cpu>();
    public long Calls { get; private set; }

    /// <summary>The console queue is bounded, because the host can offer a paste as fast as it likes.</summary>
    public void ConsoleInput(byte b)
    {
        if (_consoleInput.Count < 1024) _consoleInput.Enqueue(b);
    }

    /// <summary>
    /// With no harts installed, the calling hart stands in as the only hart, hart 0.
    /// </summary>
    private IReadOnlyList<Rv64Cpu> All(Rv64Cpu self) => Harts.Count > 0 ? Harts : new[] { self };

    /// <summary>Resolve an sbi hart mask, where bit n selects hart base+n. A mask reaching past the last hart is an error.</summary>
    private List<Rv64Cpu>? Select(Rv64Cpu self, ulong mask, ulong baseId)
    {
        IReadOnlyList<Rv64Cpu> harts = All(self);
        var selected = new List<Rv64Cpu>();
        // A base of all ones means every hart, as the SBI calling convention defines.
        if (baseId == ulong.MaxValue) { selected.AddRange(harts); return selected; }    // all harts, mask meaningless
        for (int b = 0; b < 64; b++)
            if ((mask & 1UL << b) != 0)
            {
                // With a base near the top, base plus bit can wrap to a small id; when it is not
                // below the hart count, the call returns null and the whole call fails.
                ulong h = baseId + (ulong)b;
                if (h >= (ulong)harts.Count) return null;
                selected.Add(harts[(int)h]);
            }
        return selected;
    }

    /// <summary>Every hart's TLB, whether or not the caller meant one of them.</summary>
    private void FlushAll(Rv64Cpu self)
    {
        foreach (Rv64Cpu h in All(self)) h.FlushTlb();
    }

    public bool Handle(Rv64Cpu cpu)
    {
        Calls++;
        ulong eid = cpu.X[17], fid = cpu.X[16];
        ulong a0 = cpu.X[10], a1 = cpu.X[11], a2 = cpu.X[12];
        long error = Success;
        ulong value = 0;
        // Extension ids 0 to 8 are the legacy calls, which return one value in a0 and do not use
        // a1.
        bool legacy = eid <= 8;

        switch (eid)
        {
            case 0x00: // set_timer
                cpu.SetSbiTimer(a0);
                break;
            case 0x01: // putchar
                OnConsoleOutput?.Invoke((byte)a0);
                break;
            case 0x02: // getchar
                value = _consoleInput.Count > 0 ? _consoleInput.Dequeue() : unchecked((ulong)-1L);
                break;
            case 0x03: // clear ipi
                cpu.SetSupervisorSoftwareInterrupt(false);
                break;
            case 0x04: // send ipi
                ulong mask = 1;
                // Legacy send_ipi gets a pointer to the mask in a0; with a single hart the mask is
                // not read and hart 0 is assumed.
                if (Harts.Count > 1 && !cpu.Bus.Read(a0, 8, out mask)) { error = ErrInvalidAddress; break; }
                // In the legacy call a mask naming a hart that does not exist sends nothing and
                // reports no error.
                foreach (Rv64Cpu h in Select(cpu, mask, 0) ?? new List<Rv64Cpu>())
                    h.SetSupervisorSoftwareInterrupt(true);
                break;
            case 0x05: case 0x06: case 0x07: // remote fences, every hart flushed whether or not it was asked
                FlushAll(cpu);
                break;
            case 0x08: // shutdown
                cpu.Halted = true;
                cpu.HaltReason = "SBI shutdown";
                break;

            case 0x10: // base
                switch (fid)
                {
                    case 0: value = 0x02000000; break;                  // spec version 2.0
                    case 1: value = 2885; break;                        // impl id
                    case 2: value = 1; break;                           // impl version
                    case 3:                                             // probe
                        // Probe reports 1 for the legacy ids 0 to 8 and for the extensions handled
                        // below, and 0 for everything else.
                        value = a0 is <= 8 or 0x10 or 0x54494D45 or 0x735049 or 0x52464E43 or 0x48534D or 0x53525354 or 0x4442434E ? 1u : 0u;
                        break;
                    case 4: case 5: case 6: value = 0; break;           // machine vendor, architecture and implementation ids
                    default: error = ErrNotSupported; break;
                }
                break;

            case 0x54494D45: // TIME: set_timer
                if (fid == 0) cpu.SetSbiTimer(a0);
                else error = ErrNotSupported;
                break;

            case 0x735049: // IPI
                if (fid == 0)
                {
                    List<Rv64Cpu>? targets = Select(cpu, a0, a1);
                    if (targets is null) { error = ErrInvalidParam; break; }
                    foreach (Rv64Cpu h in targets) h.SetSupervisorSoftwareInterrupt(true);
                }
                else error = ErrNotSupported;
                break;

            case 0x52464E43: // RFENCE
                if (fid <= 6)
                {
                    // start_addr/size and asid refine what gets flushed; flushing everything is sound, it only costs time.
                    if (Select(cpu, a0, a1) is null) { error = ErrInvalidParam; break; }
                    FlushAll(cpu);
                }
                else error = ErrNotSupported;
                break;

            case 0x48534D: // HSM, hart state management: boot the others, and report who holds what
                switch (fid)
                {
                    case 0: // hart_start
                    {
                        IReadOnlyList<Rv64Cpu> harts = All(cpu);
                        if (a0 >= (ulong)harts.Count) { error = ErrInvalidParam; break; }
                        Rv64Cpu target = harts[(int)a0];
                        if (!target.Stopped) { error = ErrAlreadyAvailable; break; }
                        // The start address must be RAM, checked here for at least 2 bytes, before
                        // the hart is started at it with a2 as its opaque argument.
                        if (!target.Bus.IsRam(a1, 2)) { error = ErrInvalidAddress; break; }
                        target.StartSupervisor(a1, a2, this);
                        break;
                    }
                    case 1: // hart_stop: this hart, and it does not come back
                        // Marking this hart stopped first means the check below counts it, so the
                        // last hart to stop halts the machine.
                        cpu.Stopped = true;
                        bool any = false;
                        foreach (Rv64Cpu h in All(cpu)) any |= !h.Stopped;
                        if (!any)
                        {
                            // The last hart leaving ends the machine.
                            cpu.Halted = true;
                            cpu.HaltReason = "hart stopped";
                        }
                        break;
                    case 2: // hart_get_status
                    {
                        IReadOnlyList<Rv64Cpu> harts = All(cpu);
                        if (a0 >= (ulong)harts.Count) { error = ErrInvalidParam; break; }
                        value = harts[(int)a0].Stopped ? 1u : 0u;     // 0 started, 1 stopped
                        break;
                    }
                    default: error = ErrNotSupported; break;
                }
                break;

            case 0x53525354: // SRST: shutdown and reboot
                if (fid == 0)
                {
                    cpu.Halted = true;
                    // Reset types 1 and 2 are cold and warm reboot; every other type, including 0,
                    // is shutdown. Either way only this hart is halted.
                    cpu.HaltReason = a0 == 1 || a0 == 2 ? "SBI reset" : "SBI shutdown";
                }
                else error = ErrNotSupported;
                break;

            case 0x4442434E: // DBCN
                switch (fid)
                {
                    case 0: // write: a0 bytes from the guest address in a1
                    {
                        for (ulong i = 0; i < a0; i++)
                        {
                            // On a bad address the loop stops with the bytes before it already
                            // written, but value still reports all a0 bytes.
                            if (!cpu.Bus.Read(a1 + i, 1, out ulong c)) { error = ErrInvalidAddress; break; }
                            OnConsoleOutput?.Invoke((byte)c);
                        }
                        value = a0;
                        break;
                    }
                    case 1: // read
                    {
                        ulong read = 0;
                        while (read < a0 && _consoleInput.Count > 0 && cpu.Bus.Write(a1 + read, 1, _consoleInput.Dequeue())) read++;
                        value = read;
                        break;
                    }
                    case 2: // write_byte
                        OnConsoleOutput?.Invoke((byte)a0);
                        break;
                    default: error = ErrNotSupported; break;
                }
                break;

            default:
                error = ErrNotSupported;
                break;
        }

        // Legacy getchar returns the byte, or -1 when no input is waiting, in place of an error
        // code.
        if (legacy) cpu.X[10] = eid == 0x02 ? value : unchecked((ulong)error); // legacy returns bare; getchar returns the byte
        else
        {
            cpu.X[10] = unchecked((ulong)error);
            cpu.X[11] = value;
        }
        // Always returns true, including for unknown extensions, which get ErrNotSupported in a0.
        return true;
    }
}
