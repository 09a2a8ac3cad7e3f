using System;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// The goldfish real-time clock: a wall-clock counter with one alarm. Scripts without a clock of their own use it for time(2), which is
/// what unix does after reading the RTC. A read of the low word latches the high word, so a reader never sees the two straddle a carry.
/// </summary>
public sealed class Rv64GoldfishRtc : IRv64Device
{
    private readonly Func<ulong> _nanosecondsSinceStart;
    private readonly Action<bool> _irq;
    private long _offsetNs;

    public Rv64GoldfishRtc(Func<ulong> nanosecondsSinceStart, Action<bool> irq, DateTime? start = null)
    {
        _nanosecondsSinceStart = nanosecondsSinceStart;
        _irq = irq;
        // DateTime ticks are 100 ns, so the tick difference times 100 gives nanoseconds since the
        // epoch; a start before 1970 gives a negative offset.
        _offsetNs = ((start ?? DateTime.UtcNow).Ticks - DateTime.UnixEpoch.Ticks) * 100;
    }

    /// <summary>Now, in nanoseconds since the unix epoch.</summary>
    public ulong Now => (ulong)_offsetNs + _nanosecondsSinceStart();

    /// <summary>Set the wall clock. The emulator's time is simulated, so this is how it learns what the date is.</summary>
    public void SetTime(DateTime utc) => _offsetNs = (utc.Ticks - DateTime.UnixEpoch.Ticks) * 100 - (long)_nanosecondsSinceStart();

    private ulong _latchedHigh;
    private ulong _alarm;
    private bool _alarmArmed, _irqEnabled, _alarmStatus;
    private ulong _pendingHigh; // the high word of a 64-bit store, which the low word commits

    /// <summary>Deliver the alarm if its time has come. Called after every register write.</summary>
    public void Poll()
    {
        if (_alarmArmed && Now >= _alarm) { _alarmArmed = false; _alarmStatus = true; }
        _irq(_alarmStatus && _irqEnabled);
    }

    public ulong Read(ulong offset, int size)
    {
        switch (offset)
        {
            // Reading the low word latches the high word from the same sample, so the following
            // read of 0x04 matches it even if the counter carried in between.
            case 0x00: { ulong now = Now; _latchedHigh = now >> 32; return now & 0xFFFFFFFFUL; }
            case 0x04: return _latchedHigh;
            case 0x08: return _alarm & 0xFFFFFFFFUL;
            case 0x0C: return _alarm >> 32;
            case 0x10: return _irqEnabled ? 1UL : 0UL;
            case 0x18: return _alarmStatus || _alarmArmed ? 1UL : 0UL;
            default: return 0;
        }
    }

    public void Write(ulong offset, int size, ulong value)
    {
        switch (offset)
        {
            // A 64-bit set takes effect only on the low-word write, joined with the high word
            // stored earlier, so the high word must be written first.
            case 0x00: SetNs(_pendingHigh << 32 | value & 0xFFFFFFFFUL); break;
            case 0x04: _pendingHigh = value & 0xFFFFFFFFUL; break;
            // Writing the low alarm word arms the alarm and clears any old status, so the high
            // word must be written before the low one.
            case 0x08:
                _alarm = _alarm & 0xFFFFFFFF00000000UL | value & 0xFFFFFFFFUL;
                _alarmArmed = true;
                _alarmStatus = false;
                break;
            case 0x0C: _alarm = _alarm & 0x00000000FFFFFFFFUL | (value & 0xFFFFFFFFUL) << 32; break;
            case 0x10: _irqEnabled = (value & 1) != 0; break;
            case 0x14: // clear the alarm
                _alarmArmed = false;
                _alarmStatus = false;
                break;
            case 0x1C: _alarmStatus = false; break;
        }
        // Poll runs after every write, so an alarm set in the past fires at once rather than
        // waiting for a later access.
        Poll();
    }

    /// <summary>Set the wall clock so that it reads <paramref name="ns"/> now.</summary>
    private void SetNs(ulong ns) => _offsetNs = (long)(ns - _nanosecondsSinceStart());
}
