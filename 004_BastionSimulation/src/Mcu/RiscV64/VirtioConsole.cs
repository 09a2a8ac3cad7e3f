using System;
using System.Collections.Generic;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// virtio-console: a byte pipe between guest and host, which the guest sees as hvc0.
/// </summary>
public sealed class VirtioConsole : IVirtioDevice
{
    private VirtioMmio? _transport;

    /// <summary>Guest-to-host bytes, which is the console(4) feed.</summary>
    public Action<byte[]>? OnOutput { get; set; }

    public long BytesWritten { get; private set; }

    private readonly byte[] _config = new byte[12];
    private readonly List<VirtioDesc> _chain = new();
    private readonly Queue<byte> _input = new();

    public VirtioConsole()
    {
        // The config area holds little-endian 16-bit cols then rows, so the high bytes at offsets
        // 1 and 3 stay zero.
        _config[0] = 80; // cols = 80
        _config[2] = 24; // rows = 24
    }

    public uint DeviceId => 3; // virtio-console
    public ulong DeviceFeatures => 1UL << 32; // VIRTIO_F_VERSION_1
    public int QueueCount => 2; // 0 receiveq (host to guest), 1 transmitq (guest to host)
    public byte[] Config => _config;

    public void Reset() => _input.Clear();

    public void Notify(VirtioMmio transport, int queue)
    {
        _transport = transport;
        // A receive-queue notify means the guest posted new buffers, so any input queued while
        // none were free can now go out.
        if (queue == 0) { Drain(); return; }
        var scratch = new byte[65536];
        while (transport.PopChain(1, _chain, out ushort head))
        {
            int n = transport.ReadFrom(_chain, 0, scratch);
            // Transmit buffers are returned with length 0, since the device writes nothing back
            // into them.
            transport.PushUsed(1, head, 0);
            if (n <= 0) continue;
            BytesWritten += n;
            OnOutput?.Invoke(scratch.AsSpan(0, n).ToArray());
        }
    }

    /// <summary>Input can arrive before the guest's first notify, so the device is given its transport up front.</summary>
    public void Attach(VirtioMmio transport) => _transport = transport;

    /// <summary>Host to guest, bounded at 4096 queued bytes.</summary>
    public void Input(ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
            if (_input.Count < 4096)
                _input.Enqueue(b);
        Drain();
    }

    private void Drain()
    {
        VirtioMmio? tr = _transport;
        if (tr is null) return;
        // A chain is taken only while input is waiting, so empty buffers stay with the device for
        // the next input.
        while (_input.Count > 0 && tr.QueueReady(0) && tr.PopChain(0, _chain, out ushort head))
        {
            int cap = 0;
            foreach (VirtioDesc d in _chain) if (d.DeviceWrites) cap += (int)d.Len;
            // When a chain holds less than the queue, the rest waits for the next chain; a chain
            // with no writable space still gets taken, with 0 bytes.
            int n = Math.Min(cap, _input.Count);
            var data = new byte[n];
            for (int i = 0; i < n; i++) data[i] = _input.Dequeue();
            tr.WriteTo(_chain, 0, data);
            tr.PushUsed(0, head, (uint)n);
        }
    }
}
