using Bastion.Simulation.Mna;

namespace Bastion.Simulation.Noise;

/// <summary>
/// One LoRa transmission on the air of a sheet: when it starts, its channel and modulation, the
/// power it leaves the antenna with, how far its sender stands from the others, and the bytes.
/// The sync word (0x34 for LoRaWAN, 0x12 for private networks) and the inverted IQ of downlinks
/// keep networks apart the way real radios do.
/// </summary>
public sealed record LoraPacket(double Start, double FrequencyMHz, int Sf, double BandwidthHz, double EirpDbm,
    double DistanceM, byte SyncWord, bool InvertIq, byte[] Payload, object Sender, int PreambleSymbols = 8, bool Crc = true)
{
    public double AirTimeSeconds { get; } = LoraLinkBudget.TimeOnAirSeconds(Sf, BandwidthHz, Payload.Length, PreambleSymbols, Crc);

    public double End => Start + AirTimeSeconds;

    /// <summary>Whether a receiver tuned to this channel and modulation would lock on (within a quarter of the bandwidth).</summary>
    public bool Matches(double frequencyMHz, int sf, double bandwidthHz, byte syncWord, bool invertIq)
        => Math.Abs(frequencyMHz - FrequencyMHz) * 1e6 < BandwidthHz / 4 && sf == Sf && Math.Abs(bandwidthHz - BandwidthHz) < 1
           && syncWord == SyncWord && invertIq == InvertIq;

    /// <summary>
    /// Power and SNR at a receiver. Each radio's distance says how far it stands from the others,
    /// so a link spans the larger of the two; heard is whether the SNR reaches the spreading factor's limit.
    /// </summary>
    public (double RssiDbm, double SnrDb, bool Heard) At(double rxGainDbi, double noiseFigureDb, double rxDistanceM)
    {
        var (rssi, snr) = LoraLinkBudget.Link(EirpDbm, Math.Max(DistanceM, rxDistanceM), FrequencyMHz, rxGainDbi, BandwidthHz, noiseFigureDb);
        return (rssi, snr, snr >= LoraLinkBudget.SnrLimitDb(Sf));
    }

    /// <summary>Puts the packet on the air: every other radio of the circuit hears it start.</summary>
    public void Send(MnaSolver? air)
    {
        if (air is null) return;
        foreach (var d in air.Devices)
            if (d is ILoraReceiver r && !ReferenceEquals(d, Sender)) r.Hear(this);
    }
}
