namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
///     One virtio-mmio slot (modern/v2). One queue per device is all block, network and console need,
///     and the legacy QUEUE_PFN protocol is not provided.
/// </summary>
public sealed class VirtioMmio : IRv64Device
{
    /// <summary>Base of the first virtio slot; each slot is 4 KiB with its interrupt at 1 + n.</summary>
    public const ulong SlotBase = 0x1000_1000;
    /// <summary>
    /// Each slot spans 4 KiB, so slot n sits at SlotBase + n * SlotSize; slot 2 is at 0x1000_3000.
    /// </summary>
    public const ulong SlotSize = 0x1000;
    /// <summary>
    /// Slot n raises interrupt FirstIrq + n, so slot 0 uses line 1.
    /// </summary>
    public const int FirstIrq = 1;
    /// <summary>Maximum number of slots the bus routes.</summary>
    public const int Slots = 8;

    // Descriptor flag bits (virtio 1.x): NEXT chains descriptors; INDIRECT points at a sub-chain.
    private const ushort DescNext = 1;
    private const ushort DescIndirect = 0x4;
    /// <summary>VIRTIO_RING_F_INDIRECT_DESC bit of device feature word 0 — advertised so drivers may chain via tables.</summary>
    public const ulong FeatureIndirect = 1UL << 28;

    /// <summary>
    ///     Number of descriptor chains that were reached through an indirect table rather than the
    ///     main ring. Observability for the INDIRECT resolution path; never read by device logic.
    /// </summary>
    public long IndirectChains { get; private set; }

    private readonly Rv64Bus _bus;
    private readonly Action<bool> _irq;
    private readonly Queue[] _queues;

    /// <summary>
    /// Only the low two feature select values pick a window; other values read as zero and ignore
    /// writes.
    /// </summary>
    private uint _status, _interruptStatus, _deviceFeaturesSel, _driverFeaturesSel, _queueSel;
    private ulong _driverFeatures;
    private const uint ConfigGeneration = 0;

    public VirtioMmio(Rv64Bus bus, IVirtioDevice device, ulong baseAddress, int irq, Action<bool> irqLine)
    {
        _bus = bus;
        Device = device;
        Base = baseAddress;
        Irq = irq;
        _irq = irqLine;
        _queues = new Queue[device.QueueCount];
        for (var i = 0; i < _queues.Length; i++) _queues[i] = new Queue();
    }

    public IVirtioDevice Device { get; }
    public Rv64Bus Bus => _bus;
    public ulong Base { get; }
    public int Irq { get; }
    /// <summary>
    /// An out-of-range QueueSel yields null, and queue registers then read zero and ignore writes.
    /// </summary>
    private Queue? Selected => _queueSel < (uint)_queues.Length ? _queues[_queueSel] : null;

    /// <summary>
    /// Writing zero to Status lands here; queues, features and the device are cleared and the line
    /// is dropped.
    /// </summary>
    private void Reset()
    {
        _status = 0;
        _interruptStatus = 0;
        _driverFeatures = 0;
        foreach (var q in _queues)
        {
            q.Ready = false; q.Num = 0; q.Desc = q.Avail = q.Used = 0; q.LastAvail = 0;
        }

        Device.Reset();
        _irq(false);
    }

    public ulong Read(ulong offset, int size)
    {
        // Offsets from 0x100 up are config space; bytes past the end of the device config read as
        // zero.
        if (offset >= 0x100)
        {
            // Config space is byte-addressable: the driver reads its fields one at a time.
            var config = Device.Config;
            ulong value = 0;
            for (var i = 0; i < size; i++)
            {
                // Bytes are packed little-endian, so a 4-byte read at 0x100 gives config[0] |
                // config[1] << 8 | config[2] << 16 | config[3] << 24.
                var at = (int)(offset - 0x100) + i;
                if (at < config.Length) value |= (ulong)config[at] << (8 * i);
            }

            return value;
        }

        var queue = Selected;
        switch (offset)
        {
            case 0x000: return 0x74726976; // "virt"
            case 0x004: return 2;          // modern virtio-mmio
            case 0x008: return Device.DeviceId;
            case 0x00C: return 0x554d4551; // QEMU vendor id
            case 0x010:                    // device features (selected 32-bit window)
            {
                // The transport owns the indirect-descriptor bit; the device's own features are the low bits.
                var offered = Device.DeviceFeatures | FeatureIndirect;
                // The 64-bit feature word is exposed in 32-bit halves chosen by DeviceFeaturesSel.
                return _deviceFeaturesSel switch { 0 => (uint)offered, 1 => (uint)(offered >> 32), _ => 0 };
            }
            case 0x034: return queue?.Max ?? 0;  // QueueNumMax
            case 0x044: return queue is { Ready: true } ? 1u : 0u;
            case 0x060: return _interruptStatus;
            case 0x070: return _status;
            case 0x0FC: return ConfigGeneration; // config never changes under us
            // These two offsets read as all ones.
            case 0x0B0:
            case 0x0B4: return 0xFFFF_FFFF;
            default: return 0;
        }
    }

    public void Write(ulong offset, int size, ulong value)
    {
        var v = (uint)value;
        var queue = Selected;
        switch (offset)
        {
            case 0x014: _deviceFeaturesSel = v; break;
            case 0x020:
                // Each half keeps the other half intact, so the two writes may come in either
                // order.
                if (_driverFeaturesSel == 0) _driverFeatures = (_driverFeatures & 0xFFFF_FFFF00000000) | v;
                else if (_driverFeaturesSel == 1) _driverFeatures = (_driverFeatures & 0xFFFF_FFFF) | ((ulong)v << 32);
                break;
            case 0x024: _driverFeaturesSel = v; break;
            case 0x030: _queueSel = v; break;
            case 0x038:
                // A requested size above Max is clamped to Max, so Num never exceeds the ring the
                // device offers.
                if (queue != null) queue.Num = Math.Min(v, queue.Max);
                break;
            case 0x044:
                if (queue != null) queue.Ready = (v & 1) != 0;
                break;
            case 0x050:
                // A notify for a queue that is absent or not ready is dropped without reaching the
                // device.
                if (v < _queues.Length && _queues[v].Ready) Device.Notify(this, (int)v);
                break;
            case 0x064: // InterruptACK
                // Acknowledged bits are cleared, and the line stays high while any bit remains
                // set.
                _interruptStatus &= ~v;
                _irq(_interruptStatus != 0);
                break;
            case 0x070:
                if (v == 0) Reset();
                else _status = v;
                break;
            // Ring addresses are set as low and high 32-bit halves; each write replaces one half
            // only.
            case 0x080 when queue != null: queue.Desc = (queue.Desc & 0xFFFF_FFFF00000000) | v; break;
            case 0x084 when queue != null: queue.Desc = (queue.Desc & 0xFFFF_FFFF) | ((ulong)v << 32); break;
            case 0x090 when queue != null: queue.Avail = (queue.Avail & 0xFFFF_FFFF00000000) | v; break;
            case 0x094 when queue != null: queue.Avail = (queue.Avail & 0xFFFF_FFFF) | ((ulong)v << 32); break;
            case 0x0A0 when queue != null: queue.Used = (queue.Used & 0xFFFF_FFFF00000000) | v; break;
            case 0x0A4 when queue != null: queue.Used = (queue.Used & 0xFFFF_FFFF) | ((ulong)v << 32); break;
        }
    }

    /// <summary>True when the driver has gone live on that queue.</summary>
    public bool QueueReady(int queue) => queue < _queues.Length && _queues[queue].Ready;

    /// <summary>Walks one available chain. Returns false when nothing is pending.</summary>
    public bool PopChain(int queue, List<VirtioDesc> chain, out ushort head)
    {
        head = 0;
        chain.Clear();
        var q = _queues[queue];
        // A queue with Num zero is treated as empty, which also keeps the modulo below from
        // dividing by zero.
        if (!q.Ready || q.Num == 0) return false;

        // Avail idx is at +2 and entries start at +4; equal counters mean nothing new. Both are
        // 16-bit and wrap together.
        if (!_bus.Read(q.Avail + 2, 2, out var availIndex) || (ushort)availIndex == q.LastAvail) return false;
        if (!_bus.Read(q.Avail + 4 + 2 * (q.LastAvail % q.Num), 2, out var h)) return false;
        // The entry is consumed even if the chain walk below fails, so the head is still owed a
        // used entry.
        q.LastAvail++;
        head = (ushort)h;

        uint index = head;
        // Hops are capped at Num so a looping chain cannot spin forever.
        for (var hops = 0; hops < q.Num; hops++)
        {
            var descAddr = q.Desc + 16UL * index;
            if (!_bus.Read(descAddr, 8, out var addr) || !_bus.Read(descAddr + 8, 4, out var len) ||
                !_bus.Read(descAddr + 12, 2, out var flags) || !_bus.Read(descAddr + 14, 2, out var next)) break;
            if ((flags & DescIndirect) != 0)
            {
                // Resolve the indirect table inline: its Len/16 descriptors are walked in place with
                // the same addr/len/flags/next shape as the main ring and appended to this chain, and
                // NEXT/WRITE are honored inside the table. A table may not itself chain another one.
                IndirectChains++;
                var count = (uint)len / 16;
                uint i = 0;
                // The table walk is capped at the table size and at 1024 hops, so a cyclic table
                // still stops.
                for (var hop = 0; hop < count && hop < 1024; hop++)
                {
                    var tdescAddr = addr + 16UL * i;
                    if (!_bus.Read(tdescAddr, 8, out var taddr) || !_bus.Read(tdescAddr + 8, 4, out var tlen) ||
                        !_bus.Read(tdescAddr + 12, 2, out var tflags) || !_bus.Read(tdescAddr + 14, 2, out var tnext)) break;
                    // Bit 2 is WRITE, marking a buffer the device fills.
                    chain.Add(new VirtioDesc(taddr, (uint)tlen, (tflags & 2) != 0));
                    if ((tflags & DescNext) == 0) break;
                    i = (uint)tnext;
                    // A next index outside the table ends the walk instead of reading past it.
                    if (i >= count) break;
                }

                // An indirect descriptor ends the main chain; descriptors after it are never read.
                break;
            }
            else
            {
                chain.Add(new VirtioDesc(addr, (uint)len, (flags & 2) != 0));
                if ((flags & DescNext) == 0) break;
                // The next index is reduced modulo Num so it always lands inside the descriptor
                // ring.
                index = (uint)next % q.Num;
            }
        }

        return true;
    }

    public void PushUsed(int queue, ushort head, uint written)
    {
        var q = _queues[queue];
        if (!_bus.Read(q.Used + 2, 2, out var index)) return;
        // Used entries are 8 bytes (id, len) after the 4-byte header, at slot idx % Num; idx
        // itself is bumped after the entry is written so the driver never sees a half-written
        // entry.
        var entry = q.Used + 4 + 8UL * ((ushort)index % q.Num);
        _bus.Write(entry, 4, head);
        _bus.Write(entry + 4, 4, written);
        _bus.Write(q.Used + 2, 2, (ushort)(index + 1));
        // Bit 0 is the used-buffer interrupt; it stays set until the driver acknowledges it.
        _interruptStatus |= 1;
        _irq(true);
    }

    /// <summary>
    ///     Avail entries the device has not consumed. Backends use it to leave frames queued until the
    ///     guest has actually offered receive buffers — an empty receive queue is not proof the guest
    ///     intends to drain it at its next yield.
    /// </summary>
    public int Pending(int queue)
    {
        var q = _queues[queue];
        return q.Ready && q.Num > 0 && _bus.Read(q.Avail + 2, 2, out var availIndex)
            ? unchecked((ushort)((ushort)availIndex - q.LastAvail))
            : 0;
    }

    /// <summary>Gathers the device-readable part of a chain, starting at descriptor <paramref name="firstDesc" />.</summary>
    public int ReadFrom(List<VirtioDesc> chain, int firstDesc, Span<byte> destination)
    {
        var produced = 0;
        for (var i = firstDesc; i < chain.Count && produced < destination.Length; i++)
        {
            var d = chain[i];
            // Device-writable descriptors are skipped; reading stops early if a bus read fails.
            if (d.DeviceWrites) continue;
            var take = (int)Math.Min(d.Len, destination.Length - produced);
            if (!_bus.ReadBytes(d.Addr, destination.Slice(produced, take))) break;
            produced += take;
        }

        return produced;
    }

    public int WriteTo(List<VirtioDesc> chain, int firstDesc, ReadOnlySpan<byte> source)
    {
        var consumed = 0;
        for (var i = firstDesc; i < chain.Count && consumed < source.Length; i++)
        {
            var d = chain[i];
            // Only device-writable descriptors receive data; copying stops at the first failed bus
            // write.
            if (!d.DeviceWrites) continue;
            var take = (int)Math.Min(d.Len, source.Length - consumed);
            if (!_bus.WriteBytes(d.Addr, source.Slice(consumed, take))) break;
            consumed += take;
        }

        return consumed;
    }

    private sealed class Queue
    {
        public uint Num;
        public bool Ready;
        public ulong Desc, Avail, Used;
        public ushort LastAvail;
        /// <summary>Maximum queue size this device offers.</summary>
        public uint Max = 256;
    }
}
