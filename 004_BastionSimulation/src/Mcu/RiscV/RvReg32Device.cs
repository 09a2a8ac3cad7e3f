namespace Bastion.Simulation.Mcu.RiscV;

/// <summary>32-Bit-Register-Basecard (Wort-orientiert, ARM-Stil) mit byteweiser Zugriffsemulation.
/// Adresse im Gerät ist 0-basiert.</summary>
public abstract class RvReg32Device : IRvDevice {
    /// <summary>Read als 32-Bit-Wort am 4-Byte-alignierten Offset.</summary>
    protected abstract uint ReadReg(uint offset);

    /// <summary>Write eines 32-Bit-Worts am 4-Byte-alignierten Offset.</summary>
    protected abstract void WriteReg(uint offset, uint value);

    public uint Read(uint offset, int bytes) {
        // Any width reads the whole aligned word, and Touched runs afterwards on every access.
        uint w = ReadReg(offset & ~3u);
        Touched();
        if (bytes == 4) return w;
        // Byte lane from the low address bits, e.g. offset 0x1A gives lane 2, shift 16, from the
        // word at 0x18.
        int sh = (int)(offset & 3) * 8;
        return (w >> sh) & (bytes == 2 ? 0xFFFFu : 0xFFu);
    }

    public void Write(uint offset, uint value, int bytes) {
        if (bytes == 4) {
            WriteReg(offset & ~3u, value);
            Touched();
            return;
        }
        int sh = (int)(offset & 3) * 8;
        uint mask = (bytes == 2 ? 0xFFFFu : 0xFFu) << sh;
        // Partial writes read the current word and overwrite only the masked byte or halfword, so
        // the other lanes keep their value. Registers with side effects on read can override
        // ReadRegForMerge to avoid them here.
        uint w = ReadRegForMerge(offset & ~3u);
        w = (w & ~mask) | ((value << sh) & mask);
        WriteReg(offset & ~3u, w);
        Touched();
    }

    /// <summary>Hook, der nach jedem Zugriff aufgerufen wird (z.B. Interrupt-Aktualisierung).</summary>
    protected virtual void Touched() { }

    /// <summary>Hook: Lesen des aktuellen Werts für Teil-Schreibzugriffe (Default = ReadReg).</summary>
    protected virtual uint ReadRegForMerge(uint offset) => ReadReg(offset);
}
