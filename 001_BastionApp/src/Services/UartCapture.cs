using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Bastion.Simulation.Engine;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Terminal;

namespace Bastion.App.Services;

/// <summary>
/// Feeds TX bytes from every running Linux MCU into a per-MCU VT100
/// screen, and relays terminal input back to the machines' RX lines
/// a few bytes per timer tick.
/// </summary>
public sealed class UartCapture
{
    public const int Columns = 80;
    public const int Rows = 25;

    private readonly SimulationEngine _engine;
    private readonly Dictionary<(string id, int index), VtScreen> _screens =
        new();
    private readonly Dictionary<(string id, int index), Queue<byte>> _pending =
        new();
    private readonly DispatcherTimer _feed = new()
    {
        Interval = TimeSpan.FromMilliseconds(8),
    };
    private double _lastTime;

    public UartCapture(SimulationEngine engine)
    {
        _engine = engine;
        engine.McuUartByte += OnByte;
        _feed.Tick += (_, _) => Feed();
        _feed.Start();
    }

    /// <summary>A terminal receiving new bytes: (machine id, uart index).</summary>
    public event Action<string, int>? Changed;

    /// <summary>The terminals worth showing: Linux-booted machines.</summary>
    public IReadOnlyList<string> LinuxMachines =>
        _engine.Mcus
            .Where(m => m.LinuxMachine != null)
            .Select(m => m.Id)
            .ToList();

    public VtScreen GetScreen(string id, int index = 0)
    {
        if (!_screens.TryGetValue((id, index), out var screen))
        {
            // Each screen is 80 by 25 with 5000 lines kept; the same instance is then reused for
            // the key until a reset clears the map.
            screen = new VtScreen(Columns, Rows, 5000);
            // DA1/CPR replies must travel back down the same wire.
            var key = (id, index);
            screen.Response += bytes => Send(key.id, key.index, bytes);
            _screens[(id, index)] = screen;
        }
        return screen;
    }

    private void OnByte(string id, int index, byte data)
    {
        // A step backward is a reset (live edit / new run): the previous
        // run's screens and queued input must not apply to the new timeline.
        if (_engine.CurrentTime + 1e-9 < _lastTime)
        {
            _screens.Clear();
            _pending.Clear();
        }
        _lastTime = _engine.CurrentTime;

        // Bytes are written to the screen as soon as they are emitted.
        GetScreen(id, index).Write(new[] { data });
        Changed?.Invoke(id, index);
    }

    /// <summary>Terminal keypress relayed to a machine's RX serial lines.</summary>
    public void Send(string id, int index, byte[] bytes)
    {
        if (!_pending.TryGetValue((id, index), out var queue))
        {
            _pending[(id, index)] = queue = new();
        }
        // A dead machine's terminal would grow without bound; cap it.
        foreach (var b in bytes)
        {
            // Bytes beyond the one-million cap are dropped silently, not queued later.
            if (queue.Count < 1_000_000)
            {
                queue.Enqueue(b);
            }
        }
    }

    /// <summary>
    /// Feeds queued RX bytes to each machine's UART, at most 24 per tick
    /// and only while fewer than 40 bytes are waiting in its receiver.
    /// </summary>
    private void Feed()
    {
        if (_pending.Count == 0) return;
        foreach (var ((id, index), queue) in _pending)
        {
            if (queue.Count == 0) continue;
            // Machine ids are matched without regard to case, so the queue key and the engine's id
            // may differ in case.
            var mcu = _engine.Mcus.FirstOrDefault(m =>
                string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
            // Input for a machine not in the engine stays queued and is retried on each tick.
            if (mcu == null) continue;
            // Bounded per tick: the firmware decides how fast to drain.
            var budget = 24;
            // Both limits hold per queue per tick: the budget caps each machine at 24 bytes every
            // 8 ms tick, and the receiver check stops early once 40 bytes are waiting, leaving the
            // rest queued.
            while (queue.Count > 0 && budget-- > 0 &&
                   mcu.UartAvailable(index) < 40)
            {
                mcu.UartReceive(index, queue.Dequeue());
            }
        }
    }

    public int PendingBytes(string id, int index) =>
        _pending.TryGetValue((id, index), out var q) ? q.Count : 0;
}
