using System.Buffers.Binary;

namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>
/// The 32-bit memory map of a microcontroller: byte arrays for ROM, flash and RAM (shared by
/// aliases) and memory-mapped devices. Regions are searched in the order they were added, so a
/// narrow window added first wins over a wide catch-all added later. An access that no region
/// holds wholly fails, and the core turns that into an access fault.
/// </summary>
public sealed class RvBus
{
    private sealed class Region
    {
        public required string Name;
        public uint Base;
        public uint Size;
        public byte[]? Memory;
        public IRvDevice? Device;
        public bool Writable, Executable;
        public bool Holds(uint address, int bytes) => address - Base < Size && address - Base + (uint)bytes <= Size;
    }

    private readonly List<Region> _regions = new();
    // The last region hit; most accesses fall in the same memory as the one before.
    private Region? _lastData, _lastFetch;

    /// <summary>
    /// Set by a device read that needs the board to settle first (e.g. a GPIO input read while
    /// outputs are waiting to be pushed); the core stops and replays the load on its next run.
    /// </summary>
    public bool StallRequested;

    /// <summary>Adds a memory and returns its backing array, which the owner may fill directly.</summary>
    public byte[] AddMemory(string name, uint baseAddress, int size, bool writable, bool executable)
    {
        var memory = new byte[size];
        AddAlias(name, baseAddress, memory, writable, executable);
        return memory;
    }

    /// <summary>Maps an existing memory at a second address.</summary>
    public void AddAlias(string name, uint baseAddress, byte[] memory, bool writable, bool executable) =>
        _regions.Add(new Region { Name = name, Base = baseAddress, Size = (uint)memory.Length, Memory = memory, Writable = writable, Executable = executable });

    public void AddDevice(string name, uint baseAddress, uint size, IRvDevice device) =>
        _regions.Add(new Region { Name = name, Base = baseAddress, Size = size, Device = device });

    private Region? Find(uint address, int bytes)
    {
        foreach (var r in _regions)
            if (r.Holds(address, bytes)) return r;
        return null;
    }

    private Region? FindMemory(uint address, int bytes)
    {
        foreach (var r in _regions)
            if (r.Memory != null && r.Holds(address, bytes)) return r;
        return null;
    }

    /// <summary>
    /// Writes bytes straight into memory, read-only memory included (this is how flash gets
    /// programmed). False when the range is not wholly inside one memory.
    /// </summary>
    public bool Load(uint address, byte[] data, int offset = 0, int count = -1)
    {
        if (count < 0) count = data.Length - offset;
        if (count == 0) return true;
        var r = FindMemory(address, count);
        if (r == null) return false;
        Array.Copy(data, offset, r.Memory!, address - r.Base, count);
        return true;
    }

    /// <summary>A copy of memory contents, or null when the range is not wholly in one memory.</summary>
    public byte[]? Peek(uint address, int count)
    {
        var r = FindMemory(address, count);
        return r == null ? null : r.Memory.AsSpan((int)(address - r.Base), count).ToArray();
    }

    public bool IsWritableMemory(uint address) => FindMemory(address, 1)?.Writable == true;

    /// <summary>Zeroes every writable memory, as a power-on leaves RAM (here: deterministically) blank.</summary>
    public void ClearRam()
    {
        foreach (var r in _regions)
            if (r.Memory != null && r.Writable) Array.Clear(r.Memory);
    }

    public bool TryRead(uint address, int width, out uint value)
    {
        var r = _lastData != null && _lastData.Holds(address, width) ? _lastData : Find(address, width);
        if (r == null) { value = 0; return false; }
        _lastData = r;
        if (r.Device != null) { value = r.Device.Read(address - r.Base, width); return true; }
        var span = r.Memory.AsSpan((int)(address - r.Base));
        value = width switch
        {
            1 => span[0],
            2 => BinaryPrimitives.ReadUInt16LittleEndian(span),
            _ => BinaryPrimitives.ReadUInt32LittleEndian(span),
        };
        return true;
    }

    public bool TryWrite(uint address, int width, uint value)
    {
        var r = _lastData != null && _lastData.Holds(address, width) ? _lastData : Find(address, width);
        if (r == null) return false;
        _lastData = r;
        if (r.Device != null) { r.Device.Write(address - r.Base, value, width); return true; }
        if (!r.Writable) return false;
        var span = r.Memory.AsSpan((int)(address - r.Base));
        switch (width)
        {
            case 1: span[0] = (byte)value; break;
            case 2: BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)value); break;
            default: BinaryPrimitives.WriteUInt32LittleEndian(span, value); break;
        }
        return true;
    }

    /// <summary>Fetches one instruction halfword; only executable memory can be fetched from.</summary>
    public bool TryFetch16(uint address, out ushort value)
    {
        var r = _lastFetch != null && _lastFetch.Holds(address, 2) ? _lastFetch : FindMemory(address, 2);
        if (r == null || !r.Executable) { value = 0; return false; }
        _lastFetch = r;
        value = BinaryPrimitives.ReadUInt16LittleEndian(r.Memory.AsSpan((int)(address - r.Base)));
        return true;
    }
}
