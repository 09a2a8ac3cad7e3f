using Bastion.Simulation.Mcu.RiscV;

namespace Bastion.Simulation.Mcu.Arm;

/// <summary>
/// The USB block's 512-byte packet memory. The USB side sees it packed (<see cref="Word"/>,
/// <see cref="Data"/>); the CPU sees each 16-bit word in the low half of a 32-bit one, so the
/// 512 bytes fill 1 KB of the bus and the high halves read 0.
/// </summary>
public sealed class Stm32UsbPma : IRvDevice
{
    public byte[] Data { get; } = new byte[512];

    public ushort Word(int byteOffset)
    {
        int at = byteOffset & 0x1FE;
        return (ushort)(Data[at] | Data[at + 1] << 8);
    }

    public void SetWord(int byteOffset, ushort value)
    {
        int at = byteOffset & 0x1FE;
        Data[at] = (byte)value;
        Data[at + 1] = (byte)(value >> 8);
    }

    public uint Read(uint offset, int bytes)
    {
        if ((offset & 2) != 0) return 0;
        uint word = Word((int)(offset >> 1));
        return bytes == 1 ? word >> (int)(8 * (offset & 1)) & 0xFF : word;
    }

    public void Write(uint offset, uint value, int bytes)
    {
        if ((offset & 2) != 0) return;
        if (bytes == 1) Data[(offset >> 1 & 0x1FE) + (offset & 1)] = (byte)value;
        else SetWord((int)(offset >> 1), (ushort)value);
    }
}
