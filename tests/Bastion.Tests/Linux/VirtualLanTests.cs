using Bastion.Simulation.Mcu.RiscV64;

namespace Bastion.Tests.Linux;

public sealed class VirtualLanTests
{
    private sealed class Nic(byte last) : IVirtualNic
    {
        public byte[] Mac { get; } = { 0x52, 0x54, 0, 0, 0, last };
        public List<byte[]> Frames { get; } = new();
        public void Receive(byte[] frame) => Frames.Add(frame);
    }

    private static byte[] Frame(byte[] to, byte[] from) => [.. to, .. from, 0x08, 0x00, 1, 2, 3];

    [Fact]
    public void CardsOnOneNamedSegmentExchangeFrames()
    {
        Nic a = new(1), b = new(2), c = new(3);
        VirtualLan.Named("lan-test").Attach(a);
        VirtualLan.Named("LAN-TEST").Attach(b);
        VirtualLan.Named("lan-test").Attach(c);

        VirtualLan.Named("lan-test").Send(a, Frame(b.Mac, a.Mac));
        VirtualLan.Named("lan-test").Send(b, Frame(a.Mac, b.Mac));
        Assert.Equal(Frame(b.Mac, a.Mac), Assert.Single(b.Frames));
        Assert.Equal(Frame(a.Mac, b.Mac), Assert.Single(a.Frames));
        Assert.Empty(c.Frames);

        // A broadcast reaches every other card, never the sender.
        VirtualLan.Named("lan-test").Send(c, Frame([0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF], c.Mac));
        Assert.Equal(2, a.Frames.Count);
        Assert.Equal(2, b.Frames.Count);
        Assert.Empty(c.Frames);
    }
}
