using System;
using System.Collections.Generic;
using System.Text;

namespace Bastion.Simulation.Mcu.RiscV64;

/// <summary>
/// Writes a flattened device tree (the DTB format of the devicetree specification, version 17).
/// The machine describes itself this way because firmware, U-Boot and Linux all find their
/// devices by reading it rather than probing addresses.
/// </summary>
public sealed class FdtWriter
{
    private const uint BeginNodeToken = 1, EndNodeToken = 2, PropToken = 3, EndToken = 9;
    private readonly List<byte> _struct = new();
    private readonly List<byte> _strings = new();
    private readonly Dictionary<string, int> _nameOffsets = new();
    private int _depth;

    public void BeginNode(string name)
    {
        Word(BeginNodeToken);
        Text(_struct, name);
        Pad();
        _depth++;
    }

    public void EndNode()
    {
        Word(EndNodeToken);
        _depth--;
    }

    public void Property(string name, ReadOnlySpan<byte> value)
    {
        if (!_nameOffsets.TryGetValue(name, out int offset))
        {
            offset = _strings.Count;
            Text(_strings, name);
            _nameOffsets[name] = offset;
        }
        Word(PropToken);
        Word((uint)value.Length);
        Word((uint)offset);
        foreach (byte b in value) _struct.Add(b);
        Pad();
    }

    /// <summary>An empty property, a flag such as interrupt-controller or ranges.</summary>
    public void Property(string name) => Property(name, ReadOnlySpan<byte>.Empty);

    /// <summary>A string, or a string list when several are given.</summary>
    public void Property(string name, params string[] values)
    {
        var bytes = new List<byte>();
        foreach (string v in values) Text(bytes, v);
        Property(name, bytes.ToArray());
    }

    /// <summary>Big-endian 32-bit cells.</summary>
    public void Cells(string name, params uint[] cells)
    {
        var bytes = new byte[cells.Length * 4];
        for (int i = 0; i < cells.Length; i++) BigEndian(bytes, i * 4, cells[i]);
        Property(name, bytes);
    }

    /// <summary>Values of two cells each (#address-cells = #size-cells = 2).</summary>
    public void Cells64(string name, params ulong[] values)
    {
        var cells = new uint[values.Length * 2];
        for (int i = 0; i < values.Length; i++) { cells[2 * i] = (uint)(values[i] >> 32); cells[2 * i + 1] = (uint)values[i]; }
        Cells(name, cells);
    }

    /// <summary>
    /// The finished blob. <paramref name="totalSize"/> pads it with free space: firmware and
    /// boot loaders edit the tree in place (reserved memory, chosen nodes) and need that room.
    /// </summary>
    public byte[] Finish(uint bootCpu = 0, int totalSize = 0)
    {
        if (_depth != 0) throw new InvalidOperationException("device tree node left open");
        Word(EndToken);
        const int header = 40, reserveMap = 16;
        int structOffset = header + reserveMap;
        int stringsOffset = structOffset + _struct.Count;
        int used = stringsOffset + _strings.Count;
        var blob = new byte[Math.Max(used, (totalSize + 7) & ~7)];
        uint[] fields =
        {
            0xD00DFEED, (uint)blob.Length, (uint)structOffset, (uint)stringsOffset, header,
            17, 16, bootCpu, (uint)_strings.Count, (uint)_struct.Count,
        };
        for (int i = 0; i < fields.Length; i++) BigEndian(blob, 4 * i, fields[i]);
        // The memory reservation map is just its terminating empty entry.
        _struct.CopyTo(blob, structOffset);
        _strings.CopyTo(blob, stringsOffset);
        return blob;
    }

    private void Word(uint v)
    {
        _struct.Add((byte)(v >> 24)); _struct.Add((byte)(v >> 16)); _struct.Add((byte)(v >> 8)); _struct.Add((byte)v);
    }

    private void Pad()
    {
        while (_struct.Count % 4 != 0) _struct.Add(0);
    }

    private static void Text(List<byte> to, string s)
    {
        to.AddRange(Encoding.ASCII.GetBytes(s));
        to.Add(0);
    }

    private static void BigEndian(byte[] to, int at, uint v)
    {
        to[at] = (byte)(v >> 24); to[at + 1] = (byte)(v >> 16); to[at + 2] = (byte)(v >> 8); to[at + 3] = (byte)v;
    }
}
