using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Behavioral;

/// <summary>
/// A SiK telemetry radio: a transparent serial link to the other radios on the sheet with the same
/// networkId. A byte in on RX comes out of the peer's TX at the peer's baud rate, as long as the
/// link budget closes: the peer's transmit power less the free-space (Friis) path loss over the
/// pair's distance (the larger of the two distanceM) must stay above the receiver's sensitivity.
/// Frequency, power, distance and network id are re-read every frame.
/// </summary>
public sealed class SikRadioDevice : SerialModuleDevice, ITelemetrySource
{
    /// <summary>Sensitivity at the default 64 kbit/s air rate (GFSK): −174 dBm/Hz + 48 dB bandwidth + 6 dB noise figure + 10 dB SNR.</summary>
    public const double SensitivityDbm = -110;

    public string NetworkId { get; private set; } = "";
    public double FrequencyMHz { get; private set; } = 433;
    public double TxPowerDbm { get; private set; } = 20;
    public double DistanceM { get; private set; } = 100;

    protected override double MinVolts => 3.5;

    /// <summary>A 100 mW radio's receive and transmit average.</summary>
    protected override double SupplyAmps(double dt) => 0.1;

    public override void BeginFrame()
    {
        if (Component is null) return;
        NetworkId = MnaSolver.Text(Component, "networkId").Trim();
        FrequencyMHz = MnaSolver.Param(Component, "frequencyMHz", 433);
        TxPowerDbm = MnaSolver.Param(Component, "txPowerDbm", 20);
        DistanceM = MnaSolver.Param(Component, "distanceM", 100);
    }

    /// <summary>What this radio receives from a transmitter over the pair's distance, above its sensitivity (dB).</summary>
    private double MarginFrom(SikRadioDevice from) => from.TxPowerDbm - Noise.LoraLinkBudget.PathLossDb(Math.Max(DistanceM, from.DistanceM), FrequencyMHz) - SensitivityDbm;

    private IEnumerable<SikRadioDevice> Peers()
        => Owner?.Devices.OfType<SikRadioDevice>().Where(r => r != this && r.NetworkId == NetworkId) ?? [];

    private bool LinkedTo(SikRadioDevice peer) => Powered && peer.Powered && MarginFrom(peer) >= 0 && peer.MarginFrom(this) >= 0;

    public override void OnByteReceived(byte data)
    {
        foreach (var peer in Peers())
            if (LinkedTo(peer)) peer.Send([data]);
    }

    public void WriteTelemetry(string id, Dictionary<string, double> telemetry)
    {
        var peer = Peers().FirstOrDefault();
        telemetry[id + ".linkMarginDb"] = MarginFrom(peer ?? this);
        telemetry[id + ".up"] = peer is not null && LinkedTo(peer) ? 1 : 0;
    }
}
