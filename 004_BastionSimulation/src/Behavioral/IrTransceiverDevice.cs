namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A 38 kHz infrared emitter and receiver module. IN keys the emitter: while it is above a third of
/// the supply (a level, or a carrier driven on it that the step averages) the module sends its
/// "carrierFrequencyHz" carrier. The receiver demodulates: its OUT, pulled up inside, goes low while
/// another module on the sheet sends a carrier within 10 % of its own, as a TSOP receiver's does.
/// </summary>
public sealed class IrTransceiverDevice : SensorDevice
{
    public int NodeIn { get; init; } = -1;
    public int NodeOut { get; init; } = -1;

    /// <summary>Whether the emitter sent its carrier at the last step.</summary>
    public bool Emitting { get; private set; }

    private double CarrierHz => Quantity("carrierFrequencyHz", 38000);

    /// <summary>Whether another module's carrier reached this receiver at the last step.</summary>
    private bool Receiving { get; set; }

    public override void Stamp(double[,] A, double[] b, double dt)
    {
        base.Stamp(A, b, dt);
        StampDrive(A, b, NodeOut, !Receiving, Receiving ? 100 : 33e3);
    }

    public override void UpdateState(double[] solution, double dt)
    {
        base.UpdateState(solution, dt);
        Emitting = Powered && NodeIn > 0 && Volt(solution, NodeIn) - Volt(solution, NodeGnd) > Supply / 3;
        double own = CarrierHz;
        Receiving = Powered && Owner is not null && Owner.Devices.Any(d => d is IrTransceiverDevice other && other != this
            && other.Emitting && Math.Abs(other.CarrierHz - own) <= 0.1 * own);
    }
}
