using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A sensor that is a register file on I2C: the first byte written after the address sets the
/// register pointer; further bytes write registers, each moving the pointer on (or, on parts that
/// take register and data pairs, each pair its own register); reads stream from the pointer. It
/// answers only its own address, and only while powered, so any other address goes unacknowledged.
/// </summary>
public abstract class I2cRegisterDevice : SensorDevice, II2cAddressAware, II2cWired
{
    private bool _first;

    public int NodeSda { get; init; } = -1;
    public int NodeScl { get; init; } = -1;

    public abstract byte I2cAddress { get; }

    /// <summary>The register the next byte reads or writes.</summary>
    protected int Pointer { get; set; }

    /// <summary>Writes come as register and data pairs (Bosch sensors) rather than one run from the pointer.</summary>
    protected virtual bool PairedWrites => false;

    protected abstract byte ReadRegister(int register);

    protected abstract void WriteRegister(int register, byte value);

    /// <summary>The register after this one in a burst.</summary>
    protected virtual int NextRegister(int register) => (register + 1) & 0xFF;

    public virtual bool Responds(byte address) => Powered && address == I2cAddress;

    public bool OnAddressed(byte address, bool read) => true;

    public void OnMasterAck(bool ack) { }

    public void OnStart() => _first = true;

    public void OnStop() { }

    public bool OnWrite(byte data)
    {
        if (_first) { Pointer = data; _first = false; return true; }
        WriteRegister(Pointer, data);
        if (PairedWrites) _first = true;
        else Pointer = NextRegister(Pointer);
        return true;
    }

    public byte OnRead()
    {
        byte v = ReadRegister(Pointer);
        Pointer = NextRegister(Pointer);
        return v;
    }
}
