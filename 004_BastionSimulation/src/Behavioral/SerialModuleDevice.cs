using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A module on a microcontroller's UART (a telemetry radio, a ground station, a GSM modem): its
/// supply and serial pins, a supply current drawn as a load, and the bytes it sends, each leaving
/// once the one before has gone out at the baud rate.
/// </summary>
public abstract class SerialModuleDevice : CircuitDevice, IUARTDevice, IUartWired
{
    private readonly Queue<(double Time, byte Data)> _out = new();
    private double _lineFree;

    public ComponentInstance? Component { get; init; }
    public int NodeVcc { get; init; }
    public int NodeGnd { get; init; }
    public int NodeRx { get; init; } = -1;
    public int NodeTx { get; init; } = -1;
    public int BaudRate { get; set; } = 9600;
    public bool Powered { get; private set; }

    /// <summary>The supply under which the module is off.</summary>
    protected abstract double MinVolts { get; }

    /// <summary>The current it draws now, sized at its nominal supply.</summary>
    protected abstract double SupplyAmps(double dt);

    protected virtual double NominalVolts => 5.0;

    protected double SupplyVolts { get; private set; }

    public override void Stamp(double[,] A, double[] b, double dt) => StampConductance(A, NodeVcc, NodeGnd, SupplyAmps(dt) / NominalVolts);

    public override void UpdateState(double[] solution, double dt)
    {
        SupplyVolts = Volt(solution, NodeVcc) - Volt(solution, NodeGnd);
        bool was = Powered;
        Powered = SupplyVolts > MinVolts;
        if (was && !Powered) { _out.Clear(); PoweredDown(); }
        else if (!was && Powered) PoweredUp();
    }

    protected virtual void PoweredUp() { }

    protected virtual void PoweredDown() { }

    /// <summary>Queues bytes on TX behind those still going out.</summary>
    protected void Send(ReadOnlySpan<byte> bytes)
    {
        double byteTime = 10.0 / Math.Max(300, BaudRate);
        _lineFree = Math.Max(_lineFree, Now);
        foreach (byte c in bytes) _out.Enqueue((_lineFree += byteTime, c));
    }

    protected void Send(string text) => Send(System.Text.Encoding.Latin1.GetBytes(text));

    public bool HasByteToSend => _out.Count > 0 && _out.Peek().Time <= Now;

    public byte GetNextByte() => _out.Dequeue().Data;

    public abstract void OnByteReceived(byte data);
}
