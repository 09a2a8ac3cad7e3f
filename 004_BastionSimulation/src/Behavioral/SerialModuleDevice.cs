using Bastion.Core.Models;
using Bastion.Simulation.Mna;
using Bastion.Simulation.Protocols;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A module on a microcontroller's UART (a telemetry radio, a ground station, a GSM modem): its
/// supply and serial pins, a supply current drawn as a load, and the bytes it sends, each leaving
/// once the one before has gone out at the baud rate. A microcontroller on the TX net takes them
/// when its firmware reads; another serial part there (a ground station on a radio) is handed
/// each byte as it arrives.
/// </summary>
public abstract class SerialModuleDevice : CircuitDevice, IUARTDevice, IUartWired
{
    private readonly Queue<(double Time, byte Data)> _out = new(), _relay = new();
    private double _lineFree;
    private IUARTDevice[]? _listeners;
    private bool _mcuListens;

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
        if (was && !Powered) { _out.Clear(); _relay.Clear(); PoweredDown(); }
        else if (!was && Powered) PoweredUp();
        while (_relay.Count > 0 && _relay.Peek().Time <= Now)
        {
            byte b = _relay.Dequeue().Data;
            foreach (var d in _listeners ?? []) d.OnByteReceived(b);
        }
    }

    protected virtual void PoweredUp() { }

    protected virtual void PoweredDown() { }

    /// <summary>Queues bytes on TX behind those still going out.</summary>
    protected void Send(ReadOnlySpan<byte> bytes)
    {
        if (_listeners is null)
        {
            var devices = Owner?.Devices ?? [];
            _listeners = NodeTx <= 0 ? [] : devices.OfType<IUARTDevice>().Where(d => d != this && d is IUartWired w && w.NodeRx == NodeTx).ToArray();
            _mcuListens = NodeTx > 0 && devices.OfType<McuDevice>().Any(m => m.Pins.Any(p => p.Node == NodeTx));
        }
        double byteTime = 10.0 / Math.Max(300, BaudRate);
        _lineFree = Math.Max(_lineFree, Now);
        foreach (byte c in bytes)
        {
            _lineFree += byteTime;
            if (_mcuListens) _out.Enqueue((_lineFree, c));
            if (_listeners.Length > 0) _relay.Enqueue((_lineFree, c));
        }
    }

    protected void Send(string text) => Send(System.Text.Encoding.Latin1.GetBytes(text));

    public bool HasByteToSend => _out.Count > 0 && _out.Peek().Time <= Now;

    public byte GetNextByte() => _out.Dequeue().Data;

    public abstract void OnByteReceived(byte data);
}
