namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>One run of bytes of a firmware image and the address it loads at.</summary>
public sealed class RvSegment
{
    public uint Address { get; }
    public byte[] Data { get; }

    public RvSegment(uint address, byte[] data)
    {
        Address = address;
        Data = data;
    }
}
