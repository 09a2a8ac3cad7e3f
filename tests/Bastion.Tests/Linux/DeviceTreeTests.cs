using System.Buffers.Binary;
using System.Text;
using Bastion.Simulation.Mcu.RiscV64;

namespace Bastion.Tests.Linux;

public sealed class DeviceTreeTests
{
    /// <summary>Reads a DTB back into node path → property → value.</summary>
    private static Dictionary<string, Dictionary<string, byte[]>> Parse(byte[] blob)
    {
        uint U(int at) => BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(at));
        string Str(int at) => Encoding.ASCII.GetString(blob, at, Array.IndexOf(blob, (byte)0, at) - at);
        Assert.Equal(0xD00DFEEDu, U(0));
        Assert.Equal((uint)blob.Length, U(4));
        int p = (int)U(8), strings = (int)U(12);
        var nodes = new Dictionary<string, Dictionary<string, byte[]>>();
        var path = new List<string>();
        string Here() => "/" + string.Join("/", path.Skip(1));
        for (uint token; (token = U(p)) != 9;)
        {
            p += 4;
            if (token == 1) { string name = Str(p); p += (name.Length + 4) & ~3; path.Add(name); nodes[Here()] = new(); }
            else if (token == 2) path.RemoveAt(path.Count - 1);
            else if (token == 3)
            {
                int length = (int)U(p);
                nodes[Here()][Str(strings + (int)U(p + 4))] = blob[(p + 8)..(p + 8 + length)];
                p += (8 + length + 3) & ~3;
            }
        }
        return nodes;
    }

    private static uint[] Cells(byte[] value) =>
        Enumerable.Range(0, value.Length / 4).Select(i => BinaryPrimitives.ReadUInt32BigEndian(value.AsSpan(4 * i))).ToArray();

    [Fact]
    public void TheTreeABootLeavesInRamDescribesTheMachine()
    {
        var peripherals = new LinuxPeripherals("blank:1M", false, false, "") { Rng = true, Hvc = true };
        var machine = new Rv64Machine(Rv64Platform.Virt, 64UL << 20, harts: 2, peripherals);
        byte[] initrd = Enumerable.Repeat((byte)0xA5, 3000).ToArray();
        machine.Boot(new byte[4096], initrd, "console=ttyS0");

        var tree = Parse(machine.Bus.Dump(machine.DeviceTreeAddress, machine.DeviceTree.Length));
        Assert.Equal(new uint[] { 0, 0x8000_0000, 0, 64 << 20 }, Cells(tree["/memory@80000000"]["reg"]));
        Assert.Equal("console=ttyS0\0", Encoding.ASCII.GetString(tree["/chosen"]["bootargs"]));
        uint[] start = Cells(tree["/chosen"]["linux,initrd-start"]), end = Cells(tree["/chosen"]["linux,initrd-end"]);
        ulong initrdAt = (ulong)start[0] << 32 | start[1];
        Assert.Equal(initrdAt + 3000, (ulong)end[0] << 32 | end[1]);
        Assert.Equal(initrd, machine.Bus.Dump(initrdAt, 3000));

        Assert.Equal(machine.Timebase, Cells(tree["/cpus"]["timebase-frequency"])[0]);
        uint[] harts = { Cells(tree["/cpus/cpu@0/interrupt-controller"]["phandle"])[0], Cells(tree["/cpus/cpu@1/interrupt-controller"]["phandle"])[0] };
        // Each hart's M and S external interrupts come from the PLIC, its software and timer ones from the CLINT.
        Assert.Equal(new[] { harts[0], 11u, harts[0], 9u, harts[1], 11u, harts[1], 9u }, Cells(tree["/soc/plic@c000000"]["interrupts-extended"]));
        Assert.Equal(new[] { harts[0], 3u, harts[0], 7u, harts[1], 3u, harts[1], 7u }, Cells(tree["/soc/clint@2000000"]["interrupts-extended"]));
        uint plic = Cells(tree["/soc/plic@c000000"]["phandle"])[0];
        Assert.Equal("ns16550a\0", Encoding.ASCII.GetString(tree["/soc/serial@10000000"]["compatible"]));
        Assert.Equal(new[] { plic }, Cells(tree["/soc/serial@10000000"]["interrupt-parent"]));
        // Disk, entropy and console, one slot each from the first, on interrupts 1 to 3.
        for (uint slot = 0; slot < 3; slot++)
            Assert.Equal(new[] { slot + 1 }, Cells(tree[$"/soc/virtio_mmio@{0x1000_1000 + slot * 0x1000:x}"]["interrupts"]));
        Assert.DoesNotContain("/soc/virtio_mmio@10004000", tree.Keys);
    }
}
